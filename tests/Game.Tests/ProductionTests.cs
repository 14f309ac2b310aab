/*
 * Drives production machines through their player-facing panels and checks what the entity world
 * does with the orders. It covers bottler serial numbers, a cauldron brewing for a bottler that
 * crates into storage, and the order in which orders are worked. It also covers storage targets,
 * and grinders fed by a worker, a delivery bot or a loading pallet. Each test starts a new game,
 * builds with a Lua line, waits two frames, then reads entities through the default world's
 * EntityManager. Order opens a machine's panel through Open and picks an item, and AtFastSpeed
 * resumes time and fast-forwards. GrinderOrderedAMandrake and GrinderOutput chain these for the
 * grinder tests.
 */
using System.Linq;
using PixelCrushers.DialogueSystem;
using Unity.Entities;
using UnityEngine;
using Xunit;

/// <summary>
/// The Game collection keeps these tests from running in parallel with the other classes in it,
/// since all of them drive the one default world and the same UI objects.
/// </summary>
[Collection("Game")]
public class ProductionTests
{
    [Fact]
    public void ABottlerTakesOrdersWithTheirOwnSerialNumbers()
    {
        StartedGame.NewGame();
        // Designed returns the potion design whose Id identifies its product entity below.
        var potion = StorageTests.Designed("Tonic");
        Lua.Run("BuildContent(\"Bottler\", 12, -6)");
        StartedGame.Frames(2);
        var manager = World.DefaultGameObjectInjectionWorld.EntityManager;
        // The designed potion's entity is picked out by Id among player products; Single fails the
        // test unless exactly one matches.
        var potionEntity = manager.CreateEntityQuery(typeof(Potion), typeof(PlayerProduct)).ToEntityArray(Unity.Collections.Allocator.Temp).ToArray()
            .Single(e => manager.GetComponentData<Potion>(e).Id == potion.Id);
        // A new game already holds a cauldron, which has a Cooker component, so leaving Cookers
        // out picks the bottler; Single fails if any other machine with a production status
        // exists.
        var bottler = manager.CreateEntityQuery(typeof(Equipment.Machine), typeof(Equipment.ProductionStatus)).ToEntityArray(Unity.Collections.Allocator.Temp).ToArray()
            .Single(e => !manager.HasComponent<Equipment.Cooker>(e));

        var panel = Open(bottler);
        var selection = panel.GetComponent<SelectionPanel>();
        // The same potion is ordered twice, so the two orders differ only in their serial numbers.
        for (int i = 0; i < 2; i++)
        {
            selection.OnElementSelected(0, null); // the "add" element: the products to choose from
            selection.OnElementSelected(0, potionEntity);
        }
        // The orders are read straight after the selections with no frame in between, so the
        // selection itself fills the buffer.
        var orders = manager.GetBuffer<ProductionOrder>(bottler);
        Assert.Equal(2, orders.Length);
        Assert.NotEqual(orders[0].SerialNumber, orders[1].SerialNumber);
        panel.Hide();
    }

    [Fact]
    public void ACauldronBrewsTheScheduledPotionAndTheBottlerCratesItIntoStorage()
    {
        StartedGame.NewGame();
        var potion = StorageTests.Designed("Tonic");
        // One Mandrake and one Toadstool go into stock, worker Al is added, and the bottler is
        // built inside a StartBuild/EndBuild pair.
        Lua.Run("MakeIngredients(\"Mandrake\", \"\", 1) MakeIngredients(\"Toadstool\", \"\", 1) AddWorker(\"Al\", \"Worker Ash\", {1, 0, 1, 1, 0, 0}) StartBuild() BuildContent(\"Bottler\", 12, -6) EndBuild()");
        StartedGame.Frames(2);
        var manager = World.DefaultGameObjectInjectionWorld.EntityManager;
        // GetSingletonEntity needs exactly one player potion, the one just designed.
        var potionEntity = manager.CreateEntityQuery(typeof(Potion), typeof(PlayerProduct)).GetSingletonEntity();
        var cauldron = manager.CreateEntityQuery(typeof(Equipment.Cooker)).GetSingletonEntity();

        var panel = Order(cauldron, potionEntity); // a cooker's order goes through its schematic
        // The visible schematic panel is the one Order opened for the cooker; until it is accepted
        // the order is not in the cauldron's buffer, which the next assertion checks at index 0.
        Object.FindObjectsOfType<ProductionSchematicPanel>().Single(p => p.IsVisible).OnAcceptButton();
        panel.Hide();
        Assert.Equal(potionEntity, manager.GetBuffer<ProductionOrder>(cauldron)[0].Product);
        var timePanel = AtFastSpeed();
        StartedGame.FramesUntil(() => StorageTests.InStorage(potion.Id) > 0, 900); // brewed, bottled and carried back
        // The Mandrake stock falling to zero shows that the brew drew its ingredient from storage.
        Assert.Equal(0, StorageTests.InStorage(Database.GetItem<Database.Ingredient>("Mandrake").Id));
        var ledger = manager.CreateEntityQuery(typeof(Ledger)).GetSingletonEntity();
        // The ledger is a singleton entity; its Transaction buffer must hold a Production entry
        // with negative Credits.
        Assert.Contains(manager.GetBuffer<Ledger.Transaction>(ledger).AsNativeArray().ToArray(), t => t.Type == Ledger.TransactionType.Production && t.Credits < 0); // the bottle's cost
        timePanel.OnNormalSpeedButton();
    }

