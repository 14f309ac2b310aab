/*
 * ECS component storing one potion Guid on an entity.
 */
using System;
using Unity.Entities;

public struct MoonlightCitySpirit : IComponentData
{
	public Guid PotionId;
}
