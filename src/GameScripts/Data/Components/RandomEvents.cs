using Unity.Entities;

/// <summary>
/// None is 0, so newly created event states start unresolved.
/// </summary>
public enum RandomEventState
{
	None, //event was not resolved yet
	Hidden, //event's trigger condition have to be met first
	Active, //event is currently ongoing
	Finished, //event is finished once and can be retriggered, trigger is hidden
    Cooldown, //event is finished once and can be retriggered, after the trigger condition is met
    PermanentlyFinished
}

/// <summary>
/// Container for random events
/// Spawn chance is used for when the process branch is reached (is calculated on a daily basis)
/// </summary>
public struct RandomEvents : IComponentData
{
	public float SpawnChance;
}
