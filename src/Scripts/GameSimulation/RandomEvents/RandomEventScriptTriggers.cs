/*
 * Decides whether a random event trigger's condition holds right now. CheckTrigger maps each
 * EventTriggerType to a check that reads game state: the sales ledger, Dialogue System Lua
 * variables, research unlocks, goal status and which potion effects the available ingredients
 * provide. The effect and potion checks end in IsEffectAvailable or CanBrewPotion, and both of
 * those reduce to Ingredient.IsMainEffectAvailable.
 */
using System;
using System.Collections.Generic;
using PixelCrushers.DialogueSystem;
using Unity.Entities;
using UnityEngine;

public static class RandomEventScriptTriggers
{
  /// <summary>
  /// The event and trigger index are passed to the checks, but none of the checks here use them to
  /// decide. None, and any type without a case, falls through to false, so an unmapped condition
  /// never fires.
  /// </summary>
  public static bool CheckTrigger(EventTriggerType type, Database.RandomEvent e, int triggerIndex)
  {
    switch (type)
    {
      case EventTriggerType.None:
        break;
      case EventTriggerType.StartEvent:
        return StartEvent(e, triggerIndex);
      case EventTriggerType.WizardAssemblyRequest1:
        return WizardAssemblyRequest1(e, triggerIndex);
      case EventTriggerType.WizardAssemblyRequest2:
        return WizardAssemblyRequest2(e, triggerIndex);
      case EventTriggerType.WizardAssemblyRequest3:
        return WizardAssemblyRequest3(e, triggerIndex);
      case EventTriggerType.WizardAssemblyRequest4:
        return WizardAssemblyRequest4(e, triggerIndex);
      case EventTriggerType.WizardAssemblyRequest5:
        return WizardAssemblyRequest5(e, triggerIndex);
      case EventTriggerType.GlassManufacturingResearched:
        return GlassResearched(e, triggerIndex);
      case EventTriggerType.CatIsAvailable:
        return IsEffectAvailable(e, triggerIndex, "Cat");
      case EventTriggerType.BoneIsAvailable:
        return IsEffectAvailable(e, triggerIndex, "Bone");
      case EventTriggerType.BeastIsAvailable:
        return IsEffectAvailable(e, triggerIndex, "Beast");
      case EventTriggerType.SoulIsAvailable:
        return IsEffectAvailable(e, triggerIndex, "Soul");
      case EventTriggerType.BranchOutGoalFinished:
        return BranchOutGoalFinished(e);
      case EventTriggerType.CanBrewNecromancy:
        return CanBrewPotion(e, triggerIndex, "NecromancyPotion");
      case EventTriggerType.CanBrewSummoning:
        return CanBrewPotion(e, triggerIndex, "PotionOfSummoning");
      case EventTriggerType.CanBrewConjuring:
        return CanBrewPotion(e, triggerIndex, "ConjuringPotion");
      case EventTriggerType.CanBrewMonsterRepellent:
        return CanBrewPotion(e, triggerIndex, "MonsterRepellent");
      case EventTriggerType.CanBrewSkeletonRepellent:
        return CanBrewPotion(e, triggerIndex, "SkeletonRepellent");
      case EventTriggerType.CanBrewExorcism:
        return CanBrewPotion(e, triggerIndex, "ExorcismPotion");
    }

    return false;
  }

  private static float GetFame(string groupName)
  {
    Guid id = Database.GetItem<Database.CustomerGroup>(groupName).Id;

    EntityManager manager = World.DefaultGameObjectInjectionWorld.EntityManager;
    Entity gameState = GameManager.Instance.GetGameStateEntity();
    DynamicBuffer<FameEntry> fameEntries = manager.GetBuffer<FameEntry>(gameState);

    float score = 0;
    foreach (FameEntry fameEntry in fameEntries)
    {
      if (fameEntry.CustomerGroupId == Guid.Empty || fameEntry.CustomerGroupId == id)
      {
        score += fameEntry.Value;
      }
    }

    score = Mathf.Clamp(score, 0, 100);

    return score;
  }

  /// <summary>
  /// Reads the ledger with int.MaxValue as the day count and holds once total sales reach 1 or
  /// more, so any first sale of at least 1 satisfies it.
  /// </summary>
  public static bool StartEvent(Database.RandomEvent e, int triggerIndex)
  {
    LedgerReader reader = new LedgerReader();
    reader.ReadDays(int.MaxValue);
    return reader.GetTotalAmount(Ledger.TransactionType.Sales) >= 1;
  }

  /// <summary>
  /// Variation 1 of the assembly encounter also needs the wizards' reputation at 2 or more and the
  /// effect tied to the assembly theme. Summoning maps to Beast, Necromancy to Bone and Conjuring
  /// to Soul. Any other theme leaves the name empty, and when the earlier tests pass,
  /// IsEffectAvailable fails to parse it, logs an error and returns false.
  /// </summary>
  public static bool WizardAssemblyRequest1(Database.RandomEvent e, int triggerIndex)
  {
    // convert theme to effect and check if that's available
    string effectName = "";
    string themeKey = DialogueLua.GetVariable("AssemblyEventThemeKey").AsString;
    if (themeKey == "Event/RE_Wizard_Assembly/Theme/Summoning")
    {
      effectName = "Beast";
    }
    else if (themeKey == "Event/RE_Wizard_Assembly/Theme/Necromancy")
    {
      effectName = "Bone";
    }
    else if (themeKey == "Event/RE_Wizard_Assembly/Theme/Conjuring")
    {
      effectName = "Soul";
    }

    int variation = DialogueLua.GetVariable("AssemblyEncounterVariation").AsInt;
    int reputation = DialogueLua.GetVariable("Wizards_Reputation").AsInt;
    return variation == 1 && reputation >= 2 && IsEffectAvailable(e, triggerIndex, effectName);
  }

