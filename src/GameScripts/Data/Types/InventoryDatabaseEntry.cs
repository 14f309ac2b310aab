/*
 * Plain struct pairing an entity with a fixed-capacity name string.
 */
using Unity.Collections;
using Unity.Entities;

public struct InventoryDatabaseEntry
{
	public Entity entity;
	public FixedString128 name;
}
