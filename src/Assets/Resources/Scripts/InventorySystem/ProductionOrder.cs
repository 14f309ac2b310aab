/*
 * Holds two helpers for linking production orders to schematics. SchematicLookup holds parallel
 * arrays of schematic entities and their data, plus each schematic's processing entries. From
 * these it answers whether any schematic other than an excluded one uses an order's item as an
 * ingredient. SchematicLink is a buffer element pairing a schematic with an order serial. Its
 * static helpers query, add and remove those pairs with linear scans of the buffer.
 */
using Unity.Entities;
using Unity.Collections;

public struct SchematicLookup
{
	public NativeArray<Entity> SchematicEntities;
	public NativeArray<ProductionSchematic> Schematics;
	public BufferFromEntity<ProductionSchematic.ProcessingEntry> ProcessingEntries;

	/// <summary>
	/// Returns true as soon as any included schematic lists order.Item as an ingredient. It returns
	/// false when every schematic is excluded or the arrays are empty.
	/// </summary>
	public bool IngredientOrderHasDependency(ProductionOrder order, Entity excludeSchematic)
	{
		for (int i = 0; i < SchematicEntities.Length; i++)
		{
			if (SchematicEntities[i] != excludeSchematic)
			{
				using (var processingEntries = ProcessingEntries[SchematicEntities[i]].GetEnumerator())
					while (processingEntries.MoveNext())
					{
						var entry = processingEntries.Current;
						if (entry.Ingredient.Equals(order.Item))
							return true;
					}
			}
		}
		return false;
	}
}

public struct SchematicLink : IBufferElementData
{
	public Entity Schematic;
	public int OrderSerial;

	/// <summary>
	/// The caller owns the returned list and must dispose it. With the default Temp allocator it
	/// lives only for the current frame.
	/// </summary>
	public static NativeList<Entity> GetLinkedSchematics(DynamicBuffer<SchematicLink> links, int serial, Allocator allocator = Allocator.Temp)
	{
		var list = new NativeList<Entity>(allocator);
		for (int i = 0; i < links.Length; i++)
		{
			if (links[i].OrderSerial == serial)
				list.Add(links[i].Schematic);
		}
		return list;
	}

	public static bool IsLinked(DynamicBuffer<SchematicLink> links, int serial)
	{
		for (int i = 0; i < links.Length; i++)
		{
			if (links[i].OrderSerial == serial)
				return true;
		}
		return false;
	}

	public static bool HasLink(DynamicBuffer<SchematicLink> links, Entity schematic, int serial)
	{
		for (int i = 0; i < links.Length; i++)
		{
			if (links[i].Schematic == schematic && links[i].OrderSerial == serial)
				return true;
		}
		return false;
	}

	/// <summary>
	/// Adds a pair only if that exact pair is absent, so repeated calls leave a single entry.
	/// </summary>
	public static void EnsureLink(DynamicBuffer<SchematicLink> links, Entity schematic, int serial)
	{
		for (int i = 0; i < links.Length; i++)
		{
			if (links[i].Schematic == schematic && links[i].OrderSerial == serial)
				return;
		}
		links.Add(new SchematicLink() { Schematic = schematic, OrderSerial = serial });
	}

	public static bool RemoveLink(DynamicBuffer<SchematicLink> links, Entity schematic, int serial, out int remainingLinks)
	{
		remainingLinks = 0;
		bool found = false;

		// The scan runs backwards so RemoveAt never shifts an unvisited element. For pairs (A,5),
		// (B,5), (A,5), removing A for serial 5 deletes both A entries and gives remainingLinks =
		// 1.
		for (int i = links.Length - 1; i >= 0; i--)
		{
			if (links[i].OrderSerial == serial)
			{
				if (links[i].Schematic == schematic)
				{
					links.RemoveAt(i);
					found = true;
				}
				else
					remainingLinks++;
			}
		}

		return found;
	}

	/// <summary>
	/// Returns false when no link used the serial, leaving the buffer unchanged.
	/// </summary>
	public static bool RemoveAllLinks(DynamicBuffer<SchematicLink> links, int serial)
	{
		bool found = false;

		for (int i = links.Length - 1; i >= 0; i--)
		{
			if (links[i].OrderSerial == serial)
			{
				links.RemoveAt(i);
				found = true;
			}
		}

		return found;
	}
}
