/*
 * Component holding the state of a play-animation task: its progress stage, start and main
 * animation names, action flags and a move offset; it returns no description text.
 */
using OdinSerializer;
using Unity.Collections;
using Unity.Entities;
using UnityEngine;

public struct NPCTaskPlayAnimation : IComponentData, INPCTask
{
    public enum TaskState
    {
        None,
        Started,
        Active
    }
    public TaskState State;
    public FixedString64 StartAnimationName;
    public FixedString64 AnimationName;
    public NPCActionPlayAnimation.AnimationFlags Flags;
    public float MoveOffset;

    public string GetDescription()
    {
        return null;
    }
}
