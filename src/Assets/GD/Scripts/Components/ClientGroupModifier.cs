/*
 * Describes a spawn modifier that either scales a client group's daily customer count through
 * BaselineMultiplier or gives spawned customers a chance of a mood. The two description methods
 * turn it into localized text and return null when there is nothing to report.
 */
using System;
using PixelCrushers;
using Unity.Collections;
using Unity.Entities;
using UnityEngine;
using static Customer;

public struct ClientGroupModifier : IBufferElementData
{
    public int Id;
    public Guid EventId;
    public Guid GroupId;
    public FixedString64 SourceName;
    public float BaselineMultiplier;
    public float CustomerMoodChance;
    public Mood MoodModifier;

    public string GetShortEventDescription()
    {
        // Only pure count modifiers get a short line, and a multiplier of exactly 1.0 means the
        // count does not change.
        if ((CustomerMoodChance != 0) || (BaselineMultiplier == 1.0f))
            return null; // Ignore mood modifiers. We'll put them on customer instead.

        float baselineMultiplier = BaselineMultiplier;
        // Gives the percent change from the multiplier: 1.25 gives +25, and 0.8 gives -20.
        int NumCustomersChange() { return Utils.RoundToInt((baselineMultiplier - 1.0f) * 100); }

        // The format +#;-#;0 always prints a sign, so 25 shows as +25. A named source wins over an
        // event name, and an event name wins over the generic text.
        if (!SourceName.IsEmpty)
            return string.Format("{0}{1} {2:+#;-#;0}{3}", Localize.GetText(SourceName.ToString()), Localize.GetColon(), NumCustomersChange(), Localize.GetPercentSign());

        if (EventId != Guid.Empty)
        {
            var randomEvent = Database.GetItem<Database.RandomEvent>(EventId);
            return string.Format("{0}{1} {2:+#;-#;0}{3}", randomEvent.LocalizedName, Localize.GetColon(), NumCustomersChange(), Localize.GetPercentSign());
        }

        // No source name or event ID? Display generic customer-change report:
        int change = NumCustomersChange();
        if (change > 0)
            return Localize.FormatText("EventSummary/MoreCustomers", change);
        else if (change < 0)
            return Localize.FormatText("EventSummary/LessCustomers", -change);
        return null;
    }


    public string GetDescription(string potionName = null)
    {
        if ((BaselineMultiplier == 1.0f))
            return null;

        int change = 0;
        // A mood modifier keeps change at 0, so it falls through to the mood branches. Those need
        // a potion name and print the chance as a percent, so 0.3 shows as 30.
        if (CustomerMoodChance == 0)
            change = Utils.RoundToInt((BaselineMultiplier - 1.0f) * 100);

        if (change > 0)
            return Localize.FormatText("EventSummary/MoreCustomers", change);
        else if (change < 0)
            return Localize.FormatText("EventSummary/LessCustomers", -change);
        else if (potionName != null && MoodModifier == Mood.Panic)
            return Localize.FormatText("EventSummary/Panic", CustomerMoodChance * 100, potionName);
        else if (potionName != null && MoodModifier == Mood.Manic)
            return Localize.FormatText("EventSummary/Manic", CustomerMoodChance * 100, potionName);
        return null;
    }
}
