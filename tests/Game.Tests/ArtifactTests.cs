/*
 * Covers artifacts added through the game's Lua commands and the construction menu: seed counts
 * and limits, a growing crystal fed potions until it finishes, a crystal's potion choice reset to
 * None, and the Moonlight City Spirit giving a chosen potion its tag. Potions are picked the way a
 * player picks them, by hovering the artifact's panel and clicking an entry in the cabinet potion
 * picker. Progress is awaited with FramesUntil and bounded frame counts, and state is read from
 * the ECS world.
 */
using System;
using System.Linq;
using PixelCrushers.DialogueSystem;
using UnityEngine;
using Object = UnityEngine.Object;
using Xunit;

[Collection("Game")]
public class ArtifactTests
{
    [Fact]
    public void AddArtifactGivesSeedsUpToItsLimitAndTheyAreCounted()
    {
        StartedGame.NewGame();
        Assert.Equal(0, Lua.Run("return GetSeedAmount(\"Seed_Mandrake\")").AsInt);
        // The returned value equals the amount held after each call: 2 at first, then 3, since 2
        // plus 5 would pass the limit of 3.
        Assert.Equal(2, Lua.Run("return AddArtifact(\"Seed_Mandrake\", 2, 0)").AsInt);
        Assert.Equal(3, Lua.Run("return AddArtifact(\"Seed_Mandrake\", 5, 3)").AsInt);
        Assert.Equal(3, Lua.Run("return GetArtifactAmount(\"Seed_Mandrake\")").AsInt);
        // Seeds given as an artifact are counted as seed stock too.
        Assert.Equal(3, Lua.Run("return GetSeedAmount(\"Seed_Mandrake\")").AsInt);
    }

    [Fact]
    public void TheArtifactsMenuOffersAnArtifactOnlyWhileOneIsAvailable()
    {
        StartedGame.NewGame();
        // Opens the artifacts menu, reads every picker element's title and closes the menu again,
        // so each call starts from a closed menu.
        string[] Offered()
        {
            GameManager.ConstructionManager.ShowArtifactsMenu();
            StartedGame.Frames(2);
            var titles = UnityEngine.Object.FindObjectsOfType<RoomContentPickerElement>().Select(e => e.title.text).ToArray();
            GameManager.ConstructionManager.contentPicker.Hide();
            StartedGame.Frames(2);
            return titles;
        }

        Assert.DoesNotContain(Offered(), t => t.StartsWith("Potion Vaporizer"));
        Assert.Equal(1, Lua.Run("return AddArtifact(\"PotionVaporizer\", 1, 1)").AsInt);
        // Once one is available, the entry shows its count in parentheses.
        Assert.Contains("Potion Vaporizer (1)", Offered());
    }

    [Fact]
    public void AGrowingArtifactFedItsPotionGrowsThroughItsStagesToFinished()
    {
        StartedGame.NewGame();
        var em = Unity.Entities.World.DefaultGameObjectInjectionWorld.EntityManager;
        StorageTests.Designed("Vigor"); // a Potion of Vitality, the crystal's recipe
        Lua.Run("MakePotions(\"Vigor\", 3)");
        // The crystal is built at 13, -6 inside a Lua build; three frames let the entity appear
        // before the singleton lookup.
        Lua.Run("StartBuild() BuildContent(\"Artifact_Crystal\", 13, -6) EndBuild()");
        StartedGame.Frames(3);
        var time = Object.FindObjectOfType<TimePanel>();
        time.OnNormalSpeedButton(); // the Lua build leaves the game paused
        Lua.Run("AddWorker(\"Ann\", \"Worker Ash\", {1, 0, 0, 1, 1, 0})"); // an alchemist of the crystal's level
        // GetSingletonEntity fails unless exactly one GrowingArtifact exists.
        var crystal = em.CreateEntityQuery(typeof(GrowingArtifact)).GetSingletonEntity();

        // hovered, its panel's button opens the potion picker; the potion clicked
        StartedGame.Hover<GrowingArtifactPanel>(crystal).OnClick();
        Object.FindObjectOfType<CabinetPotionPicker>().GetComponentsInChildren<CabinetListElement>().Single(e => e.productName.text == "Vigor").button.onClick.Invoke();
        // Choosing a potion starts growth by adding the Growing component.
        Assert.True(em.HasComponent<GrowingArtifact.Growing>(crystal));

        for (int i = 0; i < 3; i++) { time.OnFastForwardButton(); StartedGame.Frames(2); } // 8X
        // Growth rising above zero marks the first delivery worked; the wait is bounded at 600
        // frames.
        StartedGame.FramesUntil(() => em.GetComponentData<GrowingArtifact>(crystal).Growth > 0, 600); // delivered, worked by Ann
        Assert.True(em.GetComponentData<GrowingArtifact>(crystal).CurrentStage > 0); // grown a stage or more, not yet finished
        Assert.False(em.HasComponent<GrowingArtifact.Finished>(crystal));
        StartedGame.FramesUntil(() => em.HasComponent<GrowingArtifact.Finished>(crystal), 600);
        // A finished crystal's growth stands at 3, and exactly one endgame completion entity is
        // made.
        Assert.Equal(3f, em.GetComponentData<GrowingArtifact>(crystal).Growth);
        Assert.Equal(1, em.CreateEntityQuery(typeof(EndgameRequestCompleted)).CalculateEntityCount()); // for the endgame request
        time.OnNormalSpeedButton();
    }

