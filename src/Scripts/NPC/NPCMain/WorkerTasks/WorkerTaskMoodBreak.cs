/*
 * Holds a mood-break task's progress stage and remaining time; its description is always null.
 */
using Unity.Entities;
using UnityEngine;

public struct WorkerTaskMoodBreak : IComponentData, INPCTask
{
    public TaskState State;
    public float TimeRemaining;

    public string GetDescription()
    {
        return null;
    }

    public enum TaskState
    {
        None,
        Started,
        Active
    }
}
