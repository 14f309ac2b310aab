/*
 * Buffer element that lists one MarketSegment per entry.
 */
using Unity.Collections;
using Unity.Entities;
using UnityEngine;

public struct PlayerSegment : IBufferElementData
{
	public MarketSegment Segment;
}
