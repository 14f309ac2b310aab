/*
 * Buffer element recording a player index and that player's points.
 */
using Unity.Collections;
using Unity.Entities;
using UnityEngine;

public struct LeaderboardRanking : IBufferElementData
{
	public int PlayerIndex;
	public int Points;
}
