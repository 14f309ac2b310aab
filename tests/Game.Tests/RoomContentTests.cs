/*
 * Tests building room content through the construction UI. A build enters modify mode, picks an
 * item from a content menu, points the cursor at world coordinates, presses select, then confirms
 * on the status panel. Each test starts a new game and checks the outcome in the ECS world:
 * content entities counted or found by prefab name, their bounds and room, UnderConstruction
 * markers, and credits spent or refunded. Where building takes work, a worker added through Lua
 * finishes it while the test waits a bounded number of frames.
 */
using System.Linq;
using Unity.Collections;
using Unity.Entities;
using UnityEngine;
using UnityEngine.InputSystem;
using Xunit;

[Collection("Game")]
public class RoomContentTests
{
    static EntityManager Em => World.DefaultGameObjectInjectionWorld.EntityManager;
    static ConstructionManager Construction => GameManager.ConstructionManager;
    static int Credits => GameManager.Instance.GetGameState().Credits;


    /// <summary>
    /// Keeps only the content entities whose prefab name matches exactly; returns an empty array
    /// when none does.
    /// </summary>
    static Entity[] Contents(string name) => Em.CreateEntityQuery(typeof(RoomContent), typeof(EntityPrefab)).ToEntityArray(Allocator.Temp).ToArray()
        .Where(e => Em.GetComponentData<EntityPrefab>(e).PrefabName.ToString() == name).ToArray();

    /// <summary>
    /// Counts every room content entity, so a select can be checked to have added one or none.
    /// </summary>
    static int Contents() => Em.CreateEntityQuery(typeof(RoomContent)).CalculateEntityCount();

    // The construction button, a menu of the content picker, the item's element clicked.
    internal static void Pick(System.Action menu, string name)
    {
        Construction.StartModify();
        menu();
        // Single throws unless exactly one picker element's title starts with the name, so a
        // prefix shared by two items fails the test.
        Object.FindObjectsOfType<RoomContentPickerElement>().Single(e => e.title.text.StartsWith(name)).OnButtonClick();
    }

    [Fact]
    public void AShopCabinetIsPlacedPaidForBuiltByAWorkerAndRemovedWithItsRefund()
    {
        StartedGame.NewGame();
        var credits = Credits;
        // The starting cash register's room is taken as the shop, to compare with the new
        // cabinet's room.
        var shop = Em.GetComponentData<RoomContent>(Contents("CashRegister")[0]).Room;

        Pick(Construction.ShowShopMenu, "Shop Cabinet");
        Assert.True(Construction.roomContentBuilder.IsBuilding);
        var contents = Contents();
        StartedGame.PointAt(2.2f, 1.2f); // its bottom left on the shop's floor at (1, 0)
        Construction.roomContentBuilder.OnSelectButton();
        // Select creates the content entity at once, before the order is confirmed.
        Assert.Equal(contents + 1, Contents());
        Construction.statusPanel.OnOkButton();
        StartedGame.Frames(3);

        // The new cabinet is told apart from the starting one by its bounds' left edge at x = 1.
        var cabinet = Contents("ShopCabinet").Single(e => Em.GetComponentData<RoomContent>(e).WorldBounds.min.x == 1);
        Assert.Equal(shop, Em.GetComponentData<RoomContent>(cabinet).Room);
        Assert.True(Em.HasComponent<PrefabInstanceId>(cabinet));
        Assert.True(Em.HasComponent<UnderConstruction>(cabinet));
        // Confirming charges 200 credits for the cabinet.
        Assert.Equal(credits - 200, Credits);
        PixelCrushers.DialogueSystem.Lua.Run("AddWorker(\"Bob\")"); // a worker builds it
        // Waits at most 900 frames for the worker to clear UnderConstruction.
        StartedGame.FramesUntil(() => !Em.HasComponent<UnderConstruction>(cabinet), 900);

        Construction.StartModify();
        StartedGame.Frames(2);
        // Removal is ordered on the entity itself while in modify mode; Ok confirms it.
        Construction.roomContentBuilder.OnRemoveButton(cabinet);
        Construction.statusPanel.OnOkButton();
        StartedGame.Frames(5);
        Assert.False(Em.Exists(cabinet));
        // Removal refunds 100 of the 200 paid, so credits end 100 below the start.
        Assert.Equal(credits - 100, Credits);
    }

