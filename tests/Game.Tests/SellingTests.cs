using System.Linq;
using Unity.Collections;
using Unity.Entities;
using UnityEngine;
using Xunit;

[Collection("Game")]
public class SellingTests
{
    static EntityManager Em => World.DefaultGameObjectInjectionWorld.EntityManager;

    internal static Entity Cabinet() => Em.CreateEntityQuery(typeof(RoomContent), typeof(EntityPrefab)).ToEntityArray(Allocator.Temp).ToArray()
        .Single(e => Em.GetComponentData<EntityPrefab>(e).PrefabName.ToString() == "ShopCabinet");

    static int Stocked(Entity cabinet)
    {
        var units = Em.GetBuffer<InventoryUnit>(Em.GetComponentData<Storage.StorageUnit>(cabinet).Inventory);
        return units.Length == 0 ? 0 : units[0].StackCount;
    }

    // The cabinet hovered shows its panel; its select button opens the potion picker, whose element is clicked.
    internal static CabinetPanel ChoosePotion(Entity cabinet, string potionName)
    {
        var panel = StartedGame.Hover<CabinetPanel>(cabinet);
        ChooseAgain(panel, potionName);
        return panel;
    }

    static void ChooseAgain(CabinetPanel panel, string potionName)
    {
        panel.OnButtonClicked();
        var picker = Object.FindObjectOfType<CabinetPotionPicker>();
        picker.GetComponentsInChildren<CabinetListElement>().Single(e => e.productName.text == potionName).button.onClick.Invoke();
    }

    static WorkOrderEntry[] Deliveries(Entity cabinet) =>
        Em.GetBuffer<WorkOrderEntry>(GameManager.Singletons.GetEntity<WorkOrderList>()).AsNativeArray().ToArray()
            .Where(o => o.Type == WorkOrder.OrderType.DeliverItems && o.TargetInventory == Em.GetComponentData<Storage.StorageUnit>(cabinet).Inventory).ToArray();

    static Entity LedgerEntity => Em.CreateEntityQuery(typeof(Ledger)).GetSingletonEntity();

    static CustomerRecord[] Records() => Em.GetBuffer<CustomerRecord>(LedgerEntity).AsNativeArray().ToArray();

    static Ledger.Transaction[] Sales() => Em.GetBuffer<Ledger.Transaction>(LedgerEntity).AsNativeArray().ToArray()
        .Where(t => t.Type == Ledger.TransactionType.Sales).ToArray();

    static System.Guid Townsfolk => Database.GetItem<Database.CustomerGroup>("Townsfolk").Id;

    static float TownsfolkFame() =>
        Em.GetBuffer<ClientGroup>(GameManager.Instance.GetGameStateEntity()).AsNativeArray().ToArray().Single(g => g.CustomerGroupId == Townsfolk).Fame;

