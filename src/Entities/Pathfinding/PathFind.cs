using System;
using Unity.Entities;
using Unity.Mathematics;
using UnityEngine;

/// <summary>
/// Flags combine by bitwise OR, e.g. ConstructionAccess|OnlyEnterRoom = 6; None means default
/// pathing.
/// </summary>
[Flags]
public enum PathFinderFlags
{
	None = 0,
	CustomersOnly = 1,
	ConstructionAccess = 2, //construction tiles will be treated as blocked including tools/tasks storage
	OnlyEnterRoom = 4, //will cap move offsets to the last tile and always set last offset to the center of that tile
	DontSnap = 8, //will not snap the found/last node's offset (does not apply to intermediate nodes or the last...
	//...node if OnlyEnterRoom is set
}