    // A new cauldron works its orders in the order they were given: the first, whose ingredients are in stock, before the
    // second, whose Sage is missing.
    [Fact]
    public void ANewCauldronWorksItsFirstOrderFirst()
    {
        StartedGame.NewGame();
        var tonic = StorageTests.Designed("Hearth Tonic");
        StartedGame.Frames(30); // the alchemy view closes
        var ward = StorageTests.Designed("Ward", "Sage", "Garlic");
        // The stock holds Mandrake and Toadstool but no Sage, so only the first order can be
        // supplied.
        Lua.Run("MakeIngredients(\"Mandrake\", \"\", 1) MakeIngredients(\"Toadstool\", \"\", 1) AddWorker(\"Al\", \"Worker Ash\", {1, 0, 1, 1, 0, 0})");
        StartedGame.Frames(2);
        var manager = World.DefaultGameObjectInjectionWorld.EntityManager;
        var cauldron = manager.CreateEntityQuery(typeof(Equipment.Cooker)).GetSingletonEntity();
        var potions = manager.CreateEntityQuery(typeof(Potion), typeof(PlayerProduct)).ToEntityArray(Unity.Collections.Allocator.Temp).ToArray();
        // Time is paused while both orders are placed, so the cauldron cannot start on the first
        // before the second is queued.
        var timePanel = Object.FindObjectOfType<TimePanel>();
        timePanel.OnPauseButton();
        StartedGame.Frames(2);
        // Any error or exception logged while the two orders are placed fails the test.
        Assert.Empty(QuestTests.ErrorsLogged(() =>
        {
            foreach (var potion in new[] { tonic, ward })
            {
                var panel = Order(cauldron, potions.Single(e => manager.GetComponentData<Potion>(e).Id == potion.Id));
                Object.FindObjectsOfType<ProductionSchematicPanel>().Single(p => p.IsVisible).OnAcceptButton();
                panel.Hide();
                StartedGame.Trigger(cauldron).OnHover(false); // the mouse leaves the cauldron
                StartedGame.Frames(2);
            }
        }));
        // The pause button pressed a second time lets time run, which the wait below needs.
        timePanel.OnPauseButton();
        StartedGame.FramesUntil(() => manager.GetComponentData<Equipment.ProductionStatus>(cauldron).State == Equipment.ProductionState.Working, 60);
        // The active serial number must be the one at index 0 of the buffer, the tonic's, though
        // the ward's order follows it.
        Assert.Equal(manager.GetBuffer<ProductionOrder>(cauldron)[0].SerialNumber, manager.GetComponentData<Equipment.ProductionStatus>(cauldron).ActiveOrderSerialNumber);
        StartedGame.FramesUntil(() => StorageTests.InStorage(Database.GetItem<Database.Ingredient>("Mandrake").Id) == 0, 1800); // Al carries the tonic's Mandrake to the cauldron
    }

