/*
 * Shows a pallet's inventory units as pooled barrel and crate icons laid out in rows under this
 * object. On the first successful update it reads the pallet's width, slot count and inventory
 * entity. After that it compares the unit count each frame with the last count drawn and rebuilds
 * every icon when the two differ.
 */
using System.Collections.Generic;
using Unity.Entities;
using UnityEngine;

public class PalletView : MonoBehaviour
{
  public float   baseYPosition = 0.75f;
  public GameObject      barrelPrefab;
  public GameObject      cratePrefab;

  private List<GameObject>   _barrels = new List<GameObject>();

                                   // Local Data
  private Entity                  _inventory;
  private int                     _width;
  /// <summary>
  /// Unit count at the last rebuild; only a change in this count triggers a new layout.
  /// </summary>
  private int                     _slotsUsed;
  /// <summary>
  /// Zero means the pallet entity has not been read yet, so UpdateSlots keeps retrying the lookup.
  /// </summary>
  private int                     _maxSlots;

  private void Awake()
  {
    barrelPrefab = ObjectPool.GetObjectReference("PalletBarrel");
    cratePrefab = ObjectPool.GetObjectReference("PalletCrate");
  }

  private void OnEnable()
  {
    UpdateSlots();
  }

  private void Update()
  {
    UpdateSlots();
  }

  private void UpdateSlots()
  {
    EntityManager entityManager = World.DefaultGameObjectInjectionWorld.EntityManager;
    bool forceUpdate = false;

    if (_maxSlots == 0)
    {
      Entity entity = GameManager.AssetManager.GetEntity(gameObject);
      // Returns without drawing until the entity exists and has Storage.Pallet; the next frame
      // tries again.
      if (entity == Entity.Null || !entityManager.HasComponent<Storage.Pallet>(entity))
        return;

      var pallet = entityManager.GetComponentData<Storage.Pallet>(entity);
      _width = pallet.Width;
      _maxSlots = pallet.MaxSlots;
      // Uses the first entry of the pallet's inventory list as the inventory to display.
      _inventory = entityManager.GetBuffer<Inventory.InventoryEntities>(entity)[0].Value;

      forceUpdate = true;
    }

    var inventoryUnitBuf = entityManager.GetBuffer<InventoryUnit>(_inventory);

    if (!forceUpdate)
    {
      forceUpdate = _slotsUsed != inventoryUnitBuf.Length;
    }

    if (forceUpdate)
    {
      foreach (var barrel in _barrels)
      {
        ObjectPool.FreeObject(barrel);
      }

      _barrels.Clear();

      for (int i = 0; i < inventoryUnitBuf.Length; i++)
      {
        Transform barrel;

        if (inventoryUnitBuf[i].Type == InventoryUnitType.Item && inventoryUnitBuf[i].ItemType == InventoryItemType.Potion)
        {
          barrel = ObjectPool.GetObject(cratePrefab).transform;
        }
        else
        {
          barrel = ObjectPool.GetObject(barrelPrefab).transform;
        }

        barrel.GetComponent<BarrelIcon>().SetItem(inventoryUnitBuf[i]);
        // Example: width 4 and i = 6 give x 2 and y 1, so the icon is placed at (0, 1.75, 0) with
        // the default base of 0.75; each row starts half the width to the left.
        int x = i % _width;
        int y = i / _width;

        barrel.SetParent(transform, false);
        barrel.localPosition = new Vector3(x - _width/2f, y + baseYPosition, 0);

        _barrels.Add(barrel.gameObject);
      }

      _slotsUsed = inventoryUnitBuf.Length;
    }
  }
}
