/*
 * Raises the ledger panel's refresh flag on any frame in which a ProductionChanged entity exists.
 * It runs in the presentation group before DestroyPresentationGameEvents, so it still sees those
 * event entities.
 */
using Unity.Entities;
using Unity.Entities.Serialization;
using Unity.Collections;
using Unity.Mathematics;
using Unity.Burst;
using Unity.Jobs;
using Unity.Transforms;
using UnityEngine;
using UnityEngine.UI;
using System;
using Random = Unity.Mathematics.Random;
using UnityEngine.Localization;

[UpdateInGroup(typeof(PresentationSystemGroup))]
[UpdateBefore(typeof(DestroyPresentationGameEvents))]
public class UpdateLedgerProductPage : SystemBase
{
    private EntityQuery _query;

    protected override void OnCreate()
    {
        _query = GetEntityQuery(ComponentType.ReadOnly<ProductionChanged>());
        // Without matching entities OnUpdate never runs, so the flag is only ever set here, never
        // cleared.
        RequireForUpdate(_query);
    }

    protected override void OnUpdate()
    {
        GameManager.UIManager.ledgerPanel.ShouldUpdate = true;
    }
}
