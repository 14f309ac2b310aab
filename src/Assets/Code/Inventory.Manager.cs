using Unity.Entities;

public partial class Inventory
{
    // The singleton that holds the inventory requests (see InitializeInventorySystem).
    public struct InventoryManager : IComponentData
    {
        /// <summary>
        /// Work orders find their unit by serial number, so serials should not repeat.
        /// </summary>
        public int NextSerialNumber;
    }

    // Marks an inventory that NPCs may deliver items into.
    public struct OpenInventory : IComponentData
    {
    }
}
