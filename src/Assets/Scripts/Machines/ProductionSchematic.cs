/*
 * Builds one schematic row per ingredient, listing each processing step it needs and which machine
 * performs it. Each AddProcess call adds one process element. With more than one machine choice,
 * the element gets a selectable list; otherwise it is initialized as missing and points to the
 * lowest-skill processor prefab able to do the step. Machine changes made in elements are
 * forwarded through OnEntryChanged, and UpdateEntry pushes a machine back into the element with a
 * given schematic index. Start waits one frame before sizing the row to its process layout.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using static Inventory;
using TMPro;
using Unity.Collections;
using Unity.Entities;
using UnityEngine;
using Object = UnityEngine.Object;
using static Equipment;
using UnityEngine.AddressableAssets;

public class ProductionSchematicListElement : MonoBehaviour
{
    public TextMeshProUGUI ingredientName;
    public RectTransform processLayout;
    public GameObject processElementPrefab;

    public InventoryUnit Ingredient { get; private set; }
    public Action<int, int, Entity> OnEntryChanged;

    private List<SchematicProcessElement> _processElements = new List<SchematicProcessElement>();

    void Start()
    {
        StartCoroutine(WaitForLayout());
    }

    public void AddProcess(InventoryUnit unit, int schematicEntryIndex, Entity machine, List<ProductionSchematicPanel.MachineEntry> machines)
    {
        // Overwritten on every call, so Ingredient holds the unit from the latest AddProcess.
        Ingredient = unit;

        var processElement = Instantiate(processElementPrefab).GetComponent<SchematicProcessElement>();
        processElement.transform.SetParent(processLayout, false);
        _processElements.Add(processElement);
        processElement.SchematicEntryIndex = schematicEntryIndex;
        // FindIndex gives -1 when the machine is not in the list.
        var index = machines.FindIndex(m => m.Entity == machine);
        processElement.OnMachineChanged = OnMachineChanged;
        var ingredient = unit.ToIngredient();

        if (machines.Count > 1)
        {
            processElement.Initialize(ingredient.GetProcessNames(), machines, index);
        }
        else
        {
            var manager = World.DefaultGameObjectInjectionWorld.EntityManager;
            // Including Prefab restricts the query to prefab machine entities, so the candidates
            // are machine types rather than placed instances.
            var query = manager.CreateEntityQuery(new ComponentType[]
            {
                ComponentType.ReadOnly<Machine>(),
                ComponentType.ReadOnly<Prefab>(),
            });

            using var machineEntities = query.ToEntityArray(Allocator.TempJob);
            using var machineData = query.ToComponentDataArray<Machine>(Allocator.TempJob);
            var groupId = Database.GetIngredientGroup(unit.ItemId);

            var filtered = machineEntities
                .Select((entity, i) => (entity: entity, data: machineData[i]))
                .Where(p =>
                {
                    if (p.data.IsProcessor)
                    {
                        // A processor qualifies when it accepts any group (Guid.Empty) or this
                        // ingredient's group, and its Process bit is set in the unit's Processes
                        // mask.
                        if (p.data.InputIngredientGroupId == Guid.Empty || p.data.InputIngredientGroupId == groupId)
                        {
                            return unit.Processes.IsSet((int) p.data.Process);
                        }
                    }
                    
                    return false;
                })
                .OrderBy(p => manager.GetComponentData<RequiredSkill>(p.entity).MinimumLevel);

            // With no candidate, FirstOrDefault yields a default tuple whose entity equals
            // Entity.Null.
            var missingMachine = filtered.FirstOrDefault().entity;

            processElement.InitializeMissing(ingredient.GetProcessNames(), missingMachine);
        }
    }

    public void UpdateEntry(int index, Entity machineEntity)
    {
        // Looks the element up by its schematic entry index, not by its position in the list.
        var element = _processElements.Find(e => e.SchematicEntryIndex == index);
        element.SetMachine(machineEntity);
    }

    private void OnMachineChanged(int index, int count, Entity machine)
    {
        OnEntryChanged?.Invoke(index, count, machine);    
    }

    private IEnumerator WaitForLayout()
    {
        // Yields one frame so the layout system has sized processLayout before its height is read.
        yield return null;
        var elementHeight = processLayout.sizeDelta.y;
        // The row is at least 88 high; a layout height of 60 gives 88, while 120 stays 120.
        GetComponent<UnityEngine.UI.LayoutElement>().preferredHeight =
            Mathf.Max(elementHeight, 88f);
    }
}
