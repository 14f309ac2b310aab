using System;
using Unity.Collections;
using Unity.Entities;
using UnityEngine;

/// <summary>
/// Seven 128-byte strings plus a 16-byte Guid make each buffer element 912 bytes, so queued banners
/// add up quickly.
/// </summary>
public struct PendingNoticeBanner : IBufferElementData
{
	public FixedString128 TitleKey;
	public FixedString128 SubtitleKey;
	public FixedString128 TitleValue; //will be used in the placeholders with the TitleKey
	public FixedString128 SubtitleValue; //will be used in the placeholders with the SubtitleKey
	public FixedString128 NestedKey1; //used in replacement of titeValues when these are set to a nestable localized text
	public FixedString128 NestedKey2; //used in replacement of subtitleValue when it's set to a nestable localized text
	public FixedString128 NestedKey3; //used in SubtitleKey values, when the nestable key has the Subtitle key in '{}'

	public Guid GoalId;
}
