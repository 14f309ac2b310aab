/*
 * Tracks VIP endorsement points in a Lua table kept under Variable["VIPEndorsements"] in the
 * dialogue system. Entries are keyed by the table-index form of each VIP name. AddPoints raises a
 * VIP's total, and the update that first reaches the configured favor threshold schedules a first
 * gift. ScheduleVIPGifts runs on the hour-0 tick and may schedule one gift per qualifying VIP each
 * game day. StartVIPEvents turns due events into notification letters. All scheduled gifts share
 * the VIPEvent buffer on the VIPEventList singleton, which links the scheduling code to delivery.
 */
using Unity.Entities;
using Language.Lua;
using System;
using PixelCrushers.DialogueSystem;
using UnityEngine;
using System.Collections.Generic;
using Unity.Collections;

/// Manage and track gifts/letters sent by VIPs
public static class VIPEndorsements
{
  /// <summary>
  /// The table is created on first use and stored back into Variable, so later calls and every
  /// method here work on the same table.
  /// </summary>
  public static LuaTable GetTable()
  {
    var variables = Lua.Environment.GetValue("Variable") as LuaTable;
    var key = new LuaString("VIPEndorsements");

    if (variables.ContainsKey(key))
    {
      return variables.GetValue(key) as LuaTable;
    }

    var gifts_table = new LuaTable();
    variables.SetNameValue("VIPEndorsements", gifts_table);
    return gifts_table;
  }

  [UpdateInGroupAttribute(typeof(GameSimulationGroup))]
  public class ScheduleVIPGifts : SystemBase
  {
    private EntityQuery _query;

    protected override void OnCreate()
    {
      _query = this.GetEntityQuery(ComponentType.ReadOnly<HourTickEvent>());
      this.RequireSingletonForUpdate<Database.Initialized>();
      this.RequireForUpdate(_query);
    }

    protected override void OnUpdate()
    {
      // Only the hour-0 tick schedules gifts, so this runs at most once per game day.
      if (EntityManager.GetComponentData<HourTickEvent>(_query.GetSingletonEntity()).Time.Hour != 0)
      {
        return;
      }

      // Each day, a VIP who endorses the house may send a gift at some hour of the day
      var events = GetBuffer<VIPEvent>(GetSingletonEntity<VIPEventList>());
      float time = GetSingleton<GameTime>().Time;
      foreach (var vip in GetAll())
      {
        // A VIP qualifies only at or above the favor threshold and when a roll in [0,1] falls
        // below dailyGiftPercentage. For example, 0.25 gives a gift on roughly one day in four.
        if (vip.Value < GameManager.Config.vips.numFavorsNeeded || UnityEngine.Random.value >= GameManager.Config.vips.dailyGiftPercentage)
        {
          continue;
        }

        events.Add(new VIPEvent
        {
          ActorName = vip.Key,
          Time = time + new WorldTime { Hour = UnityEngine.Random.Range(0f, GameManager.Config.time.gameHoursPerDay) }.ToSeconds(),
          Conversation = GetActor(vip.Key).LookupValue("EndorsementKey") + "/Gift",
        });
      }
    }
  }

  [UpdateInGroupAttribute(typeof(GameSimulationGroup))]
  [UpdateAfter(typeof(ScheduleVIPGifts))]
  public class StartVIPEvents : SystemBase
  {
    protected override void OnUpdate()
    {
      float time = GetSingleton<GameTime>().Time;
      var events = GetBuffer<VIPEvent>(GetSingletonEntity<VIPEventList>());

      for (int i = 0; i < events.Length; ++i)
      {
        // An event is skipped while it is not yet due or while any conversation is running. An
        // active conversation therefore holds back every event.
        if (events[i].Time >= time || DialogueManager.IsConversationActive)
        {
          continue;
        }

        var notificationDialogue = GameManager.UIManager.notificationDialogue;
        var letter = new NotificationDialogue.Letter();
        letter.Conversation = events[i].Conversation.ToString();

        notificationDialogue.AddLetter(letter);
        // Removing and then breaking delivers at most one letter per update. The break also avoids
        // iterating over indices that shifted after RemoveAt.
        events.RemoveAt(i);
        break;
      }
    }
  }

