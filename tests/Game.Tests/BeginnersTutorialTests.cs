using System.Linq;
using Unity.Entities;
using Xunit;

[Collection("Game")]
public class BeginnersTutorialTests
{
    /// <summary>
    /// Null while no bark is shown, so the waits compare against null instead of throwing.
    /// </summary>
    static string Bark => GameManager.Tutorial.CurrentBark?.bark.id;

    [Fact]
    public void YesToTheTutorialRunsTheStartupAndShowsTheSecondBarkThenNextAndOk()
    {
        // Answer 0 says yes to the tutorial's question.
        StartedGame.NewGame(tutorialAnswer: 0);
        var tutorial = GameManager.Tutorial;
        // TB_01.2 comes up by itself, without any player action.
        StartedGame.FramesUntil(() => Bark == "TB_01.2" && tutorial.mainPanel.gameObject.activeSelf, 300);
        Assert.Contains("Here is a crate of your first potion.", tutorial.mainPanel.descriptionText.text);
        Assert.NotEmpty(GameManager.UIManager.ledgerPanel.productsPanel.GetAllPotions(false)); // the startup scripts' potion

        tutorial.mainPanel.OnMinimizeButton();
        Assert.False(tutorial.mainPanel.gameObject.activeSelf);
        tutorial.OnMaximizeButton();
        Assert.True(tutorial.mainPanel.gameObject.activeSelf);

        tutorial.mainPanel.OnNextButton();
        StartedGame.FramesUntil(() => Bark == "TB_01.3" && tutorial.mainPanel.gameObject.activeSelf, 300);
        StartedGame.Frames(90); // the camera turns to TB_01.3's customer a second after it comes
        tutorial.StopTutorial();
    }

    // The first module's barks as the player's own doings bring them: the crate sits in the starting house's cabinet, the
    // tutorial's customer takes a potion and waits at the unmanned register (its red warning), the clerk hired from the
    // ledger sells it; hovering the next customer lets it go on to the cauldron, whose production panel and schematic
    // start the brewing; the potions bottled and carried to the warehouse are chosen for the cabinet, the next customer
    // hovered, and the alchemy view opened ends the module (TB_01.16).
    [Fact]
    public void TheFirstModuleIsCompletedByThePlayersOwnActions()
    {
        var tutorial = GameManager.Tutorial;
        // Waits for the bark with its panel open and fails on any untranslated text; 300 frames
        // unless a longer wait is given.
        void Shows(string bark, int frames = 300)
        {
            StartedGame.FramesUntil(() => Bark == bark && tutorial.mainPanel.gameObject.activeSelf, frames);
            Assert.DoesNotContain("No translation of", tutorial.mainPanel.descriptionText.text);
        }
        // Errors logged anywhere in the run fail the test at the end.
        var errors = QuestTests.ErrorsLogged(() =>
        {
            StartedGame.NewGame(tutorialAnswer: 0);
            Shows("TB_01.2");
            tutorial.mainPanel.OnNextButton();
            // TB_01.3 is not waited for; the longer limit covers it along with the customer's walk
            // to the register.
            Shows("TB_01.4", 3000);
            tutorial.mainPanel.OnNextButton();
            Shows("TB_01.5");
            // A clerk whose main skill is Sales, so that the clerk sells the potion.
            var clerk = WorkerTests.Element(1, w => GameManager.UIManager.ledgerPanel.workersPanel.GetMainSkill(w.skills).type == Worker.SkillType.Sales);
            clerk.OnHireWorker();
            GameManager.UIManager.confirmDialog.OnConfirmButton();
            // Checked without a frame passing: the confirm brings TB_01.6 at once.
            Assert.Equal("TB_01.6", Bark);
            GameManager.UIManager.ledgerPanel.Hide();
            Shows("TB_01.7", 3000);
            // Exactly one potion, the one the tutorial's customer took.
            Assert.Equal(1, GlobalStats.GetValue(GlobalStatType.NumPotionsSold));
            tutorial.mainPanel.OnNextButton();
            Shows("TB_01.8");
            var manager = World.DefaultGameObjectInjectionWorld.EntityManager;
            var customers = manager.CreateEntityQuery(typeof(Customer.State), typeof(MonoPrefabState));
            void HoverTheCustomerThenNext(string next)
            {
                StartedGame.FramesUntil(() => customers.CalculateEntityCount() > 0, 600); // the bark's customer
                // The first customer in the query is the one the bark is about.
                var customer = customers.ToEntityArray(Unity.Collections.Allocator.Temp)[0];
                var view = GameManager.AssetManager.GetSpawnedObject(manager.GetComponentData<MonoPrefabState>(customer).SpawnIndex).gameObject;
                var panel = GameManager.UIManager.ShowEntityPanel(customer, view, view.GetComponent<MonoPrefabPopupTrigger>().hoverPanelPrefab, default); // hovering the customer
                tutorial.mainPanel.OnNextButton();
                Shows(next);
                // Hidden only once the next bark is up, so the hover lasts until the bark moves
                // on.
                panel.Hide();
            }
            HoverTheCustomerThenNext("TB_01.9");
            Assert.Equal("Let us brew more Tonic. Choose it on the cauldron in the production room.", tutorial.mainPanel.descriptionText.text);

            var cauldron = manager.CreateEntityQuery(typeof(Equipment.Cooker)).GetSingletonEntity();
            var tonic = manager.CreateEntityQuery(typeof(Potion), typeof(PlayerProduct)).ToEntityArray(Unity.Collections.Allocator.Temp)[0];
            var production = ProductionTests.Order(cauldron, tonic); // the cauldron's production panel: Choose potion, the Tonic
            Shows("TB_01.10");
            // Exactly one schematic panel may be visible; any other count fails.
            UnityEngine.Object.FindObjectsOfType<ProductionSchematicPanel>().Single(p => p.IsVisible).OnAcceptButton();
            production.Hide();
            Shows("TB_01.11");
            tutorial.mainPanel.OnNextButton();
            Shows("TB_01.11.1");
            tutorial.mainPanel.OnNextButton();
            Shows("TB_01.12");
            // Brewing, bottling and carrying take far longer than the other steps, hence 6000
            // frames.
            Shows("TB_01.13", 6000); // brewed, bottled and carried to the warehouse
            SellingTests.ChoosePotion(SellingTests.Cabinet(), "Tonic").Hide();
            Shows("TB_01.14");
            HoverTheCustomerThenNext("TB_01.15");
            GameManager.UIManager.OnAlchemyButton(); // TB_01.15 asks TM_02D's question
            StartedGame.FramesUntil(() => tutorial.dialoguePanel.activeSelf, 300);
            tutorial.OnDialogue(1);
            Shows("TB_01.16");
            Assert.True(tutorial.TutorialModuleFinished("TM_01"));
            tutorial.mainPanel.OnOKButton();
        });
        Assert.Empty(errors);
    }