    [Fact]
    public void EquipmentAboveGroundAndContentOverContentAreRefused()
    {
        StartedGame.NewGame();
        var contents = Contents();

        Pick(Construction.ShowEquipmentMenu, "Cauldron");
        StartedGame.PointAt(2.2f, 1.2f); // the shop's floor, above ground
        Construction.roomContentBuilder.OnSelectButton();
        // The cauldron is refused above ground: the count is unchanged.
        Assert.Equal(contents, Contents());
        // Cancelling leaves the build before the next item is picked.
        Construction.CancelBuild();

        Pick(Construction.ShowShopMenu, "Shop Cabinet");
        StartedGame.PointAt(0.2f, 1.2f); // on the starting cabinet
        Construction.roomContentBuilder.OnSelectButton();
        Assert.Equal(contents, Contents());
        Construction.CancelBuild();

        StartedGame.Frames(2);
        // A few frames later still nothing was added, so no refused placement turned up late.
        Assert.Equal(contents, Contents());
    }

    [Fact]
    public void ABuiltCabinetIsMovedForFreeAndRebuiltByAWorker()
    {
        StartedGame.NewGame();
        var credits = Credits;
        var cabinet = Contents("ShopCabinet")[0];

        Construction.StartModify();
        StartedGame.Frames(2);
        // A left click on the existing cabinet's overlay starts a move of that entity rather than
        // a new placement.
        Construction.roomContentBuilder.Contents[cabinet].overlay.OnPointerClick(new UnityEngine.EventSystems.PointerEventData(null) { button = UnityEngine.EventSystems.PointerEventData.InputButton.Left });
        Assert.True(Construction.roomContentBuilder.IsMoving);
        StartedGame.PointAt(2.2f, 1.2f); // its bottom left to (1, 0)
        Construction.roomContentBuilder.OnSelectButton();
        // Moving built content costs nothing.
        Assert.Equal(0, Construction.statusPanel.TotalCost);
        Construction.statusPanel.OnOkButton();
        StartedGame.Frames(3);

        Assert.Equal(1, Em.GetComponentData<RoomContent>(cabinet).WorldBounds.min.x);
        // The moved cabinet keeps its entity but must be built again at its new place.
        Assert.True(Em.HasComponent<UnderConstruction>(cabinet));
        PixelCrushers.DialogueSystem.Lua.Run("AddWorker(\"Bob\")");
        StartedGame.FramesUntil(() => !Em.HasComponent<UnderConstruction>(cabinet), 900);
        Assert.Equal(1, Em.GetComponentData<RoomContent>(cabinet).WorldBounds.min.x);
        // After the rebuild it is still at x = 1 and credits are unchanged from the start.
        Assert.Equal(credits, Credits);
    }

    // A shop cabinet put down and moved before Ok is paid for like one put down where it ends.
    [Fact]
    public void ANewCabinetMovedBeforeTheOrderIsConfirmedIsPaidFor()
    {
        StartedGame.NewGame();
        var credits = Credits;
        var cabinet = Entity.Null;

        // ErrorsLogged collects what is logged as an error while the action runs; the test expects
        // none.
        var errors = QuestTests.ErrorsLogged(() =>
        {
            Pick(Construction.ShowShopMenu, "Shop Cabinet");
            StartedGame.PointAt(2.2f, 1.2f); // its bottom left at (1, 0)
            Construction.roomContentBuilder.OnSelectButton();
            Construction.buttonPanel.OnEquipmentButton(); // another menu: no second cabinet
            StartedGame.Frames(2);
            // The unconfirmed cabinet already exists as an entity and is found by its left edge.
            cabinet = Contents("ShopCabinet").Single(e => Em.GetComponentData<RoomContent>(e).WorldBounds.min.x == 1);
            Construction.roomContentBuilder.Contents[cabinet].overlay.OnPointerClick(new UnityEngine.EventSystems.PointerEventData(null) { button = UnityEngine.EventSystems.PointerEventData.InputButton.Left });
            StartedGame.PointAt(-2.2f, 1.2f); // its bottom left to (-3, 0), left of the starting cabinet
            Construction.roomContentBuilder.OnSelectButton();
            // The order totals 200, the price of one new cabinet, not a placement plus a move.
            Assert.Equal(200, Construction.statusPanel.TotalCost);
            Construction.statusPanel.OnOkButton();
            StartedGame.Frames(3);
        });

        Assert.Empty(errors);
        Assert.Equal(-3, Em.GetComponentData<RoomContent>(cabinet).WorldBounds.min.x);
        Assert.True(Em.HasComponent<PrefabInstanceId>(cabinet));
        Assert.Equal(credits - 200, Credits);
    }

