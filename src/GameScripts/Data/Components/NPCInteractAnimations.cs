/*
 * ECS component giving an interactable's maximum number of users and the names of its off and on
 * animations, along with the start, loop and stop animations an NPC plays.
 */
using Unity.Collections;
using Unity.Entities;
using UnityEngine;

public struct NPCInteractAnimations : IComponentData
{
	public int MaxUsers;
	/// <summary>
	/// DontCreateProperty keeps Unity.Properties from generating a property for this fixed string
	/// field, and the same holds for the string fields below.
	/// </summary>
	[Unity.Properties.DontCreateProperty]
	public FixedString64 OffAnimation;
	[Unity.Properties.DontCreateProperty]
	public FixedString64 OnAnimation;
	[Unity.Properties.DontCreateProperty]
	public FixedString64 NPCStartAnimation;
	[Unity.Properties.DontCreateProperty]
	public FixedString64 NPCLoopAnimation;
	[Unity.Properties.DontCreateProperty]
	public FixedString64 NPCStopAnimation;
}
