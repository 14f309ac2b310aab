using Unity.Entities;

/// <summary>
/// Will be added once a room content has been built (not placed)
/// It will then get all available recipes, possible effects and more...
/// </summary>
public struct RoomContentBuilt : IComponentData
{
	/// <summary>
	/// Value defaults to Entity.Null if the component is added without setting it.
	/// </summary>
	public Entity Value;
}
