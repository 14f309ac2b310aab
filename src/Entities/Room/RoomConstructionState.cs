/// <summary>
/// Indicates the state of a room/tile during construction
/// </summary>
public enum RoomConstructionState
{
	/// <summary>
	/// None is 0, so unset states read as None, not Valid.
	/// </summary>
	None,
	Valid,
	Invalid,
	Inaccessible,
    Removed,
    OutOfBounds,
    Dirty
}
