/*
 * Lets a managed job struct run on the job system. Schedule boxes the struct behind a GCHandle,
 * which also means later changes to the caller's copy do not reach the job. A blittable wrapper
 * job unwraps the handle and calls Execute. A coroutine checks each frame until the job completes
 * and then frees the handle.
 */
using System.Collections;
using System.Runtime.InteropServices;
using Unity.Jobs;
using UnityEngine;

public static class IJobManagedExtensions 
{
    public static JobHandle Schedule<T>(this T jobDependentCodeData, JobHandle dependsOn = new JobHandle()) where T:struct, IJobManaged
    {
        var jobDependentCodeDataHandle = GCHandle.Alloc(jobDependentCodeData);
        var job = new GCHandleJob() { handle = jobDependentCodeDataHandle };
        var jobHandle = job.Schedule(dependsOn);
        IJobManagedCoroutineStarter.StartTask(GetGCHandleFreeCoroutine(jobDependentCodeDataHandle, jobHandle));
        return jobHandle;
    }

    static IEnumerator GetGCHandleFreeCoroutine(GCHandle gcHandle, JobHandle jobHandle)
    {
        while (!jobHandle.IsCompleted)
            yield return null;

        gcHandle.Free();
    }

    /// <summary>
    /// Holds only the handle, so the job itself carries no managed fields.
    /// </summary>
    struct GCHandleJob : IJob
    {
        public GCHandle handle;

        public void Execute()
        {
            ((IJobManaged)handle.Target).Execute();
        }
    }
}

public class IJobManagedCoroutineStarter : MonoBehaviour
{
    /// <summary>
    /// Created on first use as a GameObject named "TaskManager" that hosts every cleanup coroutine.
    /// </summary>
    static IJobManagedCoroutineStarter singleton;
    public static void StartTask(IEnumerator coroutine)
    {
        if (singleton == null)
        {
            var go = new GameObject("TaskManager");
            singleton = go.AddComponent<IJobManagedCoroutineStarter>();
        }
        singleton.StartCoroutine(coroutine);
    }
}
