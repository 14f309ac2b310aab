using System.Linq;
using PixelCrushers.DialogueSystem;
using Unity.Collections;
using Unity.Entities;
using UnityEngine;
using Xunit;

[Collection("Game")]
public class LaboratoryTests
{
    static EntityManager Em => World.DefaultGameObjectInjectionWorld.EntityManager;
    static Database.ResearchItem IndustrialTech => Database.GetItem<Database.ResearchItem>("IndustrialTech");
    static int Points => GameManager.Instance.GetGameState().GetTycoonPoints();

    // A laboratory kit built in the production room, its panel opened as hovering it does, and the research tree shown.
    internal static (Entity, ResearchItemBox, LaboratoryKitPanel) OpenTree()
    {
        StartedGame.NewGame();
        Lua.Run("StartBuild() BuildContent(\"LaboratoryKit\", 13, -6) EndBuild()");
        StartedGame.Frames(3);
        Object.FindObjectOfType<TimePanel>().OnNormalSpeedButton(); // the Lua build leaves the game paused
        Lua.Run("AddWorker(\"Ann\", \"Worker Ash\", {1, 0, 0, 1, 1, 0})"); // an alchemist of the kit's level
        // The first laboratory kit found is taken.
        var lab = Em.CreateEntityQuery(typeof(LaboratoryKit)).ToEntityArray(Allocator.Temp)[0];
        var panel = StartedGame.Hover<LaboratoryKitPanel>(lab);
        return (lab, ShowTree(panel, IndustrialTech), panel);
    }

    // The panel's Select Research button; the box of the given item in the tree shown.
    internal static ResearchItemBox ShowTree(LaboratoryKitPanel panel, Database.ResearchItem item)
    {
        panel.OnSelectResearchClick();
        StartedGame.Frames(1); // the boxes of an earlier showing go
        var tree = GameManager.UIManager.researchTree;
        Assert.True(tree.IsVisible);
        // Exactly one box may carry the item's localized name.
        return tree.layout.GetComponentsInChildren<ResearchItemBox>().Single(b => b.title.text == item.LocalizedName);
    }

    // The box's button and Yes to its confirmation.
    internal static void Choose(ResearchItemBox box)
    {
        box.OnItemClicked();
        // The dialog is confirmed as a purchase; with too few points the same dialog shows
        // NotEnoughTP instead.
        GameManager.UIManager.confirmDialog.OnConfirmButton();
    }

    // At 4X the worker walks to the kit and works its block until the item is researched.
    internal static void WorkUntilUnlocked(Database.ResearchItem item)
    {
        var timePanel = ProductionTests.AtFastSpeed();
        // At most 500 frames for the research to finish.
        StartedGame.FramesUntil(() => GameManager.Research.IsItemUnlocked(item.Id), 500);
        timePanel.OnNormalSpeedButton();
    }

    // The construction's research button offers the laboratory kit alone; bought into a new room, it makes the room an alchemy lab.
    [Fact]
    public void ALaboratoryKitIsBoughtFromTheResearchMenuIntoANewRoom()
    {
        StartedGame.NewGame();
        var construction = GameManager.ConstructionManager;
        var credits = GameManager.Instance.GetGameState().Credits;
        ConstructionTests.PlaceRoom(12, 2);
        construction.buttonPanel.OnResearchButton();
        StartedGame.Frames(1); // the room styles' elements go
        // The research menu offers only the laboratory kit.
        Assert.Equal(new[] { "Laboratory Kit" }, Object.FindObjectsOfType<RoomContentPickerElement>().Select(e => e.title.text));
        RoomContentTests.Pick(construction.buttonPanel.OnResearchButton, "Laboratory Kit");
        StartedGame.PointAt(9.2f, 1.2f); // its bottom left on the new room's floor at (8, 0)
        construction.roomContentBuilder.OnSelectButton();
        construction.statusPanel.OnOkButton();
        StartedGame.Frames(3);
        var lab = Em.CreateEntityQuery(typeof(LaboratoryKit), typeof(RoomContent)).GetSingletonEntity();
        Assert.Equal(RoomType.AlchemyLab, Em.GetComponentData<Room>(Em.GetComponentData<RoomContent>(lab).Room).Type);
        // Room 860 and kit 600, 1460 credits in all.
        Assert.Equal(credits - 860 - 600, GameManager.Instance.GetGameState().Credits); // the room and the kit
    }

    [Fact]
    public void ALaboratoryKitResearchesTheItemChosenInTheTreeForItsTycoonPoints()
    {
        var (lab, box, panel) = OpenTree();
        // Five more points, and the balance read after them, so the drop checked is the item's
        // TPCost alone.
        Lua.Run("AddTycoonPoints(5)");
        var points = Points;
        Choose(box);
        Assert.Equal(points - IndustrialTech.TPCost, Points);
        Assert.False(GameManager.UIManager.researchTree.IsVisible);
        Assert.Equal(IndustrialTech.Id, Em.GetComponentData<MultiPhaseEquipment>(lab).ItemId);

        WorkUntilUnlocked(IndustrialTech);
        Assert.True(DialogueLua.GetVariable("IndustrialAge").AsBool);
        // The kit's item is cleared once the research is done.
        Assert.Equal(System.Guid.Empty, Em.GetComponentData<MultiPhaseEquipment>(lab).ItemId);
        panel.Hide();
    }

    [Fact]
    public void TooFewTycoonPointsShowNotEnoughTPAndChangeNothing()
    {
        var (lab, box, panel) = OpenTree();
        var state = GameManager.Instance.GetGameState();
        // The balance goes to zero by its own negative, and the change is written back with
        // SetGameState.
        state.ChangeTycoonPoints(-Points);
        GameManager.Instance.SetGameState(state);
        box.OnItemClicked(); // the box's button
        Assert.Equal(Localize.GetText("UI/NotEnoughTP"), GameManager.UIManager.confirmDialog.Title);
        // Confirming this dialog buys nothing: the balance stays 0, the tree stays open and the
        // kit gets no item.
        GameManager.UIManager.confirmDialog.OnConfirmButton();
        Assert.Equal(0, Points);
        Assert.True(GameManager.UIManager.researchTree.IsVisible);
        Assert.Equal(System.Guid.Empty, Em.GetComponentData<MultiPhaseEquipment>(lab).ItemId);
        GameManager.UIManager.researchTree.OnCloseButton();
        panel.Hide();
    }
}
