/*
 * Builds the three launch marketing choices for a recipe (strategy, campaign and VIP endorsement)
 * as lists filtered by research unlocks, recipe fit and cooldowns, and keeps the chosen ids in its
 * properties. Initialize fills the three lists and sets each list's OnItemSelected to a handler
 * here. Each handler stores the new id, adjusts the lists that depend on it, and ends in
 * UpdateSuccessChance. Having no strategy, or the "NoMarketing" strategy, hides and clears the
 * campaign and endorsement lists. UpdateSuccessChance does nothing until Initialize has stored a
 * recipe.
 */
using PixelCrushers.DialogueSystem;
using System;
using System.Collections.Generic;
using System.Linq;
using TMPro;
using Unity.Entities;
using UnityEngine;
using UnityEngine.UI;

public class LaunchMarketingPanel : MonoBehaviour
{
    public MarketingScrollView strategyList;
    public MarketingScrollView campaignList;
    public MarketingScrollView endorsementList;
    public TextMeshProUGUI successChanceText;
    public Image vipPortrait;
    public TextMeshProUGUI vipSpeechBubble;
    public GameObject noEndorsementsText;

    /// <summary>
    /// The selected ids outlive Initialize calls: each call hands them back to the lists as the
    /// starting selection, and clears them first when the item is locked or on cooldown. Guid.Empty
    /// means nothing is chosen.
    /// </summary>
    public Guid SelectedStrategy { get; set; }
    public Guid SelectedCampaign { get; set; }
    public Guid SelectedEndorsement { get; set; }
    public float SuccessChance { get; set; }

    private RecipeDraft _recipe;
    /// <summary>
    /// Number of VIPs that qualified in the last Initialize; OnEndorsementUpdated shows
    /// noEndorsementsText when it is zero.
    /// </summary>
    private int _numEndorsements;
    
    public int GetMarketingTPCost()
    {
        var strategy = Database.GetItem<Database.LaunchMarketingStrategy>(SelectedStrategy);
        // Only the first total of the Guerilla trait is used, read as a percentage discount.
        WorkerTraits.GetTotalValues(WorkerTrait.Guerilla, out var tpDiscount, out _);
        // For example, a TPCost of 20 with a 25 percent discount gives 20 × 0.75 = 15.
        return Utils.RoundToInt(strategy.TPCost * (1f - tpDiscount / 100f));
    }

    /// <summary>
    /// Credits come only from the campaign; with no strategy, or with "NoMarketing", the cost is 0
    /// whatever campaign is stored.
    /// </summary>
    public int GetMarketingCreditCost()
    {
        if (SelectedStrategy == Guid.Empty)
        {
            return 0;
        }

        var strategy = Database.GetItem<Database.LaunchMarketingStrategy>(SelectedStrategy);
        if (strategy.Name == "NoMarketing")
        {
            return 0;
        }
        
        return Database.GetItem<Database.LaunchMarketingCampaign>(SelectedCampaign).Cost;
    }

