/*
 * A buffer entry that links a source event to a follow-up event with a weight; GetDescription
 * names the follow-up in localized text.
 */
using System;
using Unity.Entities;
using Unity.Properties;

public struct RandomEventModifier : IBufferElementData
{
  public int Id;

  [DontCreateProperty]
  public Guid SourceEventId;

  [DontCreateProperty]
  public Guid EventId;

  public int Weight;

  public string GetDescription()
  {
    string eventName = Database.GetItem<Database.RandomEvent>(EventId).LocalizedName;
    return Localize.FormatText("EventSummary/FollowUpEvent", eventName);
  }
}
