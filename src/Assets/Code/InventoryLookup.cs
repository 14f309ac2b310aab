using Unity.Jobs;

// Finishing step for an Inventory.LookupData handed to a scheduled job.
public static class InventoryLookup
{
    // The lookups are the system's views and own no memory: once the job that reads them is done,
    // the data may be dropped. Waits for that job and hands its handle on.
    public static JobHandle ScheduleFinalizationJob(Inventory.LookupData data, JobHandle dependency)
    {
        dependency.Complete();
        return dependency;
    }
}
