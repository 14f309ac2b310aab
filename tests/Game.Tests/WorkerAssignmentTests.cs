/*
 * Checks which rooms and equipment a worker may work at, using the assignment view, the details
 * panel, a machine's assign-worker panel and construction. Show starts a new game, adds a worker
 * through a Lua command and opens the assignment view from that worker's row on the ledger. Click
 * finds the overlay targeting a given entity, trying equipment overlays before room overlays.
 * Every check reads the WorkerAssignments system's IsAllowed, which reflects a click at once and
 * also the result after Accept or Cancel.
 */
using System.Linq;
using PixelCrushers.DialogueSystem;
using Unity.Entities;
using UnityEngine;
using Xunit;

[Collection("Game")]
public class WorkerAssignmentTests
{
    static EntityManager Manager => World.DefaultGameObjectInjectionWorld.EntityManager;
    static WorkerAssignments Assignments => World.DefaultGameObjectInjectionWorld.GetExistingSystem<WorkerAssignments>();

    /// <summary>
    /// Single throws unless exactly one room content has that prefab name.
    /// </summary>
    static Entity Content(string name) => Manager.CreateEntityQuery(typeof(RoomContent), typeof(EntityPrefab)).ToEntityArray(Unity.Collections.Allocator.Temp).ToArray()
        .Single(e => Manager.GetComponentData<EntityPrefab>(e).PrefabName.ToString() == name);

    // A new worker, allowed everywhere, on the assignment view opened from his row of the ledger's workers page.
    static Entity Show(string addWorker, string name)
    {
        StartedGame.NewGame();
        Lua.Run(addWorker);
        // Ten frames let the Lua-added worker appear before the ledger lists it.
        StartedGame.Frames(10);
        // Tab 0 lists current workers, and the row is chosen by worker name.
        var element = WorkerTests.Element(0, w => w.name == name);
        element.OnAssignmentButton();
        // The worker entity is taken from the ledger row's stats.
        return element.CurrentWorker.entity;
    }

    static void Click(Entity target)
    {
        // FirstOrDefault gives null when no equipment overlay targets the entity, and ??= then
        // falls back to the room overlays. First throws if none of those match either.
        IAssignmentOverlay overlay = Object.FindObjectsOfType<EquipmentAssignmentOverlay>().FirstOrDefault(o => o.Target == target);
        overlay ??= Object.FindObjectsOfType<RoomAssignmentOverlay>().First(o => o.Target == target);
        overlay.OnClick(overlay);
    }

    [Fact]
    public void AWorkerIsDeniedARoomAndItsContentAndACancelledChangeIsUndone()
    {
        var bob = Show("AddWorker(\"Sue\", \"Special Trailer Witch Rose\", { 1, 0, 1, 1, 1, 0 })", "Sue"); // alchemy and sales
        Assert.True(GameManager.WorkerAssignmentManager.IsVisible);
        var register = Content("CashRegister");
        var shop = Manager.GetComponentData<RoomContent>(register).Room;
        // A new worker starts allowed in the shop and at its register.
        Assert.True(Assignments.IsAllowed(bob, shop));
        Assert.True(Assignments.IsAllowed(bob, register));

        // Clicking the room denies both the room and the content standing in it.
        Click(shop);
        Assert.False(Assignments.IsAllowed(bob, shop));
        Assert.False(Assignments.IsAllowed(bob, register));
        // Accept closes the view, and the denial is still there after the frames.
        Object.FindObjectOfType<WorkerAssignmentPanel>().OnAcceptButton();
        Assert.False(GameManager.WorkerAssignmentManager.IsVisible);
        StartedGame.Frames(5);
        Assert.False(Assignments.IsAllowed(bob, shop));

        GameManager.WorkerAssignmentManager.Show(bob);
        // Clicking the content allows it again, along with the room that holds it.
        Click(register);
        Assert.True(Assignments.IsAllowed(bob, shop));
        Assert.True(Assignments.IsAllowed(bob, register));
        // Cancel asks for confirmation. Once confirmed, the view closes and both go back to the
        // accepted state, denied.
        Object.FindObjectOfType<WorkerAssignmentPanel>().OnCancelButton();
        GameManager.UIManager.confirmDialog.OnConfirmButton();
        StartedGame.Frames(5);
        Assert.False(GameManager.WorkerAssignmentManager.IsVisible);
        Assert.False(Assignments.IsAllowed(bob, shop));
        Assert.False(Assignments.IsAllowed(bob, register));
    }

