/*
 * Buffer element pairing a room content entity with its RoomContentType flags.
 */
using Unity.Collections;
using Unity.Entities;

public struct RoomContentEntry : IBufferElementData
{
	public RoomContentType ContentType;
	public Entity Value;
}
