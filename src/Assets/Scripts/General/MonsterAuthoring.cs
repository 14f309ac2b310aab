/*
 * Converts a monster GameObject into ECS data. It adds a Monster component with the inspector
 * tuning values, an NPCMoveModifier with the same speed multiplier, and an AnimationNamePrefix
 * chosen from the monster type.
 */
using AK.Wwise;

using BovineLabs.Event.Systems;


using Unity.Entities;

using UnityEngine;
using UnityEngine.Rendering.PostProcessing;

/// <summary>
/// Requires NPCAuthoring because the monster code reads NPC state and creates NPC tasks on this
/// entity.
/// </summary>
[RequireComponent(typeof(NPCAuthoring))]
public class MonsterAuthoring : MonoBehaviour, IConvertGameObjectToEntity
{
	public MonsterType monsterType;
	public RecipeAsset banishRecipe;
	public float spookRadius;
	public float minIdleTime;
	public float maxIdleTime;
	public float moveSpeedMultiplier;

	public void Convert(Entity entity, EntityManager dstManager, GameObjectConversionSystem conversionSystem)
	{
		// The runtime fields (IdleDuration, KnockedOut, MinX, MaxX) keep their defaults here and
		// are set when the monster is spawned.
		var monster = new Monster
		{
			Type = monsterType,
			BanishBaseRecipeId = banishRecipe.Id.Guid,
			SpookRadius = spookRadius,
			MinIdleTime = minIdleTime,
			MaxIdleTime = maxIdleTime,
			MoveSpeedMultiplier = moveSpeedMultiplier,
		};

		dstManager.AddComponentData(entity, monster);
		dstManager.AddComponentData(entity, new NPCMoveModifier { MoveSpeedMultiplier = moveSpeedMultiplier });

		var animationNamePrefix = new AnimationNamePrefix();
		// Any other monster type keeps the default prefix.
		switch (monsterType)
		{
			case MonsterType.Skeleton:
				animationNamePrefix.Prefix = "Skeleton ";
				break;
			
			case MonsterType.Ghost:
				animationNamePrefix.Prefix = "Ghost ";
				break;
			
			case MonsterType.Ogre:
				animationNamePrefix.Prefix = "Ogre ";
				break;
		}
		
		dstManager.AddComponentData(entity, animationNamePrefix);
	}
}
