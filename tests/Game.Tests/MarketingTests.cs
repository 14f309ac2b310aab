using System.Collections.Generic;
using System.Linq;
using PixelCrushers.DialogueSystem;
using Unity.Collections;
using Unity.Entities;
using UnityEngine;
using Xunit;

[Collection("Game")]
public class MarketingTests
{
    static EntityManager Em => World.DefaultGameObjectInjectionWorld.EntityManager;

    /// <summary>
    /// Launch campaigns carry LaunchMarketing as well and are left out, so only desk campaigns are
    /// counted.
    /// </summary>
    static Entity[] Campaigns() => Em.CreateEntityQuery(typeof(MarketingCampaign)).ToEntityArray(Allocator.Temp).ToArray()
        .Where(e => !Em.HasComponent<LaunchMarketing>(e)).ToArray();

    /// <summary>
    /// Single throws unless exactly one desk campaign exists.
    /// </summary>
    static MarketingCampaign Campaign() => Em.GetComponentData<MarketingCampaign>(Campaigns().Single());

    // The days a campaign runs (or cools down) pass.
    static void Ends()
    {
        var campaign = Campaign();
        // An end time of 0 is already past. The same step ends the campaign's run and, called
        // again, its cooldown.
        campaign.EndTime = 0;
        // Index 0 is the same entity Campaign() read, because there is only one.
        Em.SetComponentData(Campaigns()[0], campaign);
        StartedGame.Frames(2);
    }

    static ClientGroupModifier[] Modifiers() => Em.GetBuffer<ClientGroupModifier>(GameManager.Singletons.GetEntity<GameState>()).AsNativeArray().ToArray();

    // A marketing desk built in the production room and a sales worker; the desk's panel shown as hovering it does, its
    // choose button lists the desk's actions.
    static (Entity, SelectionPanel) OpenActions()
    {
        // Five tycoon points cover the cost of the action chosen later, which is taken off when it
        // is chosen.
        Lua.Run("AddTycoonPoints(5) AddWorker(\"Mia\", \"Worker Ash\", {1, 1, 1, 1, 1, 1})");
        Lua.Run("StartBuild() BuildContent(\"MarketingDesk\", 13, -6) EndBuild()");
        StartedGame.Frames(3);
        Object.FindObjectOfType<TimePanel>().OnNormalSpeedButton(); // the Lua build leaves the game paused
        var desk = Em.CreateEntityQuery(typeof(MarketingDesk)).ToEntityArray(Allocator.Temp).Single();
        StartedGame.Hover<MarketingDeskPanel>(desk).OnClick();
        return (desk, Object.FindObjectsOfType<SelectionPanel>().Single(p => p.IsVisible));
    }

    static void Choose(SelectionPanel actions, string name) =>
        actions.GetComponentsInChildren<MarketingActionListElement>().Single(e => e.title.text == name).OnClick();

    // Mia works the desk's block (at 4X) until the campaign's result is rolled and reported.
    static MarketingCampaign Reported()
    {
        var timePanel = Object.FindObjectOfType<TimePanel>();
        StartedGame.Frames(2); // the time panel shows time running again
        // Each press doubles the speed: 2X, then 4X.
        timePanel.OnFastForwardButton();
        timePanel.OnFastForwardButton();
        // Length is checked first so Campaign()'s Single doesn't throw before the campaign exists.
        // The wait gives up after 600 frames.
        StartedGame.FramesUntil(() => Campaigns().Length == 1 && Campaign().State == MarketingCampaign.CampaignState.ActiveReported, 600);
        // Normal speed is restored so later steps, and tests sharing the game, run at 1X.
        timePanel.OnNormalSpeedButton();
        return Campaign();
    }

    [Fact]
    public void ACampaignChosenAtTheDeskIsWorkedReportedAndEnds()
    {
        StartedGame.NewGame();
        var (desk, actions) = OpenActions();
        var points = GameManager.Instance.GetGameState().TycoonPoints;
        Choose(actions, "Posters");
        var posters = Database.GetItem<Database.MarketingAction>("MarketingAction/Posters");
        Assert.Equal(posters.Id, Em.GetComponentData<MultiPhaseEquipment>(desk).ItemId);
        // Tycoon points aren't whole numbers, so the comparison is made to three decimal places.
        Assert.Equal(points - posters.TPCost, GameManager.Instance.GetGameState().TycoonPoints, 3);
        Assert.False(actions.IsVisible);

        // the campaign's Lua start script puts up the posters: a Townsfolk modifier for the campaign's two days
        var campaign = Reported();
        Assert.Equal(System.Guid.Empty, Em.GetComponentData<MultiPhaseEquipment>(desk).ItemId);
        Assert.Equal("Mia", campaign.WorkerName.ToString());
        // Lua keeps numbers as doubles, so the modifier id is cast back to an int.
        var modifierId = (int)((Language.Lua.LuaNumber)campaign.GetLuaData().GetValue("ModifierId")).Number;
        Assert.Contains(Modifiers(), m => m.Id == modifierId && m.SourceName.ToString() == "MarketingAction/Posters");
        Assert.True(campaign.EndTime > GameManager.Singletons.Get<GameTime>().Time);

        // its report icon shows the script's result details
        Object.FindObjectsOfType<MarketingReportIcon>().Single(i => i.CampaignId == campaign.Id).OnClick();
        Assert.True(GameManager.UIManager.notificationDialogue.IsVisible);
        Assert.EndsWith("Mia put up posters all over town.", GameManager.UIManager.notificationDialogue.textArea.text);
        GameManager.UIManager.notificationDialogue.Hide();

        // the cleanup script takes the posters down when the days pass, the action cools down, then the campaign is gone
        Ends();
        Assert.Equal(MarketingCampaign.CampaignState.Cooldown, Campaign().State);
        Assert.DoesNotContain(Modifiers(), m => m.Id == modifierId);
        Ends();
        Assert.Empty(Campaigns());
    }