    [Fact]
    public void AStorageTargetSetInItsDialogThatStorageHoldsBlocksTheBottler()
    {
        StartedGame.NewGame();
        var potion = StorageTests.Designed("Tonic");
        // One Tonic is made at once, so a storage target of 1 is already met when the bottler
        // starts.
        Lua.Run("BuildContent(\"Bottler\", 12, -6) MakePotions(\"Tonic\", 1)");
        StartedGame.Frames(2);
        var manager = World.DefaultGameObjectInjectionWorld.EntityManager;
        var bottler = manager.CreateEntityQuery(typeof(Equipment.Bottler)).GetSingletonEntity();
        var panel = Order(bottler, manager.CreateEntityQuery(typeof(Potion), typeof(PlayerProduct)).GetSingletonEntity());
        var selection = panel.GetComponent<SelectionPanel>();

        ((ProductionListElement)selection.GetElement(0).Element).storageTargetButton.button.onClick.Invoke();
        var dialog = GameManager.UIManager.modalDialogCanvas.GetComponentInChildren<StorageTargetDialog>();
        // The dialog opens on the economy config's default potion target.
        Assert.Equal(GameManager.Config.economy.defaultPotionStorageTarget.ToString(), dialog.number.text);
        // The decrease button is pressed until the field reads "1".
        while (dialog.number.text != "1")
            dialog.OnDecreaseButton();
        dialog.OnAcceptButton();
        // A one-potion crate of the Tonic reports the target of 1, so the accepted value is kept
        // per potion crate and not only in the dialog.
        var crate = InventoryUnit.MakeItem(potion.Id, 1, InventoryItemType.Potion);
        crate.IsCrate = true;
        Assert.Equal(1, StorageTarget.GetTarget(crate));
        panel.Hide();
        // With one Tonic stored against a target of 1, the bottler must reach StorageBlocked
        // within 60 frames.
        StartedGame.FramesUntil(() => manager.GetComponentData<Equipment.ProductionStatus>(bottler).State == Equipment.ProductionState.StorageBlocked, 60);
    }

    [Fact]
    public void AHubsDeliveryBotCarriesTheGrindersIngredientIn()
    {
        // Gus only operates machines: he has no Greasing to carry
        var grinder = GrinderOrderedAMandrake("MakeIngredients(\"Mandrake\", \"\", 1) AddWorker(\"Gus\", \"Worker Ash\", {0, 1, 0, 0, 0, 0}) StartBuild() BuildContent(\"DeliveryBotHub\", -2, -6) BuildContent(\"Grinder\", 12, -6) EndBuild()");
        var manager = World.DefaultGameObjectInjectionWorld.EntityManager;
        var bot = manager.CreateEntityQuery(typeof(DeliveryBot)).GetSingletonEntity(); // made by the hub
        var mandrake = Database.GetItem<Database.Ingredient>("Mandrake").Id;
        // The bot's inventory is the entity named in its NPC.State; the wait ends once the bot
        // holds something, the Mandrake it picked up.
        StartedGame.FramesUntil(() => manager.GetBuffer<InventoryUnit>(manager.GetComponentData<NPC.State>(bot).Inventory).Length > 0, 120);
        var output = manager.GetComponentData<Equipment.Machine>(grinder).OutputInventory;
        // Up to 1200 more frames for the ground result to appear in the grinder's output.
        StartedGame.FramesUntil(() => manager.GetBuffer<InventoryUnit>(output).Length > 0, 1200);
        Assert.Equal(mandrake, manager.GetBuffer<InventoryUnit>(output)[0].ItemId); // carried in by the bot, ground by Gus
        // The warehouse Mandrake is gone, so the bot's load came from storage.
        Assert.Equal(0, StorageTests.InStorage(mandrake));
        Object.FindObjectOfType<TimePanel>().OnNormalSpeedButton();
    }