    [Fact]
    public void AContractorsDiscountLowersWhatTheContentMenuCharges()
    {
        StartedGame.NewGame();
        PixelCrushers.DialogueSystem.Lua.Run("AddWorker(\"Carl\") AddTrait(\"Carl\", \"Contractor\")");
        // Two frames let the new worker's trait take effect before credits are read.
        StartedGame.Frames(2);
        var credits = Credits;
        Pick(Construction.ShowShopMenu, "Shop Cabinet");
        StartedGame.PointAt(2.2f, 1.2f);
        Construction.roomContentBuilder.OnSelectButton();
        Construction.statusPanel.OnOkButton();
        StartedGame.Frames(3);
        Assert.Equal(credits - 180, Credits); // 200 less the trait's 10 %
    }

    [Fact]
    public void DecorIsOfferedOnceResearchedBuiltAtOnceTurnedAndChangedToItsNextVariant()
    {
        StartedGame.NewGame();
        var credits = Credits;
        Construction.StartModify();
        Construction.ShowDecorMenu();
        // Before the research the plant is not offered in the decor menu.
        Assert.DoesNotContain(Object.FindObjectsOfType<RoomContentPickerElement>(), e => e.title.text.StartsWith("Potted Plant"));
        Construction.CancelBuild();
        PixelCrushers.DialogueSystem.Lua.Run("SetResearch(\"IndustrialTech\", true)");

        Pick(Construction.ShowDecorMenu, "Potted Plant");
        StartedGame.PointAt(1.6f, 0.6f); // the shop's floor at (1, 0)
        Construction.roomContentBuilder.OnSelectButton();
        Construction.statusPanel.OnOkButton();
        StartedGame.Frames(3);
        var plant = Contents("PottedPlant").Single();
        // Decor is built at once: no UnderConstruction marker, and no worker is needed.
        Assert.False(Em.HasComponent<UnderConstruction>(plant));
        Assert.Equal(credits - 50, Credits);

        Construction.StartModify();
        StartedGame.Frames(2);
        var overlay = Construction.roomContentBuilder.Contents[plant].overlay;
        // Rotating decor mirrors it immediately, before any Ok.
        overlay.Rotate();
        Assert.True(Em.GetComponentData<RoomContent>(plant).IsMirrored);
        // Hovering the overlay makes the plant the target of the NextVariant input action
        // performed next.
        overlay.OnPointerEnter(null);
        GameManager.Input.Actions.Construction.NextVariant.Perform();
        Construction.statusPanel.OnOkButton();
        StartedGame.Frames(3);
        // The spawned object's name shows the plant was replaced by its next variant, the fern.
        Assert.StartsWith("PottedFern_Mono", GameManager.AssetManager.GetSpawnedObject(Em.GetComponentData<MonoPrefabState>(plant).SpawnIndex).gameObject.name);
        // Turning and changing the variant cost nothing beyond the first 50.
        Assert.Equal(credits - 50, Credits);
    }

    [Fact]
    public void AClickedPalletOpensItsFilterPanel()
    {
        StartedGame.NewGame();
        var pallet = Contents("StoragePallet")[0];
        var trigger = StartedGame.Trigger(pallet);

        trigger.OnClick();
        StartedGame.Frames(2);
        var panel = Object.FindObjectOfType<InventoryFilterPanel>();
        Assert.True(panel.IsVisible);
        Assert.Equal(pallet, panel.OwnerEntity);
        // The pallet's panel opens with the all group selected, meaning no filter.
        Assert.Contains(panel.contentLayout.GetComponentsInChildren<InventoryFilterElement>(), e => e.Data.group.groupType == InventoryFilterGroupType.all && e.IsSelected); // no filter: all goes in
        // Entity panels stay blocked while the filter panel is visible, and are unblocked a couple
        // of frames after it hides.
        Assert.True(GameManager.UIManager.BlockEntityPanels);
        panel.Hide();
        StartedGame.Frames(2);
        Assert.False(GameManager.UIManager.BlockEntityPanels);
    }
}