    /// <summary>
    /// Rebuilds all three lists from the database, then runs the strategy and endorsement handlers
    /// so the lists, portrait and success chance match the kept selections.
    /// </summary>
    public void Initialize(RecipeDraft recipe)
    {
        _recipe = recipe;
        
        var strategyIds = new List<Guid>();
        var strategyNames = new List<string>();

        var gameTime = GameManager.Singletons.Get<GameTime>();
        var gameTimeTime = gameTime.Time;
        var strategies = Database.GetItems<Database.LaunchMarketingStrategy>();
        var available = new List<Database.LaunchMarketingStrategy>();

        foreach (var s in strategies)
        {
            // A strategy locked by research is skipped, and its id is cleared if it was selected,
            // so the list is not handed an id it does not contain.
            if (s.ResearchUnlockId != Guid.Empty && !GameManager.Research.IsItemUnlocked(s.ResearchUnlockId))
            {
                if (SelectedStrategy == s.Id)
                {
                    SelectedStrategy = Guid.Empty;
                }
                
                continue;
            }
            
            // CheckRecipe drops strategies whose potion categories or tags do not fit this recipe.
            if (CheckRecipe(s, recipe))
            {
                available.Add(s);
            }
        }
        
        // Sort by cost
        WorkerTraits.GetTotalValues(WorkerTrait.Guerilla, out var tpDiscount, out _);
        var strategyTooltips = new List<string>();

        // Cheaper TP cost comes first, and ties put the lower base success chance first.
        available = available.OrderBy(s => s.TPCost).ThenBy(s => s.BaseSuccessChance).ToList();
        foreach (var s in available)
        {
            strategyIds.Add(s.Id);
            // Free strategies show only their name; the others show the discounted cost computed
            // the same way as GetMarketingTPCost.
            if (s.TPCost == 0)
            {
                strategyNames.Add(s.LocalizedName ?? "");
            }
            else
            {
                var tpCost = Utils.RoundToInt(s.TPCost * (1f - tpDiscount / 100f));
                strategyNames.Add($"{s.LocalizedName} - <sprite name=\"TycoonPoint\">{tpCost}");
            }

            strategyTooltips.Add(GetStrategyTooltip(s, gameTimeTime));
        }
        
        strategyList.SetContent(strategyIds, strategyNames, strategyTooltips, SelectedStrategy);
        strategyList.OnItemSelected = OnStrategyUpdated;
        
        // The StartMarketingCampaigns system keeps the game time at which each strategy was last
        // started, keyed by strategy id.
        var startTimes = World.DefaultGameObjectInjectionWorld.GetExistingSystem<StartMarketingCampaigns>().launchStrategyStartTimes;
        foreach (var s in available)
        {
            if (s.Cooldown > 0f)
            {
                // A strategy with no recorded start is never on cooldown. For example, a start at
                // 1000 with Cooldown 500 keeps the strategy disabled while the time is below 1500.
                var onCooldown = startTimes.TryGetValue(s.Id, out var startTime) && gameTimeTime < startTime + s.Cooldown;
                if (onCooldown)
                {
                    var element = strategyList.GetElement(s.Id);
                    element.SetEnabled(false);

                    // A strategy on cooldown cannot stay chosen, so the panel's selection is
                    // cleared and the element's highlight is removed.
                    if (SelectedStrategy == s.Id)
                    {
                        SelectedStrategy = Guid.Empty;
                        element.SetSelected(false);
                    }
                }
            }
        }

        var campaigns = Database.GetItems<Database.LaunchMarketingCampaign>();
        var availableCampaigns = new List<Database.LaunchMarketingCampaign>();

        foreach (var c in campaigns)
        {
            if (c.ResearchUnlockId == Guid.Empty || GameManager.Research.IsItemUnlocked(c.ResearchUnlockId))
            {
                availableCampaigns.Add(c);
            }
        }

        // Campaigns are listed by ascending credit cost, so the first element is the cheapest one.
        availableCampaigns = availableCampaigns.OrderBy(c => c.Cost).ToList();
        
        // The id and name lists are reused for the campaign list and later for the endorsement
        // list.
        strategyIds.Clear();
        strategyNames.Clear();
        
        var campaignTooltips = new List<string>();
        
        foreach (var c in availableCampaigns)
        {
            strategyIds.Add(c.Id);
            strategyNames.Add($"{c.LocalizedName} - {c.Cost}¢");

            // The description key is built from the campaign's Name. A campaign without a
            // localized description gets a null tooltip, and the cost is passed as a format
            // argument.
            var tooltipId = "LaunchMarketing/" + c.Name + "/Description";
            if (Localize.ContainsKey(tooltipId))
            {
                campaignTooltips.Add(Localize.GetText(tooltipId, c.Cost));
            }
            else
            {
                campaignTooltips.Add(null);
            }
        }
        
        campaignList.SetContent(strategyIds, strategyNames, campaignTooltips, SelectedCampaign);
        campaignList.OnItemSelected = OnCampaignUpdated;
        
        // Endorsements
        strategyIds.Clear();
        strategyNames.Clear();
        
        var keys = new List<string>();
        foreach(var kvp in VIPEndorsements.GetAll())
        {
            // A VIP qualifies once its favor count reaches the configured numFavorsNeeded and its
            // actor can be found.
            if (kvp.Value >= GameManager.Config.vips.numFavorsNeeded)
            {
                var actor = VIPEndorsements.GetActor(kvp.Key);
                if (actor != null)
                {
                    keys.Add(kvp.Key);
                }
            }
        }
        
        // Sorting the keys gives a stable list order whatever order GetAll returns.
        keys.Sort();
        
        foreach (var key in keys)
        {
            var actor = VIPEndorsements.GetActor(key);
            // Each endorsement element is identified by the Guid stored in the actor's "Guid"
            // field, which is also what SelectedEndorsement holds.
            strategyIds.Add(new Guid(actor.LookupValue("Guid")));
            strategyNames.Add(Localize.GetText("Actor/" + actor.Name + "/Name"));
        }
        
        _numEndorsements = keys.Count;
        
        // A null tooltip list makes SetContent skip tooltips for every endorsement.
        endorsementList.SetContent(strategyIds, strategyNames, null, SelectedEndorsement);
        endorsementList.OnItemSelected = OnEndorsementUpdated;
        
        // Converts the configured cooldown in days into seconds, the unit used by game time.
        var cooldown = new WorldTime { Day = GameManager.Config.vips.productEndorsementCooldownDays }.ToSeconds();
        
        foreach (var key in keys)
        {
            var actor = VIPEndorsements.GetActor(key);
            // A LastEndorsementTime of 0 or less counts as never endorsed, so that VIP is never
            // disabled.
            var lastEndorsementTime = DialogueLua.GetActorField(key, "LastEndorsementTime").AsFloat;
            if (lastEndorsementTime > 0f && gameTimeTime < lastEndorsementTime + cooldown)
            {
                var actorId = new Guid(actor.LookupValue("Guid"));
                var element = endorsementList.GetElement(actorId);
                element.SetEnabled(false);

                // The remaining time is shown in whole days, cut down by the int cast and raised
                // to at least 1, so less than a day left still reads as one day.
                var timeString = Localize.Pluralize(
                    (int)Mathf.Max(GameTime.GetWorldTime(cooldown - (gameTimeTime - lastEndorsementTime)).Day, 1f), "day", false);
                element.SetTooltip(Localize.FormatText("Marketing/VIPUnavailable", timeString));

                if (SelectedEndorsement == actorId)
                {
                    SelectedEndorsement = Guid.Empty;
                    element.SetSelected(false);
                }
            }
        }
        
        // The handlers are called once by hand because SetContent does not fire OnItemSelected for
        // a selection that is still valid.
        OnStrategyUpdated(SelectedStrategy);
        OnEndorsementUpdated(SelectedEndorsement);
        UpdateSuccessChance();
    }
    