    [Fact]
    public void ABuiltRoomAndEquipmentAreAssignedToTheWorkersAllowedThereAndARemovedRoomIsNot()
    {
        StartedGame.NewGame();
        Lua.Run("AddWorker(\"Bob\") AddWorker(\"Gail\", \"Worker Ash\", {0, 0, 0, 1, 1, 1})"); // Gail gardens, Bob doesn't
        StartedGame.Frames(10);
        // Both workers are looked up by name with the rest tests' helper.
        var (bob, gail) = (WorkerRestTests.Worker("Bob"), WorkerRestTests.Worker("Gail"));
        var construction = GameManager.ConstructionManager;
        // The new room is placed and confirmed, then the herb box is placed in it during a second
        // modify session.
        ConstructionTests.PlaceRoom(12, 2);
        construction.statusPanel.OnOkButton();
        construction.StartModify();
        CultivatorTests.Place(construction.ShowEquipmentMenu, "Herb Box", 14.2f);
        construction.statusPanel.OnOkButton();
        StartedGame.Frames(3);
        var room = ConstructionTests.RoomAt(new BoundsInt(6, -1, 0, 12, 6, 1));
        var box = Manager.CreateEntityQuery(typeof(Cultivator)).ToEntityArray(Unity.Collections.Allocator.Temp).Single();
        // Both workers are allowed in the new room, but only the gardener is allowed at the box.
        Assert.True(Assignments.IsAllowed(bob, room));
        Assert.True(Assignments.IsAllowed(gail, room));
        Assert.True(Assignments.IsAllowed(gail, box));
        Assert.False(Assignments.IsAllowed(bob, box));

        construction.StartModify();
        StartedGame.Frames(2);
        // Removal is by the room renderer's RoomId, not by the entity.
        construction.RemoveRoom(Manager.GetComponentData<RoomRendererState>(room).RoomId);
        construction.statusPanel.OnOkButton();
        StartedGame.Frames(5);
        Assert.False(Assignments.IsAllowed(bob, room));
        // The removed room leaves no entry in the gardener's Assignment buffer.
        Assert.DoesNotContain(Manager.GetBuffer<Worker.Assignment>(gail).AsNativeArray(), a => a.Target == room);
    }

    [Fact]
    public void EquipmentNeedingMoreSkillIsShownUnavailableAndSkipped()
    {
        var bob = Show("AddWorker(\"Bob\")", "Bob"); // a greaser with no alchemy
        var cauldron = Content("Cauldron");
        var room = Manager.GetComponentData<RoomContent>(cauldron).Room;
        var overlay = Object.FindObjectsOfType<EquipmentAssignmentOverlay>().Single(o => o.Target == cauldron);
        // The cauldron's overlay button is disabled for a worker without alchemy.
        Assert.False(overlay.button.enabled);
        overlay.OnMouseEnter(overlay);
        // Hovering puts the required level into the text of the assignment hover popup.
        Assert.Equal("Needs a Novice Alchemist", Object.FindObjectsOfType<TMPro.TextMeshProUGUI>().Single(t => t.name == "Text" && t.transform.parent.name == "WorkerAssignmentHoverPopup").text);

        Click(room);
        // The first click denies the room and the second allows it again. The cauldron stays
        // denied because the worker lacks its skill.
        Click(room);
        Assert.True(Assignments.IsAllowed(bob, room));
        Assert.False(Assignments.IsAllowed(bob, cauldron));
        Object.FindObjectOfType<WorkerAssignmentPanel>().OnAcceptButton();
    }