    [Fact]
    public void ACrystalsPotionPutBackToNoneLeavesItNothingToBeDelivered()
    {
        StartedGame.NewGame();
        var em = Unity.Entities.World.DefaultGameObjectInjectionWorld.EntityManager;
        StorageTests.Designed("Vigor");
        Lua.Run("MakePotions(\"Vigor\", 3) StartBuild() BuildContent(\"Artifact_Crystal\", 13, -6) EndBuild()");
        StartedGame.Frames(3);
        Object.FindObjectOfType<TimePanel>().OnNormalSpeedButton();
        var crystal = em.CreateEntityQuery(typeof(GrowingArtifact)).GetSingletonEntity();
        var orderList = em.CreateEntityQuery(typeof(WorkOrderList)).GetSingletonEntity();
        // The input inventory buffer of the crystal's machine; its length shows how many input
        // slots are set up.
        var input = em.GetBuffer<InventoryUnit>(em.GetComponentData<Equipment.Machine>(crystal).InputInventory);
        // Counts the work orders whose machine is the crystal, which are its pending deliveries.
        int Deliveries() => em.GetBuffer<WorkOrderEntry>(orderList).AsNativeArray().ToArray().Count(o => o.Machine == crystal);
        // Picks a potion for the crystal through its panel and the picker, then gives the game
        // three frames to create or cancel orders.
        void Choose(string potion)
        {
            StartedGame.Hover<GrowingArtifactPanel>(crystal).OnClick();
            Object.FindObjectOfType<CabinetPotionPicker>().GetComponentsInChildren<CabinetListElement>().Single(e => e.productName.text == potion).button.onClick.Invoke();
            StartedGame.Frames(3);
        }

        Choose("Vigor");
        Assert.True(Deliveries() > 0 && input.Length == 3); // its three input slots to be filled
        Choose("None"); // its deliveries are cancelled, and none is made for no potion
        Assert.Equal(0, Deliveries());
        Assert.Equal(0, input.Length);
    }

    [Fact]
    public void TheMoonlightCitySpiritGivesThePotionChosenInItsPanelItsAttribute()
    {
        StartedGame.NewGame();
        var em = Unity.Entities.World.DefaultGameObjectInjectionWorld.EntityManager;
        var vigor = StorageTests.Designed("Vigor");
        var vigorEntity = Inventory.Database.GetUnit(vigor.Id).entity;
        // True while Vigor's potion modifiers, computed from its bottle, include the city spirit's
        // artifact tag.
        bool Spirited() => ProductModifiers.GetPotionModifiers(vigor, em.GetComponentData<Bottle>(vigorEntity)).ToArray().Any(a => a.Tag == PotionTag.Artifact_CitySpirit);
        // picked from the artifacts menu and put down in the shop, it leaves the menu and is built by a worker
        Lua.Run("AddArtifact(\"MoonlightCitySpirit\", 1, 1) AddWorker(\"Gail\", \"Worker Ash\", {0, 0, 0, 1, 1, 1})");
        GameManager.ConstructionManager.StartModify();
        // Places the spirit, picked from the artifacts menu, at 2.2, 1.1; the OK button then
        // confirms the build.
        CultivatorTests.Place(GameManager.ConstructionManager.ShowArtifactsMenu, "Moonlight City Spirit", 2.2f, 1.1f);
        GameManager.ConstructionManager.statusPanel.OnOkButton();
        StartedGame.Frames(3);
        Object.FindObjectOfType<TimePanel>().OnNormalSpeedButton();
        var spirit = em.CreateEntityQuery(typeof(MoonlightCitySpirit)).GetSingletonEntity();
        // Putting it down uses up the only artifact held.
        Assert.Equal(0, Lua.Run("return GetArtifactAmount(\"MoonlightCitySpirit\")").AsInt);
        // Waits up to 900 frames for UnderConstruction to be removed; no tag is given before a
        // potion is chosen.
        StartedGame.FramesUntil(() => !em.HasComponent<UnderConstruction>(spirit), 900);
        Assert.False(Spirited());

        // hovered, its panel's select button opens the potion picker; the potion clicked
        StartedGame.Hover<MoonlightCitySpiritPanel>(spirit).OnButtonClicked();
        Object.FindObjectOfType<CabinetPotionPicker>().GetComponentsInChildren<CabinetListElement>().Single(e => e.productName.text == "Vigor").button.onClick.Invoke();
        // The choice is stored on the spirit as the potion's id.
        Assert.Equal(vigor.Id, em.GetComponentData<MoonlightCitySpirit>(spirit).PotionId);
        Assert.True(Spirited());

        // None chosen: the attribute is taken off again
        Object.FindObjectOfType<MoonlightCitySpiritPanel>().OnButtonClicked();
        Object.FindObjectOfType<CabinetPotionPicker>().GetComponentsInChildren<CabinetListElement>().Single(e => e.productName.text == "None").button.onClick.Invoke();
        Assert.False(Spirited());
    }

    [Fact]
    public void AddArtifactOfAnUnknownPrefabLogsAndReturnsNil()
    {
        StartedGame.NewGame();
        string error = null;
        // Keeps the last error-level message and leaves it unchanged for other log types.
        Action<string, string, LogType> log = (text, _, type) => error = type == LogType.Error ? text : error;
        Debug.LogMessageReceived += log;
        // The nil comparison runs inside Lua, so only a true nil return gives true.
        var isNil = Lua.Run("return AddArtifact(\"NoSuchArtifact\", 1, 0) == nil").AsBool;
        Debug.LogMessageReceived -= log;
        Assert.Contains("NoSuchArtifact", error);
        Assert.True(isNil);
    }
}
