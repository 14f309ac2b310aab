/*
 * Defines a planning-phase system whose setup builds a query of NPCs with an NPC.State.
 */
using Unity.Collections;
using Unity.Entities;
using Unity.Mathematics;
using Unity.Transforms;
using UnityEngine;

[UpdateInGroup(typeof(PlanningSystemGroup))]
public class MonsterTrigger : SystemBase
{
    private EntityQuery _npcQuery;

    protected override void OnCreate()
    {
        // Components under None exclude an entity even if it has NPC.State, so monsters, the
        // delivery bot and dismissed workers never match.
        _npcQuery = GetEntityQuery(new EntityQueryDesc
        {
            All = new ComponentType[]
            {
                ComponentType.ReadOnly<NPC.State>(),
            },
            None = new ComponentType[]
            {
                ComponentType.ReadOnly<Monster>(), // Monsters don't spook other monsters
                ComponentType.ReadOnly<DeliveryBot>(), // Don't spook the delivery bot
                ComponentType.ReadOnly<Worker.Dismissed>(),
            },
        });
    }

    protected override void OnUpdate()
    {
    }
}