    [Fact]
    public void ABarkNeitherFirstNorNextIsIgnored()
    {
        StartedGame.NewGame(tutorialAnswer: 0);
        StartedGame.FramesUntil(() => Bark == "TB_01.2", 300);
        // TB_15B.2 is neither the current bark nor the next one.
        GameManager.Input.Actions.MainView.LedgerGoals.Perform(); // the goals page asks for TB_15B.2
        StartedGame.Frames(2);
        Assert.Equal("TB_01.2", Bark);
        GameManager.UIManager.ledgerPanel.Hide();
        GameManager.Tutorial.StopTutorial();
    }

    [Fact]
    public void AFullWarehouseOffersTheStorageModuleEvenWithTheTutorialDeclined()
    {
        // Without an answer the tutorial is declined.
        StartedGame.NewGame();
        var tutorial = GameManager.Tutorial;
        // 1000 of each of the four ingredients fills the warehouse.
        PixelCrushers.DialogueSystem.Lua.Run("for _, name in ipairs({\"Mandrake\", \"Toadstool\", \"Sage\", \"Puffball\"}) do MakeIngredients(name, \"\", 1000) end");
        StartedGame.FramesUntil(() => tutorial.dialoguePanel.activeSelf, 120); // the inactive checks come every half second
        Assert.Equal("Your warehouse is full. Shall I show you how to make room?", tutorial.dialoguePanelText.text);

        tutorial.OnDialogue(0);
        StartedGame.FramesUntil(() => Bark == "TB_12B.1", 300);
        tutorial.StopTutorial();
    }

    // With the first module ended from the Djinnius button, a rival that takes the lead in a segment the player led asks
    // TM_14A's question; Yes shows the segments module.
    [Fact]
    public void ARivalTakingThePlayersMarketLeadAsksTM14A()
    {
        StartedGame.NewGame(tutorialAnswer: 0);
        var tutorial = GameManager.Tutorial;
        StartedGame.FramesUntil(() => Bark == "TB_01.2", 300);
        // The module is stopped and confirmed before the market is changed, so TM_14A's question
        // is the one that follows.
        tutorial.djinniusButton.StopModule();
        GameManager.UIManager.confirmDialog.OnConfirmButton();
        var errors = RandomEventTests.Logged(() =>
        {
            var manager = World.DefaultGameObjectInjectionWorld.EntityManager;
            var leaders = manager.GetBuffer<MarketSegmentLeader>(manager.CreateEntityQuery(typeof(MarketSegmentLeader)).GetSingletonEntity());
            for (var i = 0; i < leaders.Length; i++) // the player led every segment until now
                leaders[i] = new MarketSegmentLeader { Segment = leaders[i].Segment, Player = GameState.GetPlayerEntity(0), PlayerIndex = 0 };
            StartedGame.FramesUntil(() => tutorial.dialoguePanel.activeSelf, 300);
        });
        // Only exceptions fail here; other logged errors are let through.
        Assert.DoesNotContain(errors, e => e.Contains("Exception"));
        Assert.Equal("A rival has taken your lead in a market. Shall I show you the market segments?", tutorial.dialoguePanelText.text);
        tutorial.OnDialogue(0);
        StartedGame.FramesUntil(() => Bark == "TB_14B.1" && tutorial.mainPanel.gameObject.activeSelf, 300);
        tutorial.StopTutorial();
    }
}
