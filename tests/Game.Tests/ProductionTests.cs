using System.Linq;
using PixelCrushers.DialogueSystem;
using Unity.Entities;
using UnityEngine;
using UnityEngine.AddressableAssets;
using Xunit;

[Collection("Game")]
public class ProductionTests
{
    [Fact]
    public void ABottlerTakesOrdersWithTheirOwnSerialNumbers()
    {
        StartedGame.NewGame();
        var potion = StorageTests.Designed("Tonic");
        Lua.Run("BuildContent(\"Bottler\", 12, -6)");
        StartedGame.Frames(2);
        var manager = World.DefaultGameObjectInjectionWorld.EntityManager;
        var potionEntity = manager.CreateEntityQuery(typeof(Potion), typeof(PlayerProduct)).ToEntityArray(Unity.Collections.Allocator.Temp).ToArray()
            .Single(e => manager.GetComponentData<Potion>(e).Id == potion.Id);
        var bottler = manager.CreateEntityQuery(typeof(Equipment.Machine), typeof(Equipment.ProductionStatus)).ToEntityArray(Unity.Collections.Allocator.Temp).ToArray()
            .Single(e => !manager.HasComponent<Equipment.Cooker>(e));

        var panel = Addressables.InstantiateAsync("UI/ProductionPanel").WaitForCompletion().GetComponent<ProductionPanel>();
        panel.transform.SetParent(GameManager.UIManager.popupCanvas, false);
        var target = GameManager.AssetManager.GetSpawnedObject(manager.GetComponentData<MonoPrefabState>(bottler).SpawnIndex).gameObject;
        panel.Show(target, Vector2.zero, bottler);
        var selection = panel.GetComponent<SelectionPanel>();
        for (int i = 0; i < 2; i++)
        {
            selection.OnElementSelected(0, null); // the "add" element: the products to choose from
            selection.OnElementSelected(0, potionEntity);
        }
        var orders = manager.GetBuffer<ProductionOrder>(bottler);
        Assert.Equal(2, orders.Length);
        Assert.NotEqual(orders[0].SerialNumber, orders[1].SerialNumber);
        panel.Hide();
    }
}