    [Fact]
    public void TheDetailsPanelFiltersBySkillSelectsNoneOrAllAndPastesACopy()
    {
        var sue = Show("AddWorker(\"Sue\", \"Special Trailer Witch Rose\", { 1, 0, 1, 1, 1, 0 })", "Sue");
        var (register, cauldron) = (Content("CashRegister"), Content("Cauldron"));
        var shop = Manager.GetComponentData<RoomContent>(register).Room;
        var details = Object.FindObjectOfType<WorkerAssignmentPanelDetails>();
        // Switching off the Sales toggle denies the sales content only; the shop room and the
        // cauldron stay allowed.
        details.GetComponentsInChildren<WorkerAssignmentToggle>().Single(t => t.Skill == Worker.SkillType.Sales).OnToggle(false);
        Assert.False(Assignments.IsAllowed(sue, register));
        Assert.True(Assignments.IsAllowed(sue, shop));
        Assert.True(Assignments.IsAllowed(sue, cauldron));

        // The copy is taken before Select None, so the paste brings back exactly this state, with
        // the register still denied.
        details.OnCopySettings();
        details.OnSelectNone();
        StartedGame.Frames(2);
        Assert.False(Assignments.IsAllowed(sue, shop));
        Assert.False(Assignments.IsAllowed(sue, cauldron));
        details.OnPasteSettings();
        Assert.True(Assignments.IsAllowed(sue, shop));
        Assert.True(Assignments.IsAllowed(sue, cauldron));
        Assert.False(Assignments.IsAllowed(sue, register));

        // Select All allows everything again, including the content turned off by the skill
        // filter.
        details.OnSelectAll();
        StartedGame.Frames(2);
        Assert.True(Assignments.IsAllowed(sue, register));
        Object.FindObjectOfType<WorkerAssignmentPanel>().OnAcceptButton();
    }

    // A pasted copy holds each room once: the shop clicked after the paste is denied.
    [Fact]
    public void ARoomClickedAfterAPastedCopyIsDenied()
    {
        var sue = Show("AddWorker(\"Sue\", \"Special Trailer Witch Rose\", { 1, 0, 1, 1, 1, 0 })", "Sue");
        var shop = Manager.GetComponentData<RoomContent>(Content("CashRegister")).Room;
        var details = Object.FindObjectOfType<WorkerAssignmentPanelDetails>();
        details.OnCopySettings();
        details.OnSelectNone();
        StartedGame.Frames(2);
        details.OnPasteSettings();
        StartedGame.Frames(2);
        // After the paste, a single click on the shop is enough to deny it.
        Click(shop);
        Assert.False(Assignments.IsAllowed(sue, shop));
        Object.FindObjectOfType<WorkerAssignmentPanel>().OnAcceptButton();
    }

    [Fact]
    public void AMachinesAssignButtonListsTheSkilledWorkersAndTogglesOne()
    {
        // The second worker has no alchemy, so he is left out of the cauldron's list below.
        var sue = Show("AddWorker(\"Sue\", \"Special Trailer Witch Rose\", { 1, 0, 1, 1, 1, 0 }) AddWorker(\"Bob\")", "Sue");
        Object.FindObjectOfType<WorkerAssignmentPanel>().OnAcceptButton();
        var cauldron = Content("Cauldron");
        // Hovering the cauldron opens its equipment panel after the popup delay.
        var equipment = StartedGame.Hover<EquipmentPanel>(cauldron);
        StartedGame.Frames(2);
        // None of the panel's texts may show the missing-translation marker.
        Assert.DoesNotContain("No translation", equipment.title.text + equipment.statusText.text + equipment.buttonText.text);
        equipment.OnAssignWorkerClick(); // the cauldron's panel's assign button
        var panel = GameManager.UIManager.assignWorkerPanel;
        Assert.True(panel.IsVisible);
        Assert.Single(panel.layout.GetComponentsInChildren<LedgerWorkersListElement>()); // Bob has no alchemy
        // The first row's button toggles the worker at the cauldron: denied, then allowed again.
        panel.OnListButton(0);
        Assert.False(Assignments.IsAllowed(sue, cauldron));
        panel.OnListButton(0);
        Assert.True(Assignments.IsAllowed(sue, cauldron));
        panel.OnAcceptButton();
    }
}
