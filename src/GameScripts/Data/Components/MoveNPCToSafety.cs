/*
 * Buffer element that lists one NPC entity per entry.
 */
using Unity.Collections;
using Unity.Entities;
using UnityEngine;

public struct MoveNPCToSafety : IBufferElementData
{
	public Entity NPC;
}
