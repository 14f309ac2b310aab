using Unity.Collections;
using Unity.Entities;

public struct NPCMoveModifier : IComponentData
{
	/// <summary>
	/// A multiplier of 1 keeps normal speed, e.g. 0.5 halves it.
	/// </summary>
	public float MoveSpeedMultiplier;
	public FixedString64 WalkAnimation; //NPCs will walk with this animation if they currently walk without a task
	public bool ClearOnEnterShop;
}
