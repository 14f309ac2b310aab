/*
 * Applies EquipmentStatusChange requests to the EquipmentStatus of the equipment each one targets,
 * after planning has run. Missing ingredients are gathered into the Items list. Other statuses set
 * WaitingStatus along with an optional TriggerTime delay. An IngredientNoLongerMissing request
 * removes its item and clears the wait once the list is empty. The job is scheduled
 * single-threaded because it writes to entities other than the one being iterated.
 */
using Unity.Collections;
using Unity.Entities;
using Unity.Jobs;
using UnityEngine;

[UpdateInGroup(typeof(GameSimulationGroup))]
[UpdateAfter(typeof(PlanningSystemGroup))]
public partial class ProcessEquipmentStatusChanges : SystemBase
{
    private EntityQuery _query;
    
    protected override void OnCreate()
    {
        RequireSingletonForUpdate<GameInitialized>();
        // The query is stored by the ForEach in OnUpdate, so the system only runs while change
        // entities exist.
        RequireForUpdate(_query);
    }

    protected override void OnUpdate()
    {
        var gameTime = GetSingleton<GameTime>();

        Entities
            .WithName("Process_EquipmentStatusChange")
            .WithStoreEntityQueryInField(ref _query)
            .ForEach((in EquipmentStatusChange change) =>
            {
                // Changes aimed at entities without an EquipmentStatus are ignored.
                if (!GetComponentDataFromEntity<EquipmentStatus>().HasComponent(change.Equipment))
                    return;

                var equipmentStatus = GetComponentDataFromEntity<EquipmentStatus>()[change.Equipment];

                var addedIngredient = false;
                if (change.SetStatus == EquipmentStatusType.IngredientMissing) {
                    if (!equipmentStatus.Items.Contains(change.Item))
                    {
                        equipmentStatus.Items.Add(change.Item);
                        equipmentStatus.ForceNotificationUpdate = true;

                        SetComponent(change.Equipment, equipmentStatus);

                        addedIngredient = true;
                    }
                }

                // A repeat request is dropped when the status is already pending, or when nothing
                // is pending and it is already current. A newly added ingredient still passes this
                // check.
                if (!addedIngredient && 
                    (change.SetStatus == equipmentStatus.WaitingStatus ||
                     equipmentStatus.WaitingStatus == EquipmentStatusType.AllClear && change.SetStatus == equipmentStatus.Status)) {
                    return;
                }

                if (change.SetStatus == EquipmentStatusType.IngredientNoLongerMissing) {
                    equipmentStatus.Items.Remove(change.Item);
                    if (equipmentStatus.Items.Length == 0)
                    {
                        equipmentStatus.WaitingStatus = EquipmentStatusType.AllClear;
                        // A TriggerTime of zero means no delay.
                        equipmentStatus.TriggerTime = 0;
                    }
                    else
                    {
                        equipmentStatus.ForceNotificationUpdate = true;
                    }
                }
                else
                {
                    if (change.SetStatus == EquipmentStatusType.AllClear) {
                        equipmentStatus.Items.Clear();
                    }
                    
                    equipmentStatus.WaitingStatus = change.SetStatus;
                    // For example, a change with DelayTime 10 at game time 50 triggers at 60.
                    equipmentStatus.TriggerTime =
                        change.DelayTime > 0 ? 
                            gameTime.Time + change.DelayTime : 
                            0;
                }

                // Item always takes the latest change's item, including the one just removed.
                equipmentStatus.Item = change.Item;

                SetComponent(change.Equipment, equipmentStatus);
                
            }).Schedule();
    }
}