    /// <summary>
    /// Returns null for "NoMarketing". Otherwise it describes which potions unlock the strategy,
    /// then adds a line with either the time left on cooldown or the cooldown's length.
    /// </summary>
    private string GetStrategyTooltip(Database.LaunchMarketingStrategy s, float gameTime)
    {
        if (s.Name == "NoMarketing")
        {
            return null;
        }
        
        string tooltip = null;

        if (s.Name == "Relaunch")
        {
            tooltip = Localize.GetText("LaunchMarketing/AvailableWithRelaunched");
        }
        else
        {
            // Both lists empty means the strategy fits every recipe, matching CheckRecipe's final
            // return.
            if (s.PotionCategories?.Length == 0 && s.PotionTags?.Length == 0)
            {
                tooltip = Localize.GetText("LaunchMarketing/AlwaysAvailable");
            }
            else
            {
                // Tags take precedence over categories when both are filled, which is the reverse
                // of CheckRecipe's order.
                bool useTags = s.PotionTags is { Length: > 0 };
                
                var numAttributes = useTags ? s.PotionTags.Length : s.PotionCategories.Length;
                var attributes = new string[numAttributes];
                
                for (int i = 0; i < numAttributes; i++)
                {
                    attributes[i] = useTags ? Localize.GetText($"PotionAttribute/{s.PotionTags[i]}") : s.PotionCategories[i].GetLocalizedNameWithIcon();
                }

                // Only one, two or five attributes have a localized template; any other count
                // leaves the tooltip null before the cooldown line.
                if (numAttributes == 1)
                {
                    tooltip = Localize.GetText("LaunchMarketing/AvailableWithOneTag", attributes);
                }
                
                if (numAttributes == 2)
                {
                    tooltip = Localize.GetText("LaunchMarketing/AvailableWithTwoTags", attributes);
                }
                
                if (numAttributes == 5)
                {
                    tooltip = Localize.GetText("LaunchMarketing/AvailableWithFiveTags", attributes);
                }
            }
        }

        // While cooling down, the tooltip shows the days and hours left; otherwise it shows the
        // full cooldown in days.
        if (s.Cooldown > 0f)
        {
            var onCooldown = World.DefaultGameObjectInjectionWorld.GetExistingSystem<StartMarketingCampaigns>().launchStrategyStartTimes.TryGetValue(s.Id, out var startTime) && gameTime < startTime + s.Cooldown;
            if (onCooldown)
            {
                var time = GameTime.GetWorldTime(startTime + s.Cooldown - gameTime);
                var cooldownString = Localize.FormatText("Actions/AvailableIn", Localize.Pluralize((int)time.Day, "day", false), Localize.Pluralize((int)time.Hour, "hour", false));
                tooltip += "\n" + cooldownString;
            }
            else
            {
                var time = GameTime.GetWorldTime(s.Cooldown);
                var cooldownString = Localize.FormatText("LaunchMarketing/Cooldown", time.Day);
                tooltip += "\n" + cooldownString;
            }
        }

        return tooltip;
    }

