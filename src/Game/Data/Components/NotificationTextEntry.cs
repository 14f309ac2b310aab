/*
 * Buffer element holding a text key; nested Placeholder elements pair a key with a value and a
 * linked entity.
 */
using Unity.Collections;
using Unity.Entities;

public struct NotificationTextEntry : IBufferElementData
{
	public FixedString128 TextKey;

	public struct Placeholder : IBufferElementData
	{
		public FixedString128 Key;
		public FixedString512 Value;
		public Entity LinkedEntity;
	}
}
