/*
 * Fills a hover popup for a marketing action. When a campaign for the action is in progress,
 * active or cooling down, it shows a status line, and for the last two cases how long until the
 * action is available again, in days and hours. Otherwise it shows the action's description,
 * filling its variables from the action's Lua parameter table when that table exists, followed by
 * the caller's success chance text.
 */
using Language.Lua;
using System.Text;
using UnityEngine;
using PixelCrushers.DialogueSystem;
using TMPro;

public class MarketingActionDetailsPopup : MonoBehaviour {
  public TextMeshProUGUI title;
  public TextMeshProUGUI description;

  public void Initialize(Database.MarketingAction action, string successChanceText,
      Database.MarketingAction.State state, float endTime) {
    title.text = action.LocalizedName;

    if (state != Database.MarketingAction.State.None) {
      float time = GameManager.Singletons.Get<GameTime>().Time;
      // endTime is an absolute game time, so the remaining time is endTime minus now, split into
      // whole days and hours for the "available in" text.
      WorldTime remaining = GameTime.GetWorldTime(endTime - time);
      string days = Localize.Pluralize((int)remaining.Day, "day");
      string hours = Localize.Pluralize((int)remaining.Hour, "hour");

      if (state == Database.MarketingAction.State.Working) {
        description.text = Localize.GetText("Marketing/CampaignInProgress");
        return;
      }
      else if (state == Database.MarketingAction.State.Active) {
        string activeText = Localize.GetText("Marketing/CampaignAlreadyActive");
        string availabilityText = Localize.FormatText("Actions/AvailableIn", days, hours);
        description.text = activeText + "\n\n" + availabilityText;
        return;
      }
      else if (state == Database.MarketingAction.State.Cooldown) {
        description.text = Localize.FormatText("Actions/AvailableIn", days, hours);
      }
      return;
    }

    StringBuilder sb = new StringBuilder();
    LuaTable data = null;
    if (!string.IsNullOrEmpty(action.ParameterTable)) {
      data = Lua.Environment.GetValue(action.ParameterTable) as LuaTable;
      // A missing table only logs an error, and the popup then shows the raw localized description
      // instead.
      if (data == null) {
        Debug.LogError("Marketing action data table " + action.ParameterTable + " not found");
      }
    }
    if (data != null) {
      sb.Append(Utils.ExpandVariables(action.LocalizedDescription, data));
    }
    else {
      sb.Append(action.LocalizedDescription);
    }
    sb.Append("\n\n");
    sb.Append(successChanceText);
    description.text = sb.ToString();
  }
}