  /// <summary>
  /// Variation 2 has no further requirement and holds whenever the encounter variation variable is
  /// 2.
  /// </summary>
  public static bool WizardAssemblyRequest2(Database.RandomEvent e, int triggerIndex)
  {
    return DialogueLua.GetVariable("AssemblyEncounterVariation").AsInt == 2;
  }

  /// <summary>
  /// Variation 3 uses the same theme-to-effect mapping as variation 1 but has no reputation test.
  /// </summary>
  public static bool WizardAssemblyRequest3(Database.RandomEvent e, int triggerIndex)
  {
    // convert theme to effect and check if that's available
    string effectName = "";
    string themeKey = DialogueLua.GetVariable("AssemblyEventThemeKey").AsString;
    if (themeKey == "Event/RE_Wizard_Assembly/Theme/Summoning")
    {
      effectName = "Beast";
    }
    else if (themeKey == "Event/RE_Wizard_Assembly/Theme/Necromancy")
    {
      effectName = "Bone";
    }
    else if (themeKey == "Event/RE_Wizard_Assembly/Theme/Conjuring")
    {
      effectName = "Soul";
    }

    return DialogueLua.GetVariable("AssemblyEncounterVariation").AsInt == 3 &&
           IsEffectAvailable(e, triggerIndex, effectName);
  }

  /// <summary>
  /// Variation 4 tests the witches' reputation, not the wizards', and always asks for Beast
  /// whatever the theme.
  /// </summary>
  public static bool WizardAssemblyRequest4(Database.RandomEvent e, int triggerIndex)
  {
    int variation = DialogueLua.GetVariable("AssemblyEncounterVariation").AsInt;
    int reputation = DialogueLua.GetVariable("Witches_Reputation").AsInt;
    return variation == 4 && reputation >= 2 && IsEffectAvailable(e, triggerIndex, "Beast");
  }

  /// <summary>
  /// Variation 5 holds if any one of Cat, Bone or Beast is available; the || chain stops at the
  /// first available effect.
  /// </summary>
  public static bool WizardAssemblyRequest5(Database.RandomEvent e, int triggerIndex)
  {
    return DialogueLua.GetVariable("AssemblyEncounterVariation").AsInt == 5 &&
           (IsEffectAvailable(e, triggerIndex, "Cat") || IsEffectAvailable(e, triggerIndex, "Bone") ||
            IsEffectAvailable(e, triggerIndex, "Beast"));
  }

  public static bool GlassResearched(Database.RandomEvent e, int triggerIndex)
  {
    // Looks up the research entry by its database name and asks the research state whether that id
    // is unlocked.
    Database.ResearchItem glass = Database.GetItem<Database.ResearchItem>("GlassManufacturing");

    return GameManager.Research.IsItemUnlocked(glass.Id);
  }

  /// <summary>
  /// The true argument makes the enum parse ignore case, so "cat" and "Cat" both match. A name that
  /// is not a PotionEffect member is logged and counts as unavailable.
  /// </summary>
  public static bool IsEffectAvailable(Database.RandomEvent e, int triggerIndex, string effectName)
  {
    PotionEffect effect;
    if (!PotionEffect.TryParse(effectName, true, out effect))
    {
      Debug.LogError($"Invalid PotionEffect used in condition: {effectName}");
      return false;
    }

    return Ingredient.IsMainEffectAvailable(effect);
  }

  /// <summary>
  /// Matches the recipe by exact name. The loop does not stop at a match, so if names repeat, the
  /// last matching recipe is used. A potion counts as brewable only when both its main effect and
  /// its element are available as main ingredient effects.
  /// </summary>
  public static bool CanBrewPotion(Database.RandomEvent e, int triggerIndex, string potion)
  {
    IList<Database.PotionRecipe> recipes = Database.GetItems<Database.PotionRecipe>();
    Database.PotionRecipe recipe = default;
    bool recipeFound = false;
    foreach (Database.PotionRecipe recipeTemplate in recipes)
    {
      if (recipeTemplate.Name == potion)
      {
        recipe = recipeTemplate;
        recipeFound = true;
      }
    }

    if (!recipeFound)
    {
      Debug.LogError($"Invalid PotionName used in condition: {potion}");
      return false;
    }

    var mainEffect = recipe.Effect;
    PotionEffect mainElement = recipe.Element;
    return Ingredient.IsMainEffectAvailable(mainEffect) && Ingredient.IsMainEffectAvailable(mainElement);
  }

  /// <summary>
  /// True only when the goal named BranchOut has status Done; every other status gives false.
  /// </summary>
  public static bool BranchOutGoalFinished(Database.RandomEvent e)
  {
    Database.Goal goal = Database.GetItem<Database.Goal>("BranchOut");
    return GameManager.Goals.GetGoalStatus(goal.Id) == Database.Goal.Status.Done;
  }
}
