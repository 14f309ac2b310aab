/*
 * System state component keeping the input and output inventory entities and view indices for
 * equipment.
 */
using Unity.Entities;

public struct EquipmentInventoryRenderState : ISystemStateComponentData
{
    public int InputViewIndex;
    public int OutputViewIndex;
    public Entity InputInventory;
    public Entity OutputInventory;
}