    private void OnStrategyUpdated(Guid id)
    {
        SelectedStrategy = id;
        var strategy = Database.GetItem<Database.LaunchMarketingStrategy>(id);

        // Empty selection is allowed before SetSelection runs so the cleared campaign stays empty
        // and the first element is not picked in its place.
        if (id == Guid.Empty || strategy.Name == "NoMarketing")
        {
            campaignList.allowEmptySelection = true;
            SelectedCampaign = Guid.Empty;
            campaignList.SelectedId = SelectedCampaign;
            campaignList.Disabled = true;
            campaignList.SetSelection();
            campaignList.gameObject.SetActive(false);
            // SetSelection may change SelectedId, so the value the list ends with is read back.
            SelectedCampaign = campaignList.SelectedId;
            
            endorsementList.SelectedId = Guid.Empty;
            endorsementList.Disabled = true;
            endorsementList.SetSelection();
            SetEndorsementPortrait(Guid.Empty);
            endorsementList.gameObject.SetActive(false);
            SelectedEndorsement = endorsementList.SelectedId;
            
            successChanceText.gameObject.SetActive(false);

            // Switches the tutorial bark graphic between the no-marketing state and the marketing
            // state.
            GameManager.Tutorial.SetBarkGraphicState("TB_11B.4", 1);
        }
        else
        {
            Debug.Log("marketing " + strategy.Name);
            
            campaignList.gameObject.SetActive(true);
            // Forbidding empty selection makes SetSelection choose the first, cheapest campaign
            // when none is chosen, for example right after switching away from "NoMarketing".
            campaignList.allowEmptySelection = false;
            campaignList.Disabled = false;
            campaignList.SetSelection();
            SelectedCampaign = campaignList.SelectedId;
            
            endorsementList.Disabled = false;
            endorsementList.gameObject.SetActive(true);
            // The endorsement is not forced; any earlier pick is kept and its portrait shown.
            SetEndorsementPortrait(SelectedEndorsement);
            
            successChanceText.gameObject.SetActive(true);
            
            GameManager.Tutorial.SetBarkGraphicState("TB_11B.4", 2);
        }
        
        UpdateSuccessChance();
    }

    private void OnCampaignUpdated(Guid id)
    {
        SelectedCampaign = id;
        UpdateSuccessChance();
    }

    private void OnEndorsementUpdated(Guid id)
    {
        SelectedEndorsement = id;
        // The "no endorsements" text depends only on how many VIPs qualified, not on the chosen
        // id.
        noEndorsementsText.SetActive(_numEndorsements == 0);
        SetEndorsementPortrait(id);
        UpdateSuccessChance();
    }
    
