using System;
using Unity.Burst;
using Unity.Collections;
using Unity.Entities;
using Unity.Jobs;
using Unity.Mathematics;
using Unity.Profiling;

[UpdateInGroup(typeof(LateSimulationSystemGroup))]
[UpdateBefore(typeof(EntityPrefabCommandBufferSystem))]
[UpdateAfter(typeof(PostSimulationCommandBufferSystem))]
public partial class UpdateEquipmentViews : SystemBase
{
    private EntityQuery _cultivatorQuery;
    private EntityQuery _processorQuery;
    private bool _gameWasLoaded;

    protected override void OnCreate()
    {
        _cultivatorQuery = GetEntityQuery(
            ComponentType.ReadOnly<Cultivator>()
        );
        // Disabled machines are left out, so their production orders never count as supplying an
        // ingredient.
        _processorQuery = GetEntityQuery(
            new EntityQueryDesc
            {
                All = new[]
                {
                    ComponentType.ReadOnly<Equipment.Machine>(),
                    ComponentType.ReadOnly<ProductionOrder>()
                },
                None = new[]
                {
                    ComponentType.ReadOnly<Equipment.Disabled>()
                },
            }
        );

        GameManager.SaveManager.AddPostLoadCallback(OnAfterLoad);
    }

    private void OnAfterLoad(EntityManager manager)
    {
        _gameWasLoaded = true;
    }

    protected override void OnUpdate()
    {
        if (_gameWasLoaded)
        {
            // The equipment views are spawned again after a load; show their status from the next frame on
            _gameWasLoaded = false;
            return;
        }

        Entities
            .WithName("Update_Equipment_Status_Icons")
            .WithoutBurst()
            .ForEach((in EquipmentStatus status, in MonoPrefabState prefabState) =>
            {
                var obj = GameManager.AssetManager.GetSpawnedObject(prefabState.SpawnIndex);
                var view = obj?.gameObject.GetComponent<EquipmentStatusIcon>();
                if (view != null)
                {
                    SetStatusIcon(view, status);
                }
            }).Run();
    }

    private void SetStatusIcon(EquipmentStatusIcon view, EquipmentStatus status)
    {
        
        // Statuses not listed below leave this at None, which clears the icon.
        var icon = EquipmentStatusIcon.IconType.None;
        switch (status.Status)
        {
            case EquipmentStatusType.OperatorsBusy:
                icon = EquipmentStatusIcon.IconType.YellowWarning;
                break;
            case EquipmentStatusType.NoOperatorsAssigned:
            case EquipmentStatusType.WorkerSkillTooLow:
            case EquipmentStatusType.NoOperatorFound:
            case EquipmentStatusType.CabinetOutOfPotions:
            case EquipmentStatusType.OutputBlocked:
                icon = EquipmentStatusIcon.IconType.RedWarning;
                break;
            case EquipmentStatusType.IngredientMissing:
                GameManager.Tutorial.ActivateModule("TM_04C", false);
                icon = EquipmentStatusIcon.IconType.YellowWarning;
                // Red if any missing ingredient has no source producing it. Yellow only when every
                // one is being produced. An empty item list stays yellow.
                foreach (var ingredient in status.Items)
                {
                    if (!IsIngredientBeingProduced(ingredient))
                    {
                        icon = EquipmentStatusIcon.IconType.RedWarning;
                        break;
                    }
                }

                // Priority is only changed when the icon changes, so the call is not repeated
                // every frame while the state holds.
                if (icon != view.CurrentIcon)
                {
                    NotificationSystem.ChangeNotificationPriority(status.NotificationId,
                        icon == EquipmentStatusIcon.IconType.RedWarning
                            ? NotificationPriority.Important
                            : NotificationPriority.Normal
                    );
                }
                break;
        }

        // The view is only pushed when something changed. The item count check catches a different
        // number of missing ingredients under the same icon and notification.
        if (
                (status.Status == EquipmentStatusType.IngredientMissing && view.NumItems != status.Items.Length) 
                || icon != view.CurrentIcon
                || status.NotificationId != view.NotificationId
            )
        {
            view.SetStatusIcon(icon, status.NotificationId, status.Items.Length);
        }
    }
    
    private bool IsIngredientBeingProduced(InventoryUnit ingredient)
    {
        if (ingredient.Processes.Value == 0) // crop being grown
        {
            // Cultivators count whatever their state. Those with an empty artifact id are skipped
            // below.
            var seedLots = _cultivatorQuery.ToComponentDataArray<Cultivator>(Allocator.Temp);
            
            foreach (var cultivator in seedLots)
            {
                if (cultivator.ArtifactId == Guid.Empty) continue;
                var ingredientId = Database.GetIngredientForSeed(cultivator.ArtifactId);
                if (Database.GetIngredientForSeed(cultivator.ArtifactId) == ingredient.ItemId)
                {
                    return true;
                }
            }

            return false;
        }

        var productionOrders = GetBufferFromEntity<ProductionOrder>(true);
        var entities = _processorQuery.ToEntityArray(Allocator.Temp);
        var machines = _processorQuery.ToComponentDataArray<Equipment.Machine>(Allocator.Temp);
        
        for (int i = 0; i < entities.Length; i++)
        {
            // Only processors count as producing an ingredient. Disabled machines are already
            // excluded by the query.
            if (machines[i].IsProcessor == false) continue;
            
            var orders = productionOrders[entities[i]];
            
            foreach (var order in orders)
            {
                var trackedItem = order.Item;
                // The machine's process bit is set on the order's item so it compares equal to an
                // ingredient that records that process.
                trackedItem.Processes.SetBits((int)machines[i].Process, true);
                
                if (order.Enabled &&
                    trackedItem.Equals(ingredient))
                {
                    return true;
                }
            }
        }

        return false;
    }
}