    [Fact]
    public void ALoadingPalletBesideTheGrinderFeedsItsOrderWithNoWorker()
    {
        StartedGame.NewGame();
        // No worker is added: only the pallet can feed the grinder.
        Lua.Run("StartBuild() BuildContent(\"Grinder\", 12, -6) BuildContent(\"LoadingPallet\", 14, -6) EndBuild()");
        StartedGame.Frames(2);
        var manager = World.DefaultGameObjectInjectionWorld.EntityManager;
        var pallet = manager.CreateEntityQuery(typeof(LoadingPallet)).GetSingletonEntity();
        var grinder = manager.GetBuffer<ConnectedMachine>(pallet)[0].Machine; // the machine beside it
        // An empty BitField32 sets no process bits: a raw Mandrake, the same unit the grinder is
        // then ordered to grind.
        var mandrake = InventoryUnit.MakeIngredient(Database.GetItem<Database.Ingredient>("Mandrake").Id, new Unity.Collections.BitField32(0));
        var held = manager.GetComponentData<Storage.StorageUnit>(pallet).Inventory;
        Inventory.AddItems(manager, held, mandrake, 1); // what a worker's delivery does

        // The order is placed and its panel closed at once; the assertions that follow need no
        // panel.
        Order(grinder, mandrake).Hide();
        Object.FindObjectOfType<TimePanel>().OnNormalSpeedButton(); // time runs again after the building
        var input = manager.GetComponentData<Equipment.Machine>(grinder).InputInventory;
        // The Length check comes first so that the first slot is read only when the buffer has
        // one.
        StartedGame.FramesUntil(() => manager.GetBuffer<InventoryUnit>(input).Length > 0 && manager.GetBuffer<InventoryUnit>(input)[0].StackCount > 0, 30);
        Assert.Equal(mandrake.ItemId, manager.GetBuffer<InventoryUnit>(input)[0].ItemId);
        // The pallet's buffer has no slot left at all, not merely an empty stack.
        Assert.Equal(0, manager.GetBuffer<InventoryUnit>(held).Length);
    }

    [Fact]
    public void AGrinderWhoseOutputSlotsAreFullIsOutputBlocked()
    {
        StartedGame.NewGame();
        // Gus operates machines and carries nothing; the loading pallet feeds the grinder but takes no processed herbs from it
        Lua.Run("AddWorker(\"Gus\", \"Worker Ash\", {0, 1, 0, 0, 0, 0}) StartBuild() BuildContent(\"Grinder\", 12, -6) BuildContent(\"LoadingPallet\", 14, -6) EndBuild()");
        StartedGame.Frames(2);
        var manager = World.DefaultGameObjectInjectionWorld.EntityManager;
        var pallet = manager.CreateEntityQuery(typeof(LoadingPallet)).GetSingletonEntity();
        var grinder = manager.GetBuffer<ConnectedMachine>(pallet)[0].Machine;
        // The pallet's spawned view is found through its SpawnIndex; clicking its popup trigger
        // opens its inventory filter panel.
        var view = GameManager.AssetManager.GetSpawnedObject(manager.GetComponentData<MonoPrefabState>(pallet).SpawnIndex).gameObject;
        view.GetComponent<MonoPrefabPopupTrigger>().OnClick();
        // herbs is the group of Mandrake; the element for its processed form is deselected below.
        var herbs = Database.GetIngredientGroup(Database.GetItem<Database.Ingredient>("Mandrake").Id);
        var filter = Object.FindObjectOfType<InventoryFilterPanel>();
        filter.contentLayout.GetComponentsInChildren<InventoryFilterElement>()
            .Single(e => e.Data.group.id == herbs && e.Data.group.groupType == InventoryFilterGroupType.processed).OnSelectionButtonClick(false);
        filter.Hide();

        var mandrake = InventoryUnit.MakeIngredient(Database.GetItem<Database.Ingredient>("Mandrake").Id, new Unity.Collections.BitField32(0));
        Inventory.AddItems(manager, manager.GetComponentData<Storage.StorageUnit>(pallet).Inventory, mandrake, 1);
        var output = manager.GetComponentData<Equipment.Machine>(grinder).OutputInventory;
        // A Sage with SplitLeft set is a processed herb that the grinder's result cannot stack
        // with.
        var sage = InventoryUnit.MakeIngredient(Database.GetItem<Database.Ingredient>("Sage").Id, new[] { IngredientProcessResult.SplitLeft });
        // One split-left Sage is added MaxSlots times, so the output is filled before the grinder
        // has anything to put there.
        for (int i = 0; i < manager.GetComponentData<Inventory.InventoryHolder>(output).MaxSlots; i++)
            Inventory.AddItems(manager, output, sage, 1);
        Lua.Run("MakeIngredients(\"Toadstool\", \"\", 1000) MakeIngredients(\"Puffball\", \"\", 1000)"); // and the warehouse has no room for it

        Order(grinder, mandrake).Hide();
        var timePanel = AtFastSpeed();
        // The wait ends when the grinder gains an OutputBlocked component, up to 900 frames at
        // fast speed.
        StartedGame.FramesUntil(() => manager.HasComponent<Equipment.OutputBlocked>(grinder), 900);
        // The blocked result is the ground Mandrake: its pending processes carry SplitTop.
        Assert.True(manager.GetComponentData<Equipment.OutputBlocked>(grinder).PendingResult.Processes.IsSet((int)IngredientProcessResult.SplitTop));
        timePanel.OnNormalSpeedButton();
    }