    /// <summary>
    /// Hides the portrait when nothing is chosen; otherwise shows the VIP's portrait and one of its
    /// slogans.
    /// </summary>
    private void SetEndorsementPortrait(Guid id)
    {
        if (id == Guid.Empty)
        {
            vipPortrait.gameObject.SetActive(false);
        }
        else
        {
            vipPortrait.gameObject.SetActive(true);
            var actor = VIPEndorsements.GetActor(SelectedEndorsement);
            vipPortrait.sprite = actor?.spritePortrait;
            
            // set a random slogan
            var num = UnityEngine.Random.Range(1, 4);
            var endorsementKey = actor.LookupValue("EndorsementKey");
            var key = $"{endorsementKey}/Slogan/{num}";
            vipSpeechBubble.text = Localize.GetText(key);
        }
    }

    /// <summary>
    /// Adapts the strategy list to the creation mode. The relaunch strategy is offered only when
    /// relaunching, and its cost grows with the number of crates that already exist.
    /// </summary>
    public void UpdateMarketing(ProductCreationView.CreationMode mode, int numExistingCrates)
    {
        var relaunch = Database.GetItem<Database.LaunchMarketingStrategy>("Relaunch");
        
        switch (mode)
        {
            case ProductCreationView.CreationMode.NewPotion:
            case ProductCreationView.CreationMode.UpdateExisting:
                {
                    // Clearing the campaign and calling SetSelection lets the list choose its
                    // default again: the first element when empty selection is not allowed.
                    if (campaignList.SelectedId != Guid.Empty)
                    {
                        campaignList.SelectedId = Guid.Empty;
                        campaignList.SetSelection();
                    }

                    // RemoveElement also clears the list's selection if the relaunch strategy was
                    // selected.
                    strategyList.RemoveElement(relaunch.Id);
                }
                break;
            case ProductCreationView.CreationMode.Relaunch:
                {
                    if (!strategyList.ContainsElement(relaunch.Id))
                    {
                        // For example, a TPCost of 10, 0.5 TP per crate and 6 crates give 13. The
                        // Guerilla discount is not applied to this label.
                        var cost = Utils.RoundToInt(relaunch.TPCost + GameManager.Config.alchemy.productRelaunchTPCostPerCrate * numExistingCrates);
                        strategyList.AddElement(relaunch.Id, $"{relaunch.LocalizedName} - <sprite name=\"TycoonPoint\">{cost}");
                    }
                }
                break;
        }
        
        UpdateSuccessChance();
    }
    
    /// <summary>
    /// Recomputes the chance from the stored recipe, the product view's price range and the three
    /// selected ids. It then asks the product view to check points and credits again, since the
    /// selection changes the costs.
    /// </summary>
    public void UpdateSuccessChance()
    {
        if (_recipe == null)
        {
            return;
        }

        var range = GameManager.UIManager.alchemyView.productView.GetPriceRange();
        SuccessChance = MarketingCampaign.CalculateLaunchSuccessChance(_recipe, range, SelectedStrategy, SelectedCampaign, SelectedEndorsement, Entity.Null);
        
        successChanceText.text = Localize.FormatText("UI/SuccessChance", SuccessChance);

        GameManager.UIManager.alchemyView.productView.CheckPointsAndCredits();
    }

    /// <summary>
    /// A recipe fits when its category is among the strategy's categories. If the strategy has no
    /// categories, at least one recipe attribute's tag must be among its tags. If the strategy has
    /// neither, every recipe fits.
    /// </summary>
    private bool CheckRecipe(Database.LaunchMarketingStrategy strategy, RecipeDraft recipe)
    {
        if (strategy.PotionCategories.Length != 0)
        {
            var categoryIndex = Array.IndexOf(strategy.PotionCategories, recipe.Category);
            if (categoryIndex == -1)
            {
                return false;
            }
        }
        else if (strategy.PotionTags.Length != 0)
        {
            var recipeAttributes = recipe.AllAttributes;
            foreach (var attribute in recipeAttributes)
            {
                var tagIndex = Array.IndexOf(strategy.PotionTags, attribute.Tag);
                if (tagIndex != -1)
                {
                    return true;
                }
            }
            
            return false;
        }

        return true;
    }
}
