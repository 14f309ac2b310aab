using System.Linq;
using PixelCrushers.DialogueSystem;
using Unity.Entities;
using Xunit;

/// <summary>
/// All classes in the "Game" collection run one after another, never in parallel, because they
/// drive the same default world and game manager.
/// </summary>
[Collection("Game")]
public class StorageTests
{
    // The units (counted by amount) of one item that the storages hold.
    internal static int InStorage(System.Guid item)
    {
        var manager = World.DefaultGameObjectInjectionWorld.EntityManager;
        // Every storage is taken from its StorageUnit, so the count covers pallets, cabinets and
        // portal pallets alike.
        var storages = manager.CreateEntityQuery(typeof(Storage.StorageUnit)).ToComponentDataArray<Storage.StorageUnit>(Unity.Collections.Allocator.Temp);
        return storages.ToArray().Sum(s => manager.GetBuffer<InventoryUnit>(s.Inventory).ToNativeArray(Unity.Collections.Allocator.Temp).ToArray().Count(u => u.ItemId == item));
    }

    [Fact]
    public void LuaMakesIngredientsAndPotionsInTheWarehouse()
    {
        StartedGame.NewGame();
        // The serial number is read before anything is made, so the rise can be measured.
        var serial = GameManager.Instance.GetGameState().SerialNumber;
        Lua.Run("MakeIngredients(\"Mandrake\", \"\", 3)");
        // Two frames let the systems put the made units into a storage before they are counted.
        StartedGame.Frames(2);
        Assert.Equal(3, InStorage(Database.GetItem<Database.Ingredient>("Mandrake").Id));
        // Each unit made takes its own serial number, so three made leaves the serial three
        // higher.
        Assert.Equal(serial + 3, GameManager.Instance.GetGameState().SerialNumber);

        // The potion has to be designed before MakePotions can make it by name.
        var potion = Designed("Vigor");
        Lua.Run("MakePotions(\"Vigor\", 2)");
        StartedGame.Frames(2);
        Assert.Equal(2, InStorage(potion.Id));
    }

    [Fact]
    public void APortalPalletSendsWhatItHoldsToItsReceiver()
    {
        StartedGame.NewGame();
        // Sender and receiver go up in one build, and five frames let both come into being.
        Lua.Run("StartBuild() BuildContent(\"PortalPalletSender\", 12, -6) BuildContent(\"PortalPalletReceiver\", -2, -6) EndBuild()");
        StartedGame.Frames(5);
        var manager = World.DefaultGameObjectInjectionWorld.EntityManager;
        // GetSingletonEntity throws unless the build made exactly one entity of each kind.
        var sender = manager.GetComponentData<Storage.StorageUnit>(manager.CreateEntityQuery(typeof(PortalPalletSender)).GetSingletonEntity()).Inventory;
        var receiver = manager.GetComponentData<Storage.StorageUnit>(manager.CreateEntityQuery(typeof(PortalPalletReceiver)).GetSingletonEntity()).Inventory;
        Assert.Equal(4, manager.GetComponentData<Inventory.InventoryHolder>(receiver).MaxSlots); // the receiver's fixed capacity

        var mandrake = Database.GetItem<Database.Ingredient>("Mandrake").Id;
        // The item goes straight into the sender's inventory, with no worker walking it there.
        Inventory.AddItems(manager, sender, InventoryUnit.MakeIngredient(mandrake, new Unity.Collections.BitField32(0)), 1); // what a worker's delivery does
        StartedGame.Frames(3);
        // Within three frames the sender has emptied into its receiver.
        Assert.Equal(0, manager.GetBuffer<InventoryUnit>(sender).Length);
        Assert.Equal(mandrake, manager.GetBuffer<InventoryUnit>(receiver)[0].ItemId);
    }

