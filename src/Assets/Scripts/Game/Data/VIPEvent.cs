/*
 * Buffer element pairing an actor name and a conversation string with a time.
 */
using Unity.Collections;
using Unity.Entities;
using UnityEngine;

public struct VIPEvent : IBufferElementData
{
	public FixedString128 ActorName;
	public float Time;
	public FixedString128 Conversation;
}
