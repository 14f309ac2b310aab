using System;
using Unity.Collections;
using Unity.Entities;

public struct NPCStatusIcon : IComponentData
{
	public IconType HeadIcon;
	public WorkerTrait HeadTrait; // used only if head icon is set to trait
	public float HeadIconEndTime;
	[Unity.Properties.DontCreateProperty]
	public FixedString128 MoodBubbleName;
	public Guid PotionId; //used in Panning for Gold to set audio volume...
	//... NotAFan icon uses this to determine level's tags
	public WorkerTrait MoodBubbleTrait; 
	public int PreviousMoodBubblePriority; //restored after playing starred mood bubble
	/// <summary>
	/// Save the current value into PreviousMoodBubblePriority before raising it, so it can be
	/// restored.
	/// </summary>
	public int MoodBubblePriority;
	public float MoodBubbleEndTime;
	public float LastPromotionPopupTime;

	/// <summary>
	/// None is 0, so a default component shows no head icon.
	/// </summary>
	public enum IconType
	{
		None,
		Efficient,
		Boosted,
		PromotionReady,
		Trait,
		Ecstatic, //Special mood bubble, based on morale level
		Tired
	}
}
