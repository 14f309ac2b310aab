using System.Linq;
using PixelCrushers.DialogueSystem;
using Unity.Collections;
using Unity.Entities;
using UnityEngine;
using UnityEngine.AddressableAssets;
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
        var lab = Em.CreateEntityQuery(typeof(LaboratoryKit)).ToEntityArray(Allocator.Temp)[0];
        var labObject = GameManager.AssetManager.GetSpawnedObject(Em.GetComponentData<MonoPrefabState>(lab).SpawnIndex).gameObject;
        var panel = (LaboratoryKitPanel)GameManager.UIManager.ShowEntityPanel(lab, labObject, new AssetReference("UI/LaboratoryKitPanel"), default);
        return (lab, ShowTree(panel, IndustrialTech), panel);
    }

    // The panel's Select Research button; the box of the given item in the tree shown.
    internal static ResearchItemBox ShowTree(LaboratoryKitPanel panel, Database.ResearchItem item)
    {
        panel.OnSelectResearchClick();
        StartedGame.Frames(1); // the boxes of an earlier showing go
        var tree = GameManager.UIManager.researchTree;
        Assert.True(tree.IsVisible);
        return tree.layout.GetComponentsInChildren<ResearchItemBox>().Single(b => b.title.text == item.LocalizedName);
    }

    // The box's button and Yes to its confirmation.
    internal static void Choose(ResearchItemBox box)
    {
        box.OnItemClicked();
        GameManager.UIManager.confirmDialog.OnConfirmButton();
    }

    // At 4X the worker walks to the kit and works its block until the item is researched.
    internal static void WorkUntilUnlocked(Database.ResearchItem item)
    {
        var timePanel = ProductionTests.AtFastSpeed();
        StartedGame.FramesUntil(() => GameManager.Research.IsItemUnlocked(item.Id), 500);
        timePanel.OnNormalSpeedButton();
    }

    [Fact]
    public void ALaboratoryKitResearchesTheItemChosenInTheTreeForItsTycoonPoints()
    {
        var (lab, box, panel) = OpenTree();
        Lua.Run("AddTycoonPoints(5)");
        var points = Points;
        Choose(box);
        Assert.Equal(points - IndustrialTech.TPCost, Points);
        Assert.False(GameManager.UIManager.researchTree.IsVisible);
        Assert.Equal(IndustrialTech.Id, Em.GetComponentData<MultiPhaseEquipment>(lab).ItemId);

        WorkUntilUnlocked(IndustrialTech);
        Assert.True(DialogueLua.GetVariable("IndustrialAge").AsBool);
        Assert.Equal(System.Guid.Empty, Em.GetComponentData<MultiPhaseEquipment>(lab).ItemId);
        panel.Hide();
    }

    [Fact]
    public void TooFewTycoonPointsShowNotEnoughTPAndChangeNothing()
    {
        var (lab, box, panel) = OpenTree();
        var state = GameManager.Instance.GetGameState();
        state.ChangeTycoonPoints(-Points);
        GameManager.Instance.SetGameState(state);
        box.OnItemClicked(); // the box's button
        Assert.Equal(Localize.GetText("UI/NotEnoughTP"), GameManager.UIManager.confirmDialog.Title);
        GameManager.UIManager.confirmDialog.OnConfirmButton();
        Assert.Equal(0, Points);
        Assert.True(GameManager.UIManager.researchTree.IsVisible);
        Assert.Equal(System.Guid.Empty, Em.GetComponentData<MultiPhaseEquipment>(lab).ItemId);
        GameManager.UIManager.researchTree.OnCloseButton();
        panel.Hide();
    }
}
