/*
 * Each frame, mirrors a shop cabinet's ECS inventory onto its visuals once the entity exists and
 * is neither planned nor under construction. It caches the first inventory entity and shows
 * purchase icons when the shop inventory records a newer purchase time, then hides them after a
 * configured duration. It then compares the first stack's count with the count seen before. When
 * potion icon renderers are assigned, it turns on or off as many icons as the count changed by.
 * Otherwise it picks among the full, half and empty sprites.
 */
using Unity.Collections;
using Unity.Entities;
using UnityEngine;
using System.Linq;
using Unity.Mathematics;
using Unity.Properties;
using UnityEngine.Assertions;

public class ShopCabinetView : MonoBehaviour
{
    public Sprite fullSprite;
    public Sprite halfSprite;
    public Sprite emptySprite;
    public SpriteRenderer[] potionIcons;
    
    private ShopCabinetPurchaseIcon _purchaseIcons;
    private SpriteRenderer _spriteRenderer;
    /// <summary>
    /// This is filled once from the entity's first InventoryEntities entry and never read again.
    /// </summary>
    private Entity _inventory;
    /// <summary>
    /// It starts at zero, so a cabinet that is already stocked shows its icons on the first frame
    /// that runs.
    /// </summary>
    private int _previousStock;
    /// <summary>
    /// Zero means no purchase icon is currently shown.
    /// </summary>
    private float _lastPurchaseTime;
    
    private void Awake()
    {
        _purchaseIcons = GetComponentInChildren<ShopCabinetPurchaseIcon>();
        _spriteRenderer = GetComponent<SpriteRenderer>();
        _previousStock = 0;
    }

    void Update()
    {
        var manager = World.DefaultGameObjectInjectionWorld.EntityManager;
        var entity = GameManager.AssetManager.GetEntity(gameObject);
        if (entity == Entity.Null || !manager.HasComponent<EntityPrefab>(entity))
            return;
        if (manager.HasComponent<PlannedForConstruction>(entity) || manager.HasComponent<UnderConstruction>(entity))
            return;

        // populate inventory reference from authoring GameObject
        if (_inventory == Entity.Null)
        {
            var inventoryBuffer = manager.GetBuffer<Inventory.InventoryEntities>(entity);
            // This needs the buffer to hold at least one entry.
            _inventory = inventoryBuffer[0].Value;
        }
        
        // show purchase icons recently if this cabinet made a purchase
        if (_purchaseIcons != null)
        {
            var time = GameManager.Singletons.Get<GameTime>().Time;
            var inventoryComponent = manager.GetComponentData<Inventory.ShopInventory>(_inventory);
            // A purchase counts as new when its time is later than the one already shown and
            // earlier than now plus the icon duration.
            if (inventoryComponent.LastPurchaseTime > _lastPurchaseTime &&
                inventoryComponent.LastPurchaseTime < time + GameManager.Config.ui.cabinetPurchaseIconDuration)
            {
                // NEW PURCHASE
                _lastPurchaseTime = inventoryComponent.LastPurchaseTime;
                _purchaseIcons.SetStatus(true, inventoryComponent.LastPurchaseFlags);
            }
            else if (_lastPurchaseTime != 0.0f && 
                     time > _lastPurchaseTime + GameManager.Config.ui.cabinetPurchaseIconDuration)
            {
                // OLD PURCHASE
                _purchaseIcons.SetStatus(false, Inventory.ShopInventory.PurchaseFlags.None);
                // Both the local time and the component's time are cleared. Once the component's
                // time is 0, it is no longer greater than the local 0, so the same purchase is not
                // picked up as new again.
                _lastPurchaseTime = 0.0f;
                inventoryComponent.LastPurchaseTime = 0.0f;
                manager.SetComponentData<Inventory.ShopInventory>(_inventory, inventoryComponent);
            }
        }
        
        // skip sprite modification if inventory did not change (inc. potion icon)
        var inventoryUnit = manager.GetBuffer<InventoryUnit>(_inventory);
        // Only the first unit's stack is counted, and an empty buffer counts as zero stock.
        var stock = (inventoryUnit.Length == 0) ? 0 : inventoryUnit[0].StackCount;
        if (stock == _previousStock)
            return;

        // NEW IMPLEMENTATION

        if (potionIcons != null && potionIcons.Length != 0)
        {
            // For example, if the previous count was 2 and stock is now 5, up to 3 hidden icons
            // are turned on, all with the same bottle sprite.
            if (stock > _previousStock)
            {
                // add potions
                var unit = Inventory.Database.GetUnit(inventoryUnit[0].ItemId);
                var icon = GameManager.UIManager.bottleIconManager.GetBottleSprite(unit.entity, true);
                // The loop is capped by the number of hidden icons, so stock beyond the icon count
                // leaves the extra items without icons.
                var inactiveIcons = potionIcons.Where(r => !r.gameObject.activeSelf).ToList();
                for (var i = 0; i < Mathf.Min(inactiveIcons.Count, stock - _previousStock); i++)
                {
                    var renderer = inactiveIcons[i];
                    renderer.gameObject.SetActive(true);
                    renderer.sprite = icon;
                }
            }
            else if (stock < potionIcons.Length)
            {
                // remove potions
                var activeIcons = potionIcons.Where(r => r.gameObject.activeSelf).ToList();
                // Removal only runs once stock falls below the number of icons. The active icons
                // are shuffled so the ones hidden are picked at random. For example, going from 5
                // to 3 hides two random icons.
                activeIcons.Shuffle();
                for (var i = 0; i < Mathf.Min(activeIcons.Count, _previousStock - stock); i++)
                {
                    var renderer = activeIcons[i];
                    renderer.gameObject.SetActive(false);
                    renderer.sprite = null;
                }
            }
            // The count is stored even when the capped loops could not match it, so the next
            // change is measured from this stock.
            _previousStock = stock;
            return;
        }
        
        // In this fallback, stock of 6 or more shows the full sprite, 1 to 5 the half sprite, and
        // 0 the empty sprite.
        _previousStock = stock;
        
        // OLD IMPLEMENTATION
        if (stock > 5)
            _spriteRenderer.sprite = fullSprite;
        else if (stock > 0)
            _spriteRenderer.sprite = halfSprite;
        else
            _spriteRenderer.sprite = emptySprite;
    }
}