    // The machine's production panel as its player uses it: the "add" element, then the item chosen from its list.
    internal static ProductionPanel Order(Entity machine, object item)
    {
        var panel = Open(machine);
        var selection = panel.GetComponent<SelectionPanel>();
        selection.OnElementSelected(0, null);
        // item is whatever the chosen list holds: callers pass a product Entity for potions and an
        // InventoryUnit for ingredients.
        selection.OnElementSelected(0, item);
        return panel;
    }

    // Time runs again after the building, then the fast-forward button twice: 4X.
    internal static TimePanel AtFastSpeed()
    {
        var timePanel = Object.FindObjectOfType<TimePanel>();
        timePanel.OnNormalSpeedButton();
        StartedGame.Frames(2);
        timePanel.OnFastForwardButton();
        StartedGame.Frames(2);
        timePanel.OnFastForwardButton();
        return timePanel;
    }

    // The machine hovered shows its equipment panel, whose click opens its production panel.
    static ProductionPanel Open(Entity machine)
    {
        StartedGame.Hover<EquipmentPanel>(machine).OnClick();
        // The panel returned is the ProductionPanel the click just showed; the callers rely on it
        // being the only one open.
        return Object.FindObjectOfType<ProductionPanel>();
    }

    [Fact]
    public void AGrinderOrderIsDeliveredByAWorkerAndProcessed()
    {
        // GrinderOutput returns once the output holds the ground Mandrake and reports whether the
        // grinder ever asked for its operator.
        var output = GrinderOutput(out var calledOperator);
        var manager = World.DefaultGameObjectInjectionWorld.EntityManager;
        var mandrake = Database.GetItem<Database.Ingredient>("Mandrake").Id;
        Assert.True(calledOperator); // the machine called for its operator once the mandrake was in (Gus has Machinery 1)
        Assert.Equal(mandrake, manager.GetBuffer<InventoryUnit>(output)[0].ItemId); // carried from the warehouse
        Assert.Equal(0, StorageTests.InStorage(mandrake));
        // The ground Mandrake in the output carries SplitTop, the process a grinder applies.
        Assert.True(manager.GetBuffer<InventoryUnit>(output)[0].Processes.IsSet((int)IngredientProcessResult.SplitTop));
        StartedGame.FramesUntil(() => StorageTests.InStorage(mandrake) == 1, 600); // and the result carried back
        Object.FindObjectOfType<TimePanel>().OnNormalSpeedButton();
    }

    [Fact]
    public void AnOutputCarriedToAWarehouseThatFilledMeanwhileIsNotDelivered()
    {
        var output = GrinderOutput(out _);
        var manager = World.DefaultGameObjectInjectionWorld.EntityManager;
        var mandrake = Database.GetItem<Database.Ingredient>("Mandrake").Id;
        // Waits until every stack in the output is zero, up to 600 frames.
        StartedGame.FramesUntil(() => manager.GetBuffer<InventoryUnit>(output).AsNativeArray().ToArray().All(u => u.StackCount == 0), 600); // Gus takes it
        // A thousand each of Toadstool, Sage and Puffball fill the warehouse while Gus carries the
        // Mandrake.
        Lua.Run("for _, name in ipairs({\"Toadstool\", \"Sage\", \"Puffball\"}) do MakeIngredients(name, \"\", 1000) end");
        // no inventory with space: the delivery is cancelled and Gus puts the mandrake back where he took it
        StartedGame.FramesUntil(() => manager.GetBuffer<InventoryUnit>(output).AsNativeArray().ToArray().Any(u => u.ItemId == mandrake && u.StackCount == 1), 600);
        // The Mandrake never reached storage: it is back in the output.
        Assert.Equal(0, StorageTests.InStorage(mandrake));
        Object.FindObjectOfType<TimePanel>().OnNormalSpeedButton();
    }

