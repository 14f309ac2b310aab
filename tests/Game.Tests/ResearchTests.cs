/*
 * Checks research unlocking in several ways: by Lua through SetResearch, IsResearchUnlocked and
 * UnlockAllResearch, and by a ResearchUnlockedEvent. It also checks the laboratory kit and
 * research tree, driven by the LaboratoryTests helpers. An unlock is checked in the research
 * manager, in the UnlockedResearchItem buffer on its entity, in the IndustrialAge Lua variable and
 * in its notification. Other tests cover locking again, an item that waits on another, a kit left
 * with no alchemist, and an unknown item name.
 */
using System;
using System.Linq;
using PixelCrushers.DialogueSystem;
using Unity.Entities;
using UnityEngine.UI;
using Xunit;

[Collection("Game")]
public class ResearchTests
{
    static Guid IndustrialTech => Database.GetItem<Database.ResearchItem>("IndustrialTech").Id;

    /// <summary>
    /// Scans the UnlockedResearchItem buffer on the research entity for Industrial Tech's Id.
    /// </summary>
    static bool InUnlockedBuffer()
    {
        var manager = World.DefaultGameObjectInjectionWorld.EntityManager;
        foreach (var item in manager.GetBuffer<UnlockedResearchItem>(GameManager.Research.GetEntity()))
            if (item.Id == IndustrialTech)
                return true;
        return false;
    }

    [Fact]
    public void LuaUnlocksAndLocksResearchWithItsNoticesAndScript()
    {
        StartedGame.NewGame();
        Assert.False(Lua.Run("return IsResearchUnlocked(\"IndustrialTech\")").AsBool);
        Lua.Run("SetResearch(\"IndustrialTech\", true)");
        Assert.True(Lua.Run("return IsResearchUnlocked(\"IndustrialTech\")").AsBool);
        Assert.True(InUnlockedBuffer());
        // Unlocking Industrial Tech also sets the IndustrialAge Lua variable.
        Assert.True(DialogueLua.GetVariable("IndustrialAge").AsBool);
        StartedGame.Frames(2);
        Assert.True(BankLoanTests.Notified("Notification/ResearchComplete"));
        var banner = GameManager.UIManager.popupCanvas.GetComponentInChildren<NoticeBanner>(true);
        // The banner text must match exactly, with the line break and the size tag around the
        // item's name.
        Assert.Equal("Research complete: \n<size=-10>Industrial Tech</size>", banner.text.text);

        Lua.Run("SetResearch(\"IndustrialTech\", false)");
        Assert.False(GameManager.Research.IsItemUnlocked(IndustrialTech));
        // Locking again removes the item from both the manager and the buffer.
        Assert.False(InUnlockedBuffer());
        Lua.Run("UnlockAllResearch()");
        Assert.True(GameManager.Research.IsItemUnlocked(IndustrialTech));
    }

    // The event that a laboratory kit raises when its research is done.
    [Fact]
    public void AResearchUnlockedEventUnlocksItsItem()
    {
        StartedGame.NewGame();
        // The event is handled within two frames with the same effects as SetResearch.
        GameEvent.Create(new ResearchUnlockedEvent { Id = IndustrialTech });
        StartedGame.Frames(2);
        Assert.True(GameManager.Research.IsItemUnlocked(IndustrialTech));
        Assert.True(InUnlockedBuffer());
        Assert.True(DialogueLua.GetVariable("IndustrialAge").AsBool);
        Assert.True(BankLoanTests.Notified("Notification/ResearchComplete"));
    }

    // Advanced Machinery waits for Industrial Tech in the tree; once that is researched, the kit researches it too.
    [Fact]
    public void AfterIndustrialTechTheTreeOffersAndTheKitResearchesAdvancedMachinery()
    {
        var (lab, box, panel) = LaboratoryTests.OpenTree();
        var machinery = Database.GetItem<Database.ResearchItem>("AdvancedMachinery");
        var tree = GameManager.UIManager.researchTree;
        // Before Industrial Tech, the Advanced Machinery box in the tree cannot be clicked.
        Assert.False(tree.layout.GetComponentsInChildren<ResearchItemBox>().Single(b => b.title.text == machinery.LocalizedName).GetComponent<Button>().interactable);
        Lua.Run("AddTycoonPoints(10)");
        LaboratoryTests.Choose(box);
        LaboratoryTests.WorkUntilUnlocked(Database.GetItem<Database.ResearchItem>(IndustrialTech));

        LaboratoryTests.Choose(LaboratoryTests.ShowTree(panel, machinery));
        // The kit's MultiPhaseEquipment ItemId names the item it now works on.
        Assert.Equal(machinery.Id, World.DefaultGameObjectInjectionWorld.EntityManager.GetComponentData<MultiPhaseEquipment>(lab).ItemId);
        LaboratoryTests.WorkUntilUnlocked(machinery);
        panel.Hide();
    }

    // The tree shown again after the kit's only alchemist is dismissed offers no item of her level.
    [Fact]
    public void TheTreeShownAgainAfterTheOnlyAlchemistIsDismissedOffersNoItemOfHerLevel()
    {
        var (lab, box, panel) = LaboratoryTests.OpenTree();
        Assert.True(box.GetComponent<Button>().interactable);
        // The tree and the kit panel are closed before the worker is dismissed.
        GameManager.UIManager.researchTree.OnCloseButton();
        panel.Hide();

        var errors = QuestTests.ErrorsLogged(() =>
        {
            var element = WorkerTests.Element(0, w => w.name == "Ann");
            element.OnDismissWorker();
            GameManager.UIManager.confirmDialog.OnConfirmButton();
            GameManager.UIManager.OnLedgerButton();
            StartedGame.Frames(60);
            // After the dismissal and 60 frames, AssignOrders finds no worker.
            Assert.Empty(World.DefaultGameObjectInjectionWorld.GetExistingSystem<WorkManager.AssignOrders>().workerQuery.ToEntityArray(Unity.Collections.Allocator.Temp));

            panel = StartedGame.Hover<LaboratoryKitPanel>(lab);
            box = LaboratoryTests.ShowTree(panel, Database.GetItem<Database.ResearchItem>(IndustrialTech));
            // Shown again with no alchemist left, Industrial Tech's box cannot be clicked.
            Assert.False(box.GetComponent<Button>().interactable);
            GameManager.UIManager.researchTree.OnCloseButton();
            panel.Hide();
        });
        Assert.Empty(errors);
    }

    [Fact]
    public void SetResearchOfAnUnknownItemLogsIt()
    {
        StartedGame.NewGame();
        // An unknown name is logged and nothing else is checked.
        Assert.Contains("Research item not found: Alchemy101", RandomEventTests.Logged(() => Lua.Run("SetResearch(\"Alchemy101\", true)")));
    }
}
