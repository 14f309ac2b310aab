/*
 * Buffer element recording a player's ranking and points within one market segment.
 */
using Unity.Collections;
using Unity.Entities;
using UnityEngine;

public struct LeaderboardSegmentRanking : IBufferElementData
{
	public int PlayerIndex;
	public MarketSegment Segment;
	public int Ranking;
	public int Points;
}