    [Fact]
    public void AChosenPotionIsStockedByAWorkerBoughtByACustomerAndPaidForAtTheRegister()
    {
        StartedGame.NewGame();
        var potion = StorageTests.Designed("Vigor");
        PixelCrushers.DialogueSystem.Lua.Run("MakePotions(\"Vigor\", 5)");
        var cabinet = Cabinet();
        var panel = ChoosePotion(cabinet, "Vigor");
        StartedGame.Frames(2);
        Assert.Equal(potion.Id, Em.GetBuffer<InventoryUnit>(Em.GetComponentData<Storage.StorageUnit>(cabinet).Inventory)[0].ItemId);
        PixelCrushers.DialogueSystem.Lua.Run("AddWorker(\"Bob\")");
        PixelCrushers.DialogueSystem.Lua.Run("AddWorker(\"Sue\", \"Worker Ash\", {1, 1, 5, 1, 1, 1})"); // a sales worker for the register
        StartedGame.FramesUntil(() => Stocked(cabinet) > 0, 1500);

        var stocked = Stocked(cabinet);

        // choosing the potion already stocked again changes nothing: no switch dialog (it would pause), the stock stays
        ChooseAgain(panel, "Vigor");
        Assert.False(GameManager.UIManager.confirmDialog.gameObject.activeSelf);
        Assert.Equal(stocked, Stocked(cabinet));

        // a customer takes one from the cabinet and pays at the register that Sue operates: credits once more, the sale booked
        var (credits, fame) = (0, 0f);
        StartedGame.FramesUntil(() =>
        {
            var paid = Records().Any(r => r.Type == CustomerRecord.EventType.Purchase);
            (credits, fame) = paid ? (credits, fame) : (GameManager.Instance.GetGameState().Credits, TownsfolkFame());
            return paid;
        }, 4000);
        var sale = Assert.Single(Sales());
        Assert.Equal(potion.Id, sale.DatabaseId);
        Assert.Equal(1, sale.Amount);
        Assert.Equal(Potion.GetPrice(Inventory.Database.GetUnit(potion.Id).entity), sale.Credits);
        StartedGame.Frames(2);
        Assert.Equal(credits + sale.Credits, GameManager.Instance.GetGameState().Credits);
        Assert.Equal(sale.Credits, PixelCrushers.DialogueSystem.Lua.Run("return GetTotalPotionSales()").asInt);
        Assert.Equal(1, PixelCrushers.DialogueSystem.Lua.Run("return GetTotalPotionUnitSales()").asInt);

        var (points, chance) = (0f, GameManager.Config.customers.customerDrinkAnimationChance);
        GameManager.Config.customers.customerDrinkAnimationChance = 1; // the buyer surely drinks on the way out
        try
        {
            StartedGame.FramesUntil(() =>
            {
                var left = Records().Any(r => r.Type == CustomerRecord.EventType.Exit && (r.Mood & Customer.Mood.MadeAPurchase) != 0);
                points = left ? points : GameManager.Instance.GetGameState().TycoonPoints;
                return left;
            }, 2000);
        }
        finally
        {
            GameManager.Config.customers.customerDrinkAnimationChance = chance;
        }

        // the customer leaves happy: the day's happy-customer tycoon point; the sale's fame with the buyer's group
        var state = GameManager.Instance.GetGameStateEntity();
        var bonus = GameManager.Config.resources.happyCustomerTycoonPointsBonus;
        Assert.Equal(bonus, Assert.Single(Em.GetBuffer<RecentHappyCustomer>(state).AsNativeArray().ToArray()).TPBonus);
        Assert.InRange(GameManager.Instance.GetGameState().TycoonPoints - points, bonus, bonus + 0.01f); // and a frame's daily points
        var saleFame = Assert.Single(Em.GetBuffer<FameEntry>(state).AsNativeArray().ToArray(), f => f.Type == FameType.Sales);
        Assert.Equal((Townsfolk, potion.Id), (saleFame.CustomerGroupId, saleFame.ItemId));
        Assert.Equal(fame + GameManager.Config.fame.potionSaleFameBonus / 100f, TownsfolkFame(), 3);

        // on the way out the buyer drinks the potion (its recipe's drink animation), leaving once, then walks off
        var drinks = Em.CreateEntityQuery(typeof(CustomerTaskDrinkPotion));
        StartedGame.Frames(2);
        var drink = Assert.Single(drinks.ToComponentDataArray<CustomerTaskDrinkPotion>(Allocator.Temp).ToArray());
        Assert.Equal((potion.Id, CustomerTaskDrinkPotion.TaskState.Drink, "Drink"), (drink.ProductId, drink.State, drink.DrinkAnimation.ToString()));
        Assert.Single(Records(), r => r.Type == CustomerRecord.EventType.Exit && (r.Mood & Customer.Mood.MadeAPurchase) != 0);
        StartedGame.FramesUntil(() => drinks.CalculateEntityCount() == 0, 600);

        // the first sale started Vigor's launch marketing: its Lua start script's result reported
        var launch = Em.CreateEntityQuery(typeof(LaunchMarketing), typeof(MarketingCampaign)).ToEntityArray(Allocator.Temp).ToArray()
            .Single(e => Em.GetComponentData<LaunchMarketing>(e).ProductId == potion.Id);
        Assert.Equal(MarketingCampaign.CampaignState.ActiveReported, Em.GetComponentData<MarketingCampaign>(launch).State);
        Assert.NotNull(Object.FindObjectOfType<MarketingReportIcon>());
    }