    // An action for one department asks which in its popup first; the campaign's Lua start script gets the chosen one.
    [Fact]
    public void AnActionForADepartmentAsksWhichAndTargetsIt()
    {
        StartedGame.NewGame();
        var (desk, actions) = OpenActions();
        Choose(actions, "Demonstration");
        Assert.Equal(System.Guid.Empty, Em.GetComponentData<MultiPhaseEquipment>(desk).ItemId); // not before a department is chosen
        var popup = Object.FindObjectOfType<ChooseDepartmentPopup>();
        popup.OnButtonClicked(2); // the third department
        popup.OnAcceptButton();
        Assert.Equal(PotionCategory.Sorcery, Em.GetComponentData<MarketingDesk>(desk).TargetCategory);

        var campaign = Reported();
        Assert.Equal(PotionCategory.Sorcery, campaign.TargetedCategory);
        var modifiers = Em.GetBuffer<ProductAttributeModifier>(GameManager.Singletons.GetEntity<ProductModifiers>()).AsNativeArray().ToArray();
        Assert.Contains(modifiers, m => m.Category == PotionCategory.Sorcery && m.Attribute.Tag == PotionTag.Trend_Noticed);
    }

    [Fact]
    public void AFailingMarketingScriptIsCaughtAndLogged()
    {
        StartedGame.NewGame();
        Choose(OpenActions().Item2, "Posters");
        Reported();
        var errors = new List<string>();
        void Log(string text, string trace, LogType type) { if (type == LogType.Error) errors.Add(text); }
        Debug.LogMessageReceived += Log;
        // The global cleanup function is swapped for one that raises an error, and the real one is
        // kept in KeptPostersCleanup.
        Lua.Run("KeptPostersCleanup = Posters_Cleanup function Posters_Cleanup(data) error('stuck') end");
        try
        {
            Ends();
        }
        finally
        {
            Debug.LogMessageReceived -= Log;
            // The Lua state is shared by later tests, so the real cleanup goes back in place even
            // if Ends throws.
            Lua.Run("Posters_Cleanup = KeptPostersCleanup");
        }
        // Exactly one error is logged, and it names the failing script.
        Assert.StartsWith("Error in marketing script Posters_Cleanup", Assert.Single(errors));
        Assert.Equal(MarketingCampaign.CampaignState.Cooldown, Campaign().State); // the action cools down all the same
    }

    // A potion loaded again and priced into another segment is relaunched: the Relaunch strategy is offered and chosen, and
    // its launch waits for its first sale.
    [Fact]
    public void APotionPricedIntoAnotherSegmentIsRelaunched()
    {
        StartedGame.NewGame();
        Lua.Run("AddTycoonPoints(10)");
        var slider = GameManager.UIManager.alchemyView.productView.priceSlider.GetComponent<UnityEngine.UI.Slider>();
        // The slider's current value is kept so it can be put back at the end.
        var slot = slider.value;
        slider.value = 0; // designed at a Bulk price
        var vigor = StorageTests.Designed("Vigor");
        StartedGame.Frames(30);
        var view = GameManager.UIManager.alchemyView;
        GameManager.UIManager.OnAlchemyButton();
        StartedGame.Frames(2);
        view.LoadPotion(vigor.Id);
        view.OnFinishRecipe();
        var product = view.productView;
        slider.value = 7; // then priced into Premium
        var relaunch = Database.GetItem<Database.LaunchMarketingStrategy>("Relaunch");
        product.marketingPanel.strategyList.GetElement(relaunch.Id).OnButtonClick(); // offered now that the segment changes
        product.OnFinishButton();
        product.confirmDialog.OnConfirmButton();
        StartedGame.Frames(2);

        var potion = Em.CreateEntityQuery(typeof(Potion), typeof(PlayerProduct)).ToComponentDataArray<Potion>(Allocator.Temp).ToArray().Single();
        Assert.Equal((PriceSegment.Premium, Potion.UpdateType.Relaunch), (potion.PriceRange, potion.ProductUpdateType));
        var launch = Em.CreateEntityQuery(typeof(LaunchMarketing), typeof(MarketingCampaign)).ToEntityArray(Allocator.Temp).ToArray()
            .Single(e => Em.GetComponentData<LaunchMarketing>(e).StrategyId == relaunch.Id);
        Assert.Equal(vigor.Id, Em.GetComponentData<LaunchMarketing>(launch).ProductId);
        // State None: the launch doesn't start before the potion's first sale.
        Assert.Equal(MarketingCampaign.CampaignState.None, Em.GetComponentData<MarketingCampaign>(launch).State);
        slider.value = slot; // the next game's potions are designed at the slot the others are
    }
}
