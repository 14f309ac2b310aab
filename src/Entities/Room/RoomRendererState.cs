using System;
using Unity.Collections;
using Unity.Entities;
using UnityEngine;

/// <summary>
/// System state component used by room renderers
/// </summary>
public struct RoomRendererState : ISystemStateComponentData
{
	/// <summary>
	/// Id of the room (incremental value starting at 1)
	/// </summary>
	public Int32 RoomId;
}
