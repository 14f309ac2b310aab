/*
 * Runs each active random event's hourly Lua update function on updates that carry an hour tick.
 * The ForEach only collects the calls: it resolves the function named by the event's
 * HourUpdateFunc in the Lua environment and builds that event's data table. The queued calls are
 * invoked after the iteration ends.
 */
using System;
using System.Collections.Generic;
using Language.Lua;
using PixelCrushers.DialogueSystem;
using Unity.Entities;
using Unity.Mathematics;
using Unity.Profiling;
using UnityEngine;

[UpdateAfter(typeof(SpawnRandomEvents))]
[UpdateInGroup(typeof(GameSimulationGroup))]
public partial class CallEventUpdateFunctions : SystemBase
{
  private EntityQuery _query;

  /// <summary>
  /// The system updates only when an HourTickEvent entity exists and the database singleton marks
  /// it initialised.
  /// </summary>
  protected override void OnCreate()
  {
    _query = GetEntityQuery(ComponentType.ReadOnly<HourTickEvent>());
    RequireSingletonForUpdate<Database.Initialized>();
    RequireForUpdate(_query);
  }

  private List<DelayedScriptCall> _delayedScripts = new List<DelayedScriptCall>();

  protected override void OnUpdate()
  {
    Entities
      .WithName("CallEventUpdateFunctions")
      .ForEach(
        (Entity eventEntity, ref ActiveRandomEvent randomEvent) =>
        {
          Database.RandomEvent eventData = Database.GetItem<Database.RandomEvent>(randomEvent.Id);

          if (!String.IsNullOrEmpty(eventData.HourUpdateFunc))
          {
            LuaFunction luaFunction = Lua.Environment.GetValue(eventData.HourUpdateFunc) as LuaFunction;
            if (luaFunction == null)
            {
              Debug.LogError("Event update function " + eventData.HourUpdateFunc + " not found");
              // Returning from the lambda skips only this event; other events still queue their
              // functions.
              return;
            }

            LuaTable data = LuaCommands.GetRandomEventData(eventEntity, randomEvent);

            _delayedScripts.Add(new DelayedScriptCall()
            {
              eventName = eventData.EventName,
              functionName = eventData.HourUpdateFunc,
              function = luaFunction,
              eventData = data
            });
          }
        })
      .WithoutBurst()
      .Run();

    // The queued update functions run once the events are iterated, each with its event as the current one
    foreach (var call in _delayedScripts)
    {
      GameManager.QuestManager.CurrentEvent = call.eventName;
      try
      {
        // Each call is wrapped on its own, so a script that throws is logged and the remaining
        // events still get their update.
        call.function.Invoke(call.eventData);
      }
      catch (Exception e)
      {
        Debug.LogError($"Error executing update function {call.functionName} for event {call.eventName}: {e}");
      }
    }
    // CurrentEvent is reset so later code does not see the last event as current. The list is
    // cleared because it is a field reused on every update.
    GameManager.QuestManager.CurrentEvent = null;
    _delayedScripts.Clear();
  }

  class DelayedScriptCall
  {
    public string eventName;
    public string functionName;
    public LuaFunction function;
    public LuaTable eventData;
  }
}
