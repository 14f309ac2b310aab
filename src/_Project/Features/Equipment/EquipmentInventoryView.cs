/*
 * Shows an inventory entity's contents as a vertical stack of pooled crate and barrel objects
 * parented under a machine. SetInventory binds the entity and raises NeedsUpdate, and Update
 * rebuilds the whole stack only when that flag is set. Each rebuild returns the previous objects
 * to the pool before spawning one object per stacked unit.
 */
using System.Collections.Generic;
using Unity.Entities;
using UnityEngine;

public class EquipmentInventoryView : MonoBehaviour
{
    public bool NeedsUpdate { get; set; }
    private Entity _inventory;
    private Transform _machine;
    
    public GameObject barrelPrefab;
    public GameObject cratePrefab;

    private readonly List<GameObject> _barrels = new List<GameObject>();

    void Awake()
    {
        barrelPrefab = ObjectPool.GetObjectReference("MachineBarrel");
        cratePrefab = ObjectPool.GetObjectReference("MachineCrate");
    }

    public void SetInventory(Entity inventory, Transform machine, Vector3 anchor)
    {
        _inventory = inventory;
        _machine = machine;
        transform.SetParent(machine, false);
        // The view sits half a unit left of the anchor, with its z reset to zero.
        transform.localPosition = new Vector3(anchor.x - 0.5f, anchor.y, 0);
        NeedsUpdate = true;
    }

    void Update()
    {
        // Nothing is drawn until SetInventory has bound an entity, and nothing is rebuilt until
        // NeedsUpdate is raised again.
        if (_inventory == Entity.Null || !NeedsUpdate)
            return;

        NeedsUpdate = false;

        var entityManager = World.DefaultGameObjectInjectionWorld.EntityManager;
        var inventoryBuffer = entityManager.GetBuffer<InventoryUnit>(_inventory);
        
        foreach (var barrel in _barrels)
            ObjectPool.FreeObject(barrel);
        _barrels.Clear();

        var index = 0;
        for (var i = 0; i < inventoryBuffer.Length; i++) {
            if (inventoryBuffer[i].StackCount == 0)
                continue;

            // Crates stand for item units other than mixtures, and barrels stand for mixtures and
            // for every non-item unit.
            var prefab = (inventoryBuffer[i].Type == InventoryUnitType.Item && 
                          inventoryBuffer[i].ItemType != InventoryItemType.Mixture) 
                ? cratePrefab : barrelPrefab;

            for (var j = 0; j < inventoryBuffer[i].StackCount; j++) {
                var t = ObjectPool.GetObject(prefab).transform;
                t.SetParent(transform, false);
                // The index runs across all slots, so slots holding 2 and 1 units place objects at
                // y = 0, 1 and 2, all at z = -0.5.
                t.localPosition = new Vector3(0, index, 0) - new Vector3(0, 0f, 0.5f);
                t.GetComponent<BarrelIcon>().SetItem(inventoryBuffer[i]);
                _barrels.Add(t.gameObject);
                index++;
            }
        }
    }
}