    /// Add to a VIP's endorsement points. Returns their previous value.
    public static int AddPoints(string vipName, int num)
    {
        // Names are normalized to the same Lua table-index form used by GetPoints, GetAll and
        // GetActor, so keys match.
        var name = DialogueLua.StringToTableIndex(vipName);
        var endorsements = GetTable();
        int pointsNeeded = GameManager.Config.vips.numFavorsNeeded;
        int pointsPrev = 0;

        if (endorsements.ContainsKey(new LuaString(name)))
        {
            // Points are stored as a LuaNumber and truncated to int when read.
            pointsPrev = (int)(endorsements.GetValue(name) as LuaNumber).Number;
        }

        int pointsCur = pointsPrev + num;

        // Check to see if we reached the point where we can unlock the favor
        if (pointsPrev < pointsNeeded && pointsCur >= pointsNeeded)
        {
            var em = World.DefaultGameObjectInjectionWorld.EntityManager;
            var events = em.GetBuffer<VIPEvent>(GameManager.Singletons.GetEntity<VIPEventList>());

            var endorsementKey = GetActor(name).LookupValue("EndorsementKey");
            float timeToday = GameManager.Singletons.Get<GameTime>().Time;
            // The first gift is delayed by a random number of hours between the configured minimum
            // and maximum.
            var hourDelay = new WorldTime
            {
                Hour = UnityEngine.Random.Range(
                    GameManager.Config.vips.firstGiftDelayMinHours,
                    GameManager.Config.vips.firstGiftDelayMaxHours)
            };

            events.Add(new VIPEvent
            {
                ActorName = name, // actor name
                Time = timeToday + hourDelay.ToSeconds(),
                Conversation = endorsementKey + "/Gift",
            });
        }

        // The new total is written even when num is zero or negative.
        endorsements.SetNameValue(name, new LuaNumber(pointsCur));
        return pointsPrev;
    }

    /// Returns the number of endorsement points a VIP has
    public static int GetPoints(string vipName)
    {
        var name = DialogueLua.StringToTableIndex(vipName);
        var endorsements = VIPEndorsements.GetTable();

        // A VIP with no entry has 0 points.
        int pointsCur = 0;
        if (endorsements.ContainsKey(new LuaString(name)))
        {
            pointsCur = (int)(endorsements.GetValue(name) as LuaNumber).Number;
        }
        else
        {
            var altName = DialogueLua.StringToTableIndex(vipName);
            if (endorsements.ContainsKey(new LuaString(altName)))
            {
                pointsCur = (int)(endorsements.GetValue(altName) as LuaNumber).Number;
            }
        }
        return pointsCur;
    }

    public static Dictionary<string, int> GetAll()
    {
        var endorsements = GetTable();
        var dct = new Dictionary<string, int>();

        if (endorsements.Count == 0)
        {
            return dct;
        }

        // Each entry must have a string key and a numeric value; the explicit casts throw
        // otherwise.
        foreach (var kvp in endorsements.KeyValuePairs)
        {
            dct.Add(((LuaString)kvp.Key).Text, (int)((LuaNumber)kvp.Value).Number);
        }
        return dct;
    }

    public static Actor GetActor(string vipName)
    {
        var name = DialogueLua.StringToTableIndex(vipName);
        // Returns the first actor whose normalized name matches, or null if none does.
        return DialogueManager.DatabaseManager.DefaultDatabase.actors.Find(a => DialogueLua.StringToTableIndex(a.Name) == name);
    }

    public static Actor GetActor(Guid id)
    {
        var db = DialogueManager.DatabaseManager.DefaultDatabase;
        var id_str = id.ToString();
        foreach (var a in db.actors)
        {
            // Matches on the actor's "Guid" field compared as text with the Guid's default string
            // form.
            if (a.LookupValue("Guid") == id_str)
            {
                return a;
            }
        }
        return null;
    }
}
