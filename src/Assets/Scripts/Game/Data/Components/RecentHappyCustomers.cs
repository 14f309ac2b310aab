using Unity.Collections;
using Unity.Entities;
using UnityEngine;

/// <summary>
/// Per-customer buffer entry; IsProcessed defaults to false when appended.
/// </summary>
public struct RecentHappyCustomer : IBufferElementData
{
	public bool IsProcessed;
	public float Timestamp;
	public int TPBonus; //to more easily extract the score bonus from the entity (bonus is assigned when the final bill total is known)
}
