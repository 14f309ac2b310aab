/// <summary>
/// Serializable pairing of a selection mode with its description and inventory item.
/// </summary>
[System.Serializable]
public class StorageTargetSelection
{
	public StorageTargetSelectionMode SelectionMode;
	public string Description;
	public InventoryUnit Item;
}
