/*
 * Turns the per-segment leaderboards stored by UpdateMarketSegmentLeaders into overall player
 * points. It runs at most once every 31 updates and never while a save is loading. Each segment
 * awards points to its top-ranked players that hold at least one superior potion. Per-segment
 * awards go into the LeaderboardSegmentRanking buffer, and the summed, sorted totals go into the
 * LeaderboardRanking buffer, both on the same singleton entity.
 */
using Unity.Collections;
using Unity.Entities;
using UnityEngine;
using Unity.Mathematics;
using System.Collections.Generic;
using System.Collections;

[UpdateAfter(typeof(UpdateMarketSegmentLeaders))]
[UpdateInGroup(typeof(PostSimulationGroup))]
public partial class UpdateLeaderboard : SystemBase
{
    private int _frameCount;
    /// <summary>
    /// Scratch totals indexed by player index, kept allocated across updates and rebuilt on every
    /// run.
    /// </summary>
    private NativeList<LeaderboardRanking> _score;

    protected override void OnCreate()
    {      
        RequireSingletonForUpdate<GameInitialized>();
        _score = new NativeList<LeaderboardRanking>(16, Allocator.Persistent);        

        // Hooking the save manager waits for game initialization, and the handler unsubscribes
        // itself so the callback is added once.
        GameManager.Instance.OnInitialized += AddLoadHook;
    }

    private void AddLoadHook()
    {
        GameManager.Instance.OnInitialized -= AddLoadHook;
        GameManager.SaveManager.AddPostLoadCallback(OnAfterLoad);
    }

    /// <summary>
    /// With the counter at 30, the next update that finds no load in progress passes the frame
    /// check at once.
    /// </summary>
    private void OnAfterLoad(EntityManager manager)
    {
        // Skip updates for the first ~0.5 seconds when loading a save
        _frameCount = 30;
    }

    protected override void OnDestroy()
    {
        _score.Dispose();
    }

    protected override void OnUpdate()
    {
        // Counter values 0 to 29 return early, so the work runs on every 31st update.
        if (_frameCount++ < 30 || GameManager.SaveManager.IsLoading) return;
        _frameCount = 0;

        var numPlayers = GameState.GetNumPlayers();

        _score.Clear();
        for (int i = 0; i < numPlayers; ++i)
        {
            _score.Add(new LeaderboardRanking {PlayerIndex = i, Points = 0});
        }

        var leaderboardEntity = GetSingletonEntity<LeaderboardRanking>();
        var leaderboardBuffer = GetBuffer<LeaderboardRanking>(leaderboardEntity);
        var segmentBuffer = GetBuffer<LeaderboardSegmentRanking>(leaderboardEntity);
        segmentBuffer.Clear();

        var segmentLeaders = GetBuffer<MarketSegmentLeader>(GetSingletonEntity<MarketSegmentLeader>());

        foreach (var segmentLeader in segmentLeaders)
        {
            // A segment with a leader awards 3, 2 and 1 points to ranks 1 to 3. A leaderless
            // segment starts at rank 2 and awards 2 then 1. The segment leader also gets the
            // configured bonus; with a bonus of 2 the leader scores 5 and the runner-up 2.
            var basePoints = segmentLeader.PlayerIndex == -1 ? 2 : 3;
            var ranking = segmentLeader.PlayerIndex == -1 ? 2 : 1;
            foreach (var leader in segmentLeader.Leaderboard)
            {
                // Entries arrive sorted by superior potion count, highest first, so the first
                // empty entry ends the awards.
                if (leader.NumSuperiorPotions == 0) break;

                var points = basePoints;
                if (leader.PlayerIndex == segmentLeader.PlayerIndex)
                {
                    points += GameManager.Config.resources.leaderboardLeaderPoints;
                }

                var data = _score[leader.PlayerIndex];
                data.Points += points;
                _score[leader.PlayerIndex] = data;

                segmentBuffer.Add(new LeaderboardSegmentRanking
                {
                    PlayerIndex = leader.PlayerIndex,
                    Segment = segmentLeader.Segment,
                    Ranking = ranking,
                    Points = points,
                });

                basePoints--;
                ranking++;

                if (basePoints == 0) break;
            }                        
        }

        // Sorting is by points descending, with ties going to the lower player index. The loop
        // therefore stops at the first player with no points.
        _score.Sort(new ScoreComparer());

        leaderboardBuffer.Clear();
        for (int i = 0; i < numPlayers && _score[i].Points > 0; i++)
        {
            leaderboardBuffer.Add(_score[i]);
        }
    }

    private struct ScoreComparer : IComparer<LeaderboardRanking>
    {
        public int Compare(LeaderboardRanking a, LeaderboardRanking b)
        {
            if (b.Points == a.Points)
                return a.PlayerIndex.CompareTo(b.PlayerIndex);

            return b.Points.CompareTo(a.Points);
        }
    }
}
