/*
 * ECS component storing a tutorial trigger ID as a fixed-capacity string.
 */
using Unity.Collections;
using Unity.Entities;
using UnityEngine;

public struct TutorialTrigger : IComponentData
{
	public FixedString128 ID;
}
