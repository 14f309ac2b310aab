using Unity.Entities;
using Unity.Mathematics;
using UnityEngine;

public struct NPCActionMove : IComponentData
{
	/// <summary>
	/// Empty tag component; its presence, not any data, marks the move as initialized.
	/// </summary>
	public struct Initialized : IComponentData
	{
	}

	public Entity Target;
	public Entity PreviousRoom; //allows updating the workers list for rooms
	/// <summary>
	/// CurrentPathIndex starts at 0, the first path node, on a default struct.
	/// </summary>
	public int CurrentPathIndex;
	public float3 CurrentTargetPosition;
	public Vector3Int CurrentTilePosition; //cached tile position to prevent calling WorldToTilemapLocation to often
	public Vector3Int PreviousTilePosition; //to find out whether npc left a tile (to stop using time)
	public bool DontUsePath;
	public bool PathAlreadySet;
	public PathFinderFlags PathFlags;
	public NPCMovingState MoveState;
	public float AnimationTime;
	public float NormalMoveSpeed;
	public float CarryMoveSpeed;
	public float StaminaPerTile;
}
