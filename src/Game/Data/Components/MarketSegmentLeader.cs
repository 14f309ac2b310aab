/*
 * Buffer element storing, per segment, a player index, Entity and superior-potion count, plus an
 * inline FixedList64 of index/count pairs that forms a leaderboard.
 */
using Unity.Collections;
using Unity.Entities;

public struct MarketSegmentLeader : IBufferElementData
{
	public MarketSegment Segment;
	public int PlayerIndex;
	public Entity Player;
	public int NumSuperiorPotions;
	public FixedList64<LeaderboardData> Leaderboard;

	public struct LeaderboardData
	{
		public int PlayerIndex;
		public int NumSuperiorPotions;
	}
}
