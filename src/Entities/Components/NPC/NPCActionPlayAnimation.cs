using System;
using Unity.Collections;
using Unity.Entities;
using UnityEngine;

public struct NPCActionPlayAnimation : IComponentData
{
	public struct Finished : IComponentData
	{
	}

	/// <summary>
	/// State starts as None on a default struct until playback begins.
	/// </summary>
	public AnimationState State;
	public FixedString64 StartAnimationName;
	public FixedString64 AnimationName;
	public AnimationFlags Flags;
	public InventoryUnit Item; // item used/carried in the animation
	// put the name to the child sprite attachment that it should take the item's sprite...
	// ...otherwise the item character will be used
	public FixedString64 SpriteAttachmentName; 

	public enum AnimationState
	{
		None,
		Playing,
		Finishing,
		Finished
	}

	/// <summary>
	/// Flags combine, e.g. Loop|FadeOut = 2 + 4 = 6.
	/// </summary>
	[Flags]
	public enum AnimationFlags
	{
		None = 0,
		UseThrowAttachment = 1,
		Loop = 2,
		FadeOut = 4,
	}
}
