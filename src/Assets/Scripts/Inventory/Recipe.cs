/*
 * Defines the recipe component stored on entities and a helper that creates a recipe entity with
 * its ingredient buffer and a debug label.
 */
using System;
using Unity.Collections;
using Unity.Entities;
using Unity.Properties;


public struct Recipe : IComponentData, IInventoryItem
{
  public Guid id;
  public Guid BaseRecipeId;
  [DontCreateProperty]
  public FixedString128 Name;
  public float Potency;
  public float Toxicity;
  public Guid ResultItemId;
  public Guid Id { get { return id; } set { id = value; } }
  /// <summary>
  /// Hashing uses only Id, so recipes with the same Id hash alike whatever their other fields.
  /// </summary>
  public override int GetHashCode()
  {
    return Id.GetHashCode();
  }
  /// <summary>
  /// The returned component is the same value that was added to the entity.
  /// </summary>
  public static (Entity entity, Recipe component) CreateRecipe(string name, NativeList<InventoryUnit> ingredients, Guid resultItemId)
  {
    var manager = World.DefaultGameObjectInjectionWorld.EntityManager;
    Entity e = manager.CreateEntity();
    var component = new Recipe() { Name = name, ResultItemId = resultItemId };
    manager.AddComponentData(e, component);
    var buffer = manager.AddBuffer<InventoryUnit>(e);
    foreach (var unit in ingredients)
    {
      buffer.Add(unit);
    }
    string dbgName = $"Rcp: {name}";
    // Truncates the label to 16 characters, so "Rcp: Healing Draught" becomes "Rcp: Healing Dra".
    if (dbgName.Length > 16)
    {
      dbgName = dbgName.Substring(0, 16);
    }
    manager.AddComponentData(e, new DebugName() { Value = dbgName });
    return (e, component);
  }
}