    [Fact]
    public void AnIngredientGroupDeniedInAPalletsFilterIsMovedToAnotherPallet()
    {
        StartedGame.NewGame();
        Lua.Run("MakeIngredients(\"Mandrake\", \"\", 1) StartBuild() BuildContent(\"StoragePallet\", -2, -6) EndBuild()");
        StartedGame.Frames(5);
        var manager = World.DefaultGameObjectInjectionWorld.EntityManager;
        // This holds the starting pallet and the one just built, and the Single calls below throw
        // if there are more.
        var pallets = manager.CreateEntityQuery(typeof(Storage.StorageUnit), typeof(Storage.Pallet)).ToEntityArray(Unity.Collections.Allocator.Temp).ToArray();
        DynamicBuffer<InventoryUnit> Units(Entity pallet) => manager.GetBuffer<InventoryUnit>(manager.GetComponentData<Storage.StorageUnit>(pallet).Inventory);
        // Only the pallet with the made Mandrake holds one unit; the built one is empty.
        var first = pallets.Single(p => Units(p).Length == 1);
        var other = pallets.Single(p => p != first);

        // The pallet's view is found through its spawn index so it can be clicked like a player
        // would.
        var view = GameManager.AssetManager.GetSpawnedObject(manager.GetComponentData<MonoPrefabState>(first).SpawnIndex).gameObject;
        view.GetComponent<MonoPrefabPopupTrigger>().OnClick(); // the pallet clicked
        var panel = UnityEngine.Object.FindObjectOfType<InventoryFilterPanel>();
        var herbs = Database.GetIngredientGroup(Database.GetItem<Database.Ingredient>("Mandrake").Id);
        panel.contentLayout.GetComponentsInChildren<InventoryFilterElement>()
            .Single(e => e.Data.group.id == herbs && e.Data.group.groupType == InventoryFilterGroupType.raw).OnSelectionButtonClick(false);
        StartedGame.FramesUntil(() => Units(first).Length == 0, 60); // the mover's round comes every 30 frames
        Assert.Equal(Database.GetItem<Database.Ingredient>("Mandrake").Id, Units(other)[0].ItemId);
        // The panel is hidden so the next test does not start with it open.
        panel.Hide();
    }

    [Fact]
    public void AStockpiledPotionIsNoLongerCarriedToTheShop()
    {
        StartedGame.NewGame();
        var potion = Designed("Vigor");
        Lua.Run("MakePotions(\"Vigor\", 1)");
        // Once the cabinet is set to sell Vigor, the made potion should get a delivery order to
        // its shelf.
        var cabinet = SellingTests.Cabinet();
        SellingTests.ChoosePotion(cabinet, "Vigor").Hide();
        var manager = World.DefaultGameObjectInjectionWorld.EntityManager;
        var shelf = manager.GetComponentData<Storage.StorageUnit>(cabinet).Inventory;
        // A restock is a DeliverItems order for this potion whose target is the cabinet's own
        // inventory.
        bool Restocking() => manager.GetBuffer<WorkOrderEntry>(GameManager.Singletons.GetEntity<WorkOrderList>()).AsNativeArray().ToArray()
            .Any(o => o.Type == WorkOrder.OrderType.DeliverItems && o.Item.ItemId == potion.Id && o.TargetInventory == shelf);
        StartedGame.FramesUntil(Restocking, 120); // no worker takes it up

        GameManager.Input.Actions.MainView.LedgerProducts.Perform();
        StartedGame.Frames(2);
        var page = GameManager.UIManager.ledgerPanel.productsPanel;
        // The stockpile button is on the ledger's products row titled with the potion's name.
        page.ElementManager.contentLayout.GetComponentsInChildren<LedgerProductsElement>().Single(e => e.title.text == "Vigor").OnStockpileButton(true);
        StartedGame.Frames(60);
        // Sixty frames after stockpiling, no delivery order to the shelf is left.
        Assert.False(Restocking());
        GameManager.UIManager.OnLedgerButton();
    }

    // A potion designed as its player does (Mandrake and Toadstool: a Potion of Vitality, or the given ingredients), named and confirmed.
    internal static Potion Designed(string name, params string[] ingredients)
    {
        var view = GameManager.UIManager.alchemyView;
        GameManager.UIManager.OnAlchemyButton();
        StartedGame.Frames(2);
        // With no ingredients given, Mandrake and Toadstool are dropped.
        foreach (var ingredient in ingredients.Length > 0 ? ingredients : new[] { "Mandrake", "Toadstool" })
            AlchemyTests.Drop(view, ingredient);
        Assert.True(view.finishButton.interactable); // the cauldron's rules allow it
        view.OnFinishRecipe();
        view.productView.potionNameInput.text = name;
        view.productView.OnFinishButton();
        view.productView.confirmDialog.OnConfirmButton();
        // Two frames let the confirmed design become a Potion entity.
        StartedGame.Frames(2);
        var manager = World.DefaultGameObjectInjectionWorld.EntityManager;
        var potions = manager.CreateEntityQuery(typeof(Potion), typeof(PlayerProduct)).ToComponentDataArray<Potion>(Unity.Collections.Allocator.Temp);
        // Single throws if two player products share the name, so use each name once per new game.
        return potions.ToArray().Single(p => p.Name.ToString() == name);
    }
}
