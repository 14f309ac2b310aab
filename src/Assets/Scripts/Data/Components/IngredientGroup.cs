/// <summary>
/// ECS component that tags an entity with an integer group hash.
/// </summary>
public struct IngredientGroup : Unity.Entities.IComponentData
{
	public int GroupHash;
}
