/*
 * Equipment status data: EquipmentStatus holds the current and waiting status with their times,
 * one item or a fixed inline list of items, and notification bookkeeping; EquipmentStatusChange
 * asks for a status change on an equipment entity with a delay time; EquipmentStatusType lists the
 * statuses, None (0) being unset.
 */
using Unity.Collections;
using Unity.Entities;
using Unity.Properties;

public struct EquipmentStatus : IComponentData
{
    public EquipmentStatusType Status;
    public float Timestamp;
    public EquipmentStatusType WaitingStatus;
    public float TriggerTime;
    public InventoryUnit Item;
    [DontCreateProperty]
    public FixedList512<InventoryUnit> Items;
    public int NotificationId;
    public bool ForceNotificationUpdate;
}

public struct EquipmentStatusChange : IComponentData
{
    public Entity Equipment;
    public EquipmentStatusType SetStatus;
    public float DelayTime;
    public InventoryUnit Item;
}

public enum EquipmentStatusType
{
    None = 0,
    AllClear = 1,
    OperatorsBusy = 2,
    NoOperatorFound = 3,
    IngredientMissing = 4,
    CabinetOutOfPotions = 5,
    IngredientNoLongerMissing = 6,
    WorkerSkillTooLow = 7,
    OutputBlocked = 8,
    NoOperatorsAssigned = 9,
}
