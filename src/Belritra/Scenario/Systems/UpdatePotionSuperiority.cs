/*
 * Each update after simulation, once GameInitialized exists, ranks every non-removed potion by
 * appeal and marks the best one of each base recipe as superior. It first strips the previous
 * Rivals tag from each PotionAttribute buffer and notes which of those entities already carried
 * Potion.Superior. It then adds or removes Potion.Superior and appends a fresh Rivals_Superior or
 * Rivals_Rivaled tag. The public queries are also read from outside, as PotionDemand does with
 * playerPotionQuery.
 */
using System.Collections.Generic;
using Unity.Collections;
using Unity.Entities;
using Unity.Jobs;
using UnityEngine;

[UpdateInGroup(typeof(PostSimulationGroup))]
public class UpdatePotionSuperiority : SystemBase
{
    public EntityQuery superiorPotionsQuery;
    public EntityQuery potionQuery;
    public EntityQuery playerPotionQuery;
    private int _frameCount;

    protected override void OnCreate()
    {
        superiorPotionsQuery = GetEntityQuery(
            new EntityQueryDesc
            {
                All = new ComponentType[]
                {
                    ComponentType.ReadOnly<Potion>(),
                    ComponentType.ReadOnly<Potion.Superior>(),
                    ComponentType.ReadOnly<Owner>(),
                },
                None = new ComponentType[]
                {
                    ComponentType.ReadOnly<Potion.Removed>(),
                },
            });
        potionQuery = GetEntityQuery(
            new EntityQueryDesc
            {
                All = new ComponentType[]
                {
                    ComponentType.ReadOnly<Potion>(),
                },
                None = new ComponentType[]
                {
                    ComponentType.ReadOnly<Potion.Removed>(),
                },
            });
        playerPotionQuery = GetEntityQuery(
            new EntityQueryDesc
            {
                All = new ComponentType[]
                {
                    ComponentType.ReadOnly<Potion>(),
                    ComponentType.ReadOnly<PlayerProduct>(),
                },
                None = new ComponentType[]
                {
                    ComponentType.ReadOnly<Potion.Removed>(),
                },
            });
        RequireSingletonForUpdate<GameInitialized>();
    }

    protected override void OnUpdate()
    {
        // The ForEach below executes with Run on the main thread, which lets it add to this list
        // directly.
        NativeList<Entity> previousSuperiors = new NativeList<Entity>(0, Allocator.TempJob);

        // Remove all rival attributes and save all entities previously superior potions belong to
        Entities.ForEach((Entity entity, ref DynamicBuffer<PotionAttribute> tags) =>
        {
            if (HasComponent<Potion.Superior>(entity))
            {
                previousSuperiors.Add(entity);
            }
            // Only the first Rivals tag is removed, which is enough because each update appends at
            // most one per entity.
            for (int i = 0; i < tags.Length; ++i)
            {
                if (tags[i].Tag == PotionTag.Rivals_Superior || tags[i].Tag == PotionTag.Rivals_Rivaled)
                {
                    tags.RemoveAt(i);
                    break;
                }
            }
        })
        .Run();

        NativeArray<Entity> potionEntities = potionQuery.ToEntityArray(Allocator.TempJob);
        List<int> potionOrder = new List<int>(potionEntities.Length);
        for (int i = 0; i < potionEntities.Length; ++i)
        {
            potionOrder.Add(i);
        }
        // Sorts indices rather than entities. Order is highest truncated appeal first, then
        // earlier TimeFirstStocked, then name when the stocking times are approximately equal.
        // Appeal is recomputed on every comparison.
        potionOrder.Sort((a, b) =>
        {
            int appealA = (int)Potion.CalculateTotalAppeal(potionEntities[a], Entity.Null);
            int appealB = (int)Potion.CalculateTotalAppeal(potionEntities[b], Entity.Null);
            if (appealA == appealB)
            {
                Potion potionA = GetComponent<Potion>(potionEntities[a]);
                Potion potionB = GetComponent<Potion>(potionEntities[b]);
                if (Mathf.Approximately(potionA.TimeFirstStocked, potionB.TimeFirstStocked))
                {
                    return potionA.Name.CompareTo(potionB.Name);
                }
                return potionA.TimeFirstStocked.CompareTo(potionB.TimeFirstStocked);
            }
            return appealB.CompareTo(appealA);
        });

        // The potion with the highest appeal of each base recipe is superior, the others of that recipe are rivaled
        float time = GameManager.Singletons.Get<GameTime>().Time;
        HashSet<System.Guid> superiorRecipes = new HashSet<System.Guid>();
        foreach (int index in potionOrder)
        {
            Entity entity = potionEntities[index];
            // HashSet.Add is true only for the first potion of a recipe in sorted order, which is
            // the one with the highest appeal.
            bool superior = superiorRecipes.Add(GetComponent<Potion>(entity).BaseRecipeId);
            // The component is added only when a potion becomes superior, so a potion that stays
            // superior keeps its original Time.
            if (superior && !previousSuperiors.Contains(entity))
                EntityManager.AddComponentData(entity, new Potion.Superior { Time = time });
            else if (!superior && previousSuperiors.Contains(entity))
                EntityManager.RemoveComponent<Potion.Superior>(entity);
            // Superior potions get weight 1 and rivaled ones weight -1, and potions without an
            // attribute buffer only get the component change.
            if (EntityManager.HasComponent<PotionAttribute>(entity))
                EntityManager.GetBuffer<PotionAttribute>(entity).Add(superior ? new PotionAttribute(PotionTag.Rivals_Superior, 1) : new PotionAttribute(PotionTag.Rivals_Rivaled, -1));
        }

        previousSuperiors.Dispose();
        potionEntities.Dispose();
    }
}