    // Switching the cabinet to another potion asks first, paused; confirmed, the deliveries of the first potion to it are cancelled.
    [Fact]
    public void SwitchingTheCabinetsPotionCancelsTheDeliveriesOfTheFirst()
    {
        StartedGame.NewGame();
        var vigor = StorageTests.Designed("Vigor");
        PixelCrushers.DialogueSystem.Lua.Run("LoadPotions(\"TutorialPotions\") MakePotions(\"Vigor\", 5) AddWorker(\"Bob\")"); // Tonic
        var cabinet = Cabinet();
        var panel = ChoosePotion(cabinet, "Vigor");
        StartedGame.FramesUntil(() => Deliveries(cabinet).Any(), 300);

        ChooseAgain(panel, "Tonic");
        var dialog = GameManager.UIManager.confirmDialog;
        Assert.True(dialog.gameObject.activeSelf);
        Assert.Equal(Localize.GetText("UI/CabinetRestockWarning"), dialog.Details);
        StartedGame.Frames(2);
        Assert.True(GameManager.Singletons.Get<GameTime>().IsPaused);
        dialog.OnConfirmButton();
        StartedGame.Frames(2);
        Assert.False(GameManager.Singletons.Get<GameTime>().IsPaused);
        var tonic = Em.CreateEntityQuery(typeof(Potion), typeof(PlayerProduct)).ToComponentDataArray<Potion>(Allocator.Temp).ToArray().Single(p => p.Name.ToString() == "Tonic");
        Assert.Equal(tonic.Id, Em.GetBuffer<InventoryUnit>(Em.GetComponentData<Storage.StorageUnit>(cabinet).Inventory)[0].ItemId);
        Assert.DoesNotContain(Deliveries(cabinet), o => o.Item.ItemId == vigor.Id);
    }

    // Bob carries the Vigor to the cabinet while the warehouse fills up; the switch cancels his delivery, and with no room
    // for the crate anywhere, he keeps it.
    [Fact]
    public void ACrateCarriedWhenTheWarehouseHasNoRoomForItIsKept()
    {
        StartedGame.NewGame();
        var vigor = StorageTests.Designed("Vigor");
        PixelCrushers.DialogueSystem.Lua.Run("LoadPotions(\"TutorialPotions\") MakePotions(\"Vigor\", 1) AddWorker(\"Bob\")"); // Tonic
        var cabinet = Cabinet();
        var panel = ChoosePotion(cabinet, "Vigor");
        var workers = World.DefaultGameObjectInjectionWorld.GetExistingSystem<WorkManager.AssignOrders>().workerQuery;
        InventoryUnit[] Carried() => workers.ToComponentDataArray<NPC.State>(Allocator.Temp).ToArray()
            .SelectMany(s => Em.GetBuffer<InventoryUnit>(s.Inventory).AsNativeArray().ToArray()).Where(u => u.StackCount > 0).ToArray();
        StartedGame.FramesUntil(() => Carried().Any(), 1500);
        PixelCrushers.DialogueSystem.Lua.Run("MakeIngredients(\"Toadstool\", \"\", 6)"); // the warehouse's six slots, the crate's own too

        var errors = QuestTests.ErrorsLogged(() =>
        {
            ChooseAgain(panel, "Tonic");
            GameManager.UIManager.confirmDialog.OnConfirmButton();
            StartedGame.Frames(10);
        });
        Assert.Empty(errors);
        Assert.Equal(0, StorageTests.InStorage(vigor.Id));
        Assert.Equal(vigor.Id, Assert.Single(Carried()).ItemId);
    }