    // The ground Mandrake is carried to the pallet that already holds a top half, not to the new empty pallet.
    [Fact]
    public void AGroundHerbIsCarriedToThePalletThatHoldsItsKind()
    {
        // The whole test runs inside ErrorsLogged, so an error logged anywhere in it fails the
        // final assertion.
        var errors = QuestTests.ErrorsLogged(() =>
        {
            // Stock is one raw Mandrake and one Mandrake already split to a top half, and a new
            // empty StoragePallet is built beside the warehouse.
            GrinderOrderedAMandrake("MakeIngredients(\"Mandrake\", \"\", 1) MakeIngredients(\"Mandrake\", \"TopHalf\", 1) AddWorker(\"Gus\", \"Worker Ash\", {0, 1, 0, 1, 1, 0}) StartBuild() BuildContent(\"Grinder\", 12, -6) BuildContent(\"StoragePallet\", -2, -6) EndBuild()");
            var manager = World.DefaultGameObjectInjectionWorld.EntityManager;
            // top is a Mandrake with SplitTop set, the form in which the grinder returns the raw
            // one.
            var top = InventoryUnit.MakeIngredient(Database.GetItem<Database.Ingredient>("Mandrake").Id, new[] { IngredientProcessResult.SplitTop });
            var warehouse = manager.CreateEntityQuery(typeof(Inventory.WarehouseInventory)).ToEntityArray(Unity.Collections.Allocator.Temp).ToArray();
            // Sums the stack counts of units equal to top in one inventory, over every slot.
            int TopHalves(Entity inventory) => manager.GetBuffer<InventoryUnit>(inventory).AsNativeArray().ToArray().Where(u => u.Equals(top)).Sum(u => u.StackCount);
            // holder is the one warehouse inventory holding the stocked top half; Single fails if
            // none or more than one does.
            var holder = warehouse.Single(i => TopHalves(i) == 1);
            // The total reaches 2 once the ground Mandrake is stored anywhere, within 2700 frames.
            StartedGame.FramesUntil(() => warehouse.Sum(TopHalves) == 2, 2700); // ground by Gus and carried back
            // Both halves must be in holder: 1 before plus 1 ground gives 2, while the new pallet
            // still has 0.
            Assert.Equal(2, TopHalves(holder));
            Object.FindObjectOfType<TimePanel>().OnNormalSpeedButton();
        });
        Assert.Empty(errors);
    }

    // A grinder ordered to split a Mandrake from the warehouse, with Gus to carry and operate, at fast speed until its
    // output holds the result.
    static Entity GrinderOutput(out bool calledOperator)
    {
        var grinder = GrinderOrderedAMandrake("MakeIngredients(\"Mandrake\", \"\", 1) AddWorker(\"Gus\", \"Worker Ash\", {0, 1, 0, 1, 1, 0}) StartBuild() BuildContent(\"Grinder\", 12, -6) EndBuild()");
        var manager = World.DefaultGameObjectInjectionWorld.EntityManager;
        var output = manager.GetComponentData<Equipment.Machine>(grinder).OutputInventory;
        bool called = false;
        // called is ORed each frame, so a NeedsOperator component that appears and is removed
        // before the output fills still counts; the && then waits for the output.
        StartedGame.FramesUntil(() => (called |= manager.HasComponent<Equipment.NeedsOperator>(grinder)) && manager.GetBuffer<InventoryUnit>(output).Length > 0, 2100);
        calledOperator = called;
        return output;
    }

    // A new game set up by the Lua line, its grinder ordered in its panel to split a Mandrake, and time at fast speed.
    static Entity GrinderOrderedAMandrake(string setup)
    {
        StartedGame.NewGame();
        Lua.Run(setup);
        StartedGame.Frames(2);
        var manager = World.DefaultGameObjectInjectionWorld.EntityManager;
        // As in the bottler tests, excluding the Cooker leaves the one non-cauldron machine, here
        // the grinder.
        var grinder = manager.CreateEntityQuery(typeof(Equipment.Machine), typeof(Equipment.ProductionStatus)).ToEntityArray(Unity.Collections.Allocator.Temp).ToArray()
            .Single(e => !manager.HasComponent<Equipment.Cooker>(e));
        // An empty BitField32 sets no process bits, so the order is for a raw Mandrake.
        Order(grinder, InventoryUnit.MakeIngredient(Database.GetItem<Database.Ingredient>("Mandrake").Id, new Unity.Collections.BitField32(0))).Hide();
        AtFastSpeed();
        return grinder;
    }
}
