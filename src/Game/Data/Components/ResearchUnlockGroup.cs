/*
 * Plain struct grouping prefab ids under one icon and description key.
 */
using System;
using Unity.Collections;
using Unity.Entities;

public struct ResearchUnlockGroup
{
	public string IconAtlasId;
	public string IconName;
	public string DescriptionKey;
	public Guid[] EntityPrefabIds;
}