    // The price slider dragged while the potion is designed prices it (its price tag); a sale on it sells it a price point lower.
    [Fact]
    public void ThePriceSliderPricesThePotionAndASaleLowersIt()
    {
        StartedGame.NewGame();
        var view = GameManager.UIManager.alchemyView;
        GameManager.UIManager.OnAlchemyButton();
        StartedGame.Frames(2);
        AlchemyTests.Drop(view, "Mandrake");
        AlchemyTests.Drop(view, "Toadstool");
        view.OnFinishRecipe();
        var product = view.productView;
        var points = GameManager.Config.scenario.potionPricePoints;
        var slider = product.priceSlider.GetComponent<UnityEngine.UI.Slider>();
        var slot = slider.value;
        slider.value = 7; // dragged to the premium slots
        Assert.Equal($"Sell price: {points[7]}¢", product.sellPriceLabel.text);
        product.potionNameInput.text = "Vigor";
        product.OnFinishButton();
        product.confirmDialog.OnConfirmButton();
        StartedGame.Frames(2);
        var potion = Em.CreateEntityQuery(typeof(Potion), typeof(PlayerProduct)).ToEntityArray(Allocator.Temp).Single();
        var tag = Em.GetComponentData<Shop.PriceTag>(potion);
        Assert.Equal((points[7], 7), (tag.Price, tag.PricePoint));
        Assert.Equal((points[7], PriceSegment.Premium), (Potion.GetPrice(potion), Em.GetComponentData<Potion>(potion).PriceRange));

        PixelCrushers.DialogueSystem.Lua.Run($"AddPotionTrendModifier(\"{Em.GetComponentData<Potion>(potion).Id}\", \"Price_Sale\", 1)");
        Assert.Equal(points[6], Potion.GetPrice(potion));
        slider.value = slot; // the next game's potions are designed at the slot the others are
    }

    // A trend modifier that hypes the designed potion wears the hype in place of its demand tag; taken away again, the
    // potion has its demand tag back and nothing more.
    [Fact]
    public void AHypedPotionHasItsDemandTagBackOnceTheHypeIsTakenAway()
    {
        StartedGame.NewGame();
        var id = StorageTests.Designed("Vigor").Id;
        var potion = Em.CreateEntityQuery(typeof(Potion), typeof(PlayerProduct)).ToEntityArray(Allocator.Temp).Single();
        PotionTag[] Tags() => Em.GetBuffer<PotionAttribute>(potion).AsNativeArray().Select(a => a.Tag).ToArray();
        var tags = Tags();
        Assert.Contains(PotionDemand.GetRecipeDemand(Em.GetComponentData<Potion>(potion).BaseRecipeId), tags);

        var errors = QuestTests.ErrorsLogged(() =>
        {
            var hype = PixelCrushers.DialogueSystem.Lua.Run($"return AddPotionTrendModifier(\"{id}\", \"Trend_Hyped\", 1)").asInt;
            Assert.Contains(PotionTag.Trend_Hyped, Tags());
            Assert.Equal(tags.Length, Tags().Length);
            PixelCrushers.DialogueSystem.Lua.Run($"RemovePotionTrendModifier({hype})");
        });
        Assert.Equal(tags, Tags());
        Assert.Empty(errors);
    }

    // A sales booth built in the shop: a customer steps up to it, the sales worker operating it talks to them, they move on.
    [Fact]
    public void ACustomerStepsUpToTheSalesBoothItsSalesWorkerOperates()
    {
        StartedGame.NewGame();
        PixelCrushers.DialogueSystem.Lua.Run("StartBuild() BuildContent(\"SalesBooth\", 1, 0) EndBuild() AddWorker(\"Sue\", \"Worker Ash\", {1, 1, 5, 1, 1, 1})");
        StartedGame.Frames(3);
        Object.FindObjectOfType<TimePanel>().OnNormalSpeedButton(); // the Lua build leaves the game paused
        var booth = Em.CreateEntityQuery(typeof(SalesBooth)).GetSingletonEntity();
        StartedGame.FramesUntil(() => Em.GetComponentData<SalesBooth>(booth).NumCustomers > 0, 3000);
        Assert.Equal("Sue", Em.GetComponentData<NPC.State>(Em.GetComponentData<Equipment.HasOperator>(booth).Worker).Name.ToString());
        var customer = Em.GetBuffer<SalesBooth.Reserved>(booth).AsNativeArray().ToArray().First(r => r.CustomerReady).Customer;
        StartedGame.FramesUntil(() => Em.GetBuffer<SalesBooth.Reserved>(booth).AsNativeArray().ToArray().All(r => r.Customer != customer), 2000);
    }
}
