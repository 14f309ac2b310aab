/*
 * Buffer element that lists one player entity per entry.
 */
using Unity.Collections;
using Unity.Entities;

public struct PlayerInfoEntry : IBufferElementData
{
	public Entity Player;
}
