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
        var trigger = Object.FindObjectsOfType<MonoPrefabPopupTrigger>().Single(t => GameManager.AssetManager.GetEntity(t.gameObject) == cabinet);
        trigger.OnHover(true);
        StartedGame.FramesUntil(() => Object.FindObjectOfType<CabinetPanel>() != null, 120);
        var panel = Object.FindObjectOfType<CabinetPanel>();
        panel.OnButtonClicked();
        var picker = Object.FindObjectOfType<CabinetPotionPicker>();
        picker.GetComponentsInChildren<CabinetListElement>().Single(e => e.productName.text == potionName).button.onClick.Invoke();
        return panel;
    }

    static Entity LedgerEntity => Em.CreateEntityQuery(typeof(Ledger)).GetSingletonEntity();

    static CustomerRecord[] Records() => Em.GetBuffer<CustomerRecord>(LedgerEntity).AsNativeArray().ToArray();

    static Ledger.Transaction[] Sales() => Em.GetBuffer<Ledger.Transaction>(LedgerEntity).AsNativeArray().ToArray()
        .Where(t => t.Type == Ledger.TransactionType.Sales).ToArray();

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
        panel.OnButtonClicked();
        Object.FindObjectOfType<CabinetPotionPicker>().GetComponentsInChildren<CabinetListElement>().Single(e => e.productName.text == "Vigor").button.onClick.Invoke();
        Assert.False(World.DefaultGameObjectInjectionWorld.GetExistingSystem<GameTimeSystem>().IsPaused);
        Assert.Equal(stocked, Stocked(cabinet));

        // a customer takes one from the cabinet and pays at the register that Sue operates: credits once more, the sale booked
        var credits = 0;
        StartedGame.FramesUntil(() =>
        {
            var paid = Records().Any(r => r.Type == CustomerRecord.EventType.Purchase);
            credits = paid ? credits : GameManager.Instance.GetGameState().Credits;
            return paid;
        }, 4000);
        var sale = Assert.Single(Sales());
        Assert.Equal(potion.Id, sale.DatabaseId);
        Assert.Equal(1, sale.Amount);
        Assert.Equal(Potion.GetPrice(Inventory.Database.GetUnit(potion.Id).entity), sale.Credits);
        StartedGame.Frames(2);
        Assert.Equal(credits + sale.Credits, GameManager.Instance.GetGameState().Credits);
        StartedGame.FramesUntil(() => Records().Any(r => r.Type == CustomerRecord.EventType.Exit), 2000);

        // the first sale started Vigor's launch marketing: its Lua start script's result reported
        var launch = Em.CreateEntityQuery(typeof(LaunchMarketing), typeof(MarketingCampaign)).ToEntityArray(Allocator.Temp).ToArray()
            .Single(e => Em.GetComponentData<LaunchMarketing>(e).ProductId == potion.Id);
        Assert.Equal(MarketingCampaign.CampaignState.ActiveReported, Em.GetComponentData<MarketingCampaign>(launch).State);
        Assert.NotNull(Object.FindObjectOfType<MarketingReportIcon>());
    }
}
