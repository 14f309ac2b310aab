/*
 * Fills a fixed set of leaderboard rows from the single entity that holds both the overall ranking
 * buffer and the per-segment ranking buffer. UpdateText first groups segment rankings by player
 * index, then walks the rows. Rows beyond the ranking count are hidden; each other row gets its
 * position, house name, a tooltip of segment placings and a sigil.
 */
using System.Collections.Generic;
using System.Linq;
using Unity.Entities;
using UnityEngine;

public class LeaderboardList : MonoBehaviour
{
	public List<LeaderboardText> leaderboardText = new List<LeaderboardText>();

	private Dictionary<int, List<LeaderboardSegmentRanking>> _rankings = new Dictionary<int, List<LeaderboardSegmentRanking>>();

	public void UpdateText()
	{
		EntityManager manager = World.DefaultGameObjectInjectionWorld.EntityManager;
		EntityQuery query = manager.CreateEntityQuery(typeof(LeaderboardRanking));
		Entity leaderboardEntity = query.GetSingletonEntity();
		DynamicBuffer<LeaderboardRanking> leaderboard = manager.GetBuffer<LeaderboardRanking>(leaderboardEntity);
		DynamicBuffer<LeaderboardSegmentRanking> rankings = manager.GetBuffer<LeaderboardSegmentRanking>(leaderboardEntity);
		query.Dispose();
		_rankings.Clear();
		foreach (LeaderboardSegmentRanking r in rankings)
		{
			if (_rankings.TryGetValue(r.PlayerIndex, out var ranking))
			{
				ranking.Add(r);
			}
			else
			{
				_rankings.Add(r.PlayerIndex, new List<LeaderboardSegmentRanking> { r });
			}
		}

		for (int i = 0; i < leaderboardText.Count; i++)
		{
			if (i >= leaderboard.Length)
			{
				leaderboardText[i].Hide();
				continue;
			}

			LeaderboardRanking entry = leaderboard[i];

			PlayerInfo info = GameState.GetPlayerInfo(entry.PlayerIndex);

			string houseName = Localize.GetText(info.HouseNameKey.ToString());
			// Player index 0 takes its house name, sigil and color from the game manager and is
			// drawn in bold; other players use their localized house name.
			if (entry.PlayerIndex == 0)
			{
				houseName = GameManager.Instance.GetHouseName();
			}

			string tooltip = "";
			// Rankings are listed with the best placing first and ties broken by market category;
			// first to third place each get a localized line with the category name and points.
			var sortedRankings = _rankings[entry.PlayerIndex].OrderBy(r => r.Ranking).ThenBy(r => r.Segment.Category);

			foreach (LeaderboardSegmentRanking r in sortedRankings)
			{
				string message = null;
				if (r.Ranking == 1)
				{
					message = Localize.FormatText("UI/DailyReport/MarketLeader",
						r.Segment.Category.GetLocalizedName(), r.Points);
				}
				if (r.Ranking == 2)
				{
					message = Localize.FormatText("UI/DailyReport/SecondPlace", r.Segment.Category.GetLocalizedName(), r.Points);
				}
				else if (r.Ranking == 3)
				{
					message = Localize.FormatText("UI/DailyReport/ThirdPlace", r.Segment.Category.GetLocalizedName(), r.Points);
				}

				tooltip += $"<sprite name=\"SmallBullet\">{message}\n";
			}

			// default sigil
			Sprite sigil = null;
			Color sigilColor = Color.white;
			// When index 0 has no house sigil, the configured default sprite and color are used.
			// Rivals keep a white tint and take the sprite of the last rival entry with a matching
			// index, or no sprite if none matches.
			if (entry.PlayerIndex == 0)
			{
				sigil = GameManager.Instance.GetHouseSigil();
				sigilColor = GameManager.Instance.GetHouseColor();
				if (sigil == null)
				{
					sigil = GameManager.Config.sigils.defaultSprite;
					sigilColor = GameManager.Config.sigils.defaultColor;
				}
			}
			else
			{
				for (int j = 0; j < GameManager.Config.sigils.rivals.Count; j++)
				{
					if (entry.PlayerIndex == GameManager.Config.sigils.rivals[j].index)
					{
						sigil = GameManager.Config.sigils.rivals[j].sprite;
					}
				}
			}

			// The displayed rank is one-based, so row 0 shows as 1.
			leaderboardText[i].Initialize((i+1).ToString(), houseName, sigil, sigilColor, tooltip, entry.PlayerIndex == 0);
		}
	}

	private class SegmentRanking
	{
		public MarketSegment Segment;
		public int Ranking;
		public int Points;
	}
}
