using System;
using Unity.Collections;
using Unity.Entities;
using Unity.Mathematics;
using UnityEngine;

public struct RoomContent : IComponentData
{
	/// <summary>
	/// Empty tag; its presence marks content just added to a room.
	/// </summary>
	public struct Added : IComponentData
	{
	}

	public Entity Room;
	/// <summary>
	/// Bounds is in tile units and WorldBounds in world units; update both when the content moves.
	/// </summary>
	public BoundsInt Bounds;
	public Bounds WorldBounds;
    public Vector2Int LocalPosition; //this value depends on IsMirrored
	public bool IsMirrored;

	/// <summary>
	/// Local modifier; OnlyAdjacent and PrefabFilter narrow which content it affects.
	/// </summary>
	public struct StatModifier : IBufferElementData
	{
		public StatType Stat;
		public float Value;
		public bool IsStackable;
		public Guid PrefabFilter; //allows filtering to apply room stat modifier only if id is matched
		public bool OnlyAdjacent; //allows applying modifier to adjent room content only
	}

	/// <summary>
	/// Global modifiers filter by BaseRecipeId and Category instead of PrefabFilter and
	/// OnlyAdjacent.
	/// </summary>
	public struct GlobalStatModifier : IBufferElementData
	{
		public StatType Stat;
		public float Value;
		public bool IsStackable;
		public Guid BaseRecipeId; //only used to apply global stat modifiers
		public PotionCategory Category; //only used to apply global stat modifiers
	}

    public struct Removed : IComponentData
    {
        public Entity ContentEntity;
		public RoomContentType ContentType;
        public Entity MovedToRoom; //if the content was completely removed from the map, this is this..
        //..will be set to Entity.Null, since the content is then invalid
        public Entity OriginalRoom;
        public float3 NewTilePosition;
    }
}
