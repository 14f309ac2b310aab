/*
 * Runs a modal editor that decides which machine handles each processing step of each ingredient
 * in a product's schematic. Show blocks other entity panels, pauses game time, optionally lets the
 * player pick a cooker, and calls CreateList. CreateList copies the schematic entity's
 * ProcessingEntry buffer into a persistent NativeArray that serves as the working copy. List
 * elements, the autolink toggle and cooker changes all edit only that copy. On accept, the copy is
 * sent as orders and written back into the entity buffer before the callback runs; cancel skips
 * the write. Hide undoes what Show set, disposes the copy and destroys the panel.
 */
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.InputSystem;
using DG.Tweening;
using UnityEngine.EventSystems;
using TMPro;
using Unity.Entities;
using static Equipment;
using System;
using Unity.Transforms;
using PixelCrushers.DialogueSystem;
using System.Collections.Generic;
using Unity.Collections;
using System.Linq;


public class ProductionSchematicPanel : MonoBehaviour, IHideable, IPointerEnterHandler
{
    public bool IsVisible => _isVisible;
    /// <summary>
    /// Potion entity being planned; it is used to look up the schematic when the cooker changes and
    /// to skip cookers already producing it, so set it before calling Show with cooker selection
    /// enabled.
    /// </summary>
    public Entity Product { get; set; }
    public TextMeshProUGUI recipeName;
    public RectTransform layout;
    public SchematicProcessElement cookerSelector;
    public GameObject elementPrefab;
    public RectTransform checkmark;
    public ToggleSpriteStateButton autolinkToggle;

    /// <summary>
    /// One element per run of consecutive entries that share an ingredient id, rebuilt on every
    /// CreateList call.
    /// </summary>
    private List<ProductionSchematicListElement> _elements = new List<ProductionSchematicListElement>();

    private bool _isVisible;
    private bool _modifyExisting;
    private bool _allowCookerSelection;
    /// <summary>
    /// Invoked with true on accept and false on cancel, together with the schematic entity in use
    /// at that moment.
    /// </summary>
    private Action<bool, Entity> _callback;
    private EntityManager _manager;
    private Entity _cooker;
    private Entity _schematicEntity;
    private ProductionSchematic _schematic;
    /// <summary>
    /// Persistent working copy of the schematic's ProcessingEntry buffer, indexed the same way;
    /// CreateList disposes and recreates it and Hide disposes it, so it is valid only while the
    /// panel is visible.
    /// </summary>
    private NativeArray<ProductionSchematic.ProcessingEntry> _schematicEntries;

    public void Show(Entity cooker, Entity schematic, bool modifyExisting, Action<bool, Entity> callback, bool allowCookerSelection = false)
    {
        _isVisible = true;
        _modifyExisting = modifyExisting;
        _allowCookerSelection = allowCookerSelection;
        _callback = callback;

        // Block other entity panels, so only a single panel is active at a time
        GameManager.UIManager.BlockEntityPanels = true;
        GameManager.UIManager.constructionButtons.SetEnabled(false);

        _cooker = cooker;
        _schematicEntity = schematic;

        _manager = World.DefaultGameObjectInjectionWorld.EntityManager;

        // With cooker selection, the selector lists every active cooker not already producing
        // Product, and a null cooker defaults to the first of them.
        if (_allowCookerSelection)
        {
            cookerSelector.gameObject.SetActive(true);
            cookerSelector.OnMachineChanged = OnCookerChanged;

            // Disabled cookers and cookers that are planned or under construction are left out of
            // the choice.
            using var cookerSearchQuery = _manager.CreateEntityQuery(new EntityQueryDesc
            {
                All = new[] { ComponentType.ReadOnly<Cooker>() },
                None = new[] { ComponentType.ReadOnly<Equipment.Disabled>(), ComponentType.ReadOnly<PlannedForConstruction>(), ComponentType.ReadOnly<UnderConstruction>() }
            });

            using var cookerEntities = cookerSearchQuery.ToEntityArray(Allocator.TempJob);

            List<MachineEntry> allowedMachines = new List<MachineEntry>();
            for (int i = 0; i < cookerEntities.Length; i++)
            {
                if (IsProducingPotion(cookerEntities[i], Product) == false)
                {
                    // Index is the position in the query result, not in the filtered list, so if
                    // cooker 0 already produces the potion the first allowed entry has Index 1.
                    allowedMachines.Add(new MachineEntry {
                        Index = i,
                        Entity = cookerEntities[i],
                    });
                }
            }

            cookerSelector.Initialize(null, allowedMachines, 0);

            if (_cooker == Entity.Null && allowedMachines.Count > 0)
            {
                // No cooker was passed in, so the first allowed cooker is used and its own
                // schematic replaces the one passed to Show.
                _cooker = allowedMachines[0].Entity;
                (_schematicEntity, _schematic) = ProductionSchematic.GetSchematic(Product, _cooker);
            }
        }
        else
        {
            cookerSelector.gameObject.SetActive(false);
        }

        // Reads from _schematicEntity, so that entity must hold a ProductionSchematic by this
        // point, either from the caller or from GetSchematic above.
        _schematic = _manager.GetComponentData<ProductionSchematic>(_schematicEntity);
        CreateList();

        GameManager.Tutorial.Graphics.AddGraphicRect("TB_01.10", "ingredients", layout, true, false);
        GameManager.Tutorial.Graphics.AddGraphicRect("TB_01.10", "checkmark", checkmark, true, false);
        GameManager.Tutorial.ActivateTutorial("TB_01.10");
        GameManager.Tutorial.ActivateTutorial("TB_03B.2");
        GameManager.Tutorial.Graphics.AddGraphicRect("TB_01.10", "checkmark", checkmark, true, false);
        GameManager.Tutorial.ActivateTutorial("TB_01.10");

        // Time stays paused and time controls stay locked while the panel is open; Hide resumes
        // them.
        GameManager.UIManager.BlockTimeControl = true;
        World.DefaultGameObjectInjectionWorld.GetExistingSystem<GameTimeSystem>().PauseGame(true);

        // Enter or submit accepts the panel; Hide removes this handler again.
        GameManager.Input.Actions.MainView.Submit.performed += OnAcceptKey;

        CheckTutorial();
    }

    /// <summary>
    /// Scans the cooker's ProductionOrder buffer and returns true on the first order whose product
    /// matches.
    /// </summary>
    bool IsProducingPotion(Entity cooker, Entity potion)
    {
        foreach (var entry in _manager.GetBuffer<ProductionOrder>(cooker))
        {
            if (entry.Product == potion)
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Rebuilds the rows from the current schematic. Disposing the previous working copy first
    /// means Show and OnCookerChanged can both call it without leaking the persistent array, but
    /// any unsaved edits are discarded.
    /// </summary>
    public void CreateList()
    {
        if (_schematicEntries.IsCreated)
            _schematicEntries.Dispose();

        foreach (RectTransform child in layout)
        {
            Destroy(child.gameObject);
        }
        _elements.Clear();

        if (_schematic.Product != Entity.Null)
        {
            // A schematic with a product is titled by the potion's name; otherwise it is titled by
            // its ingredient's description.
            Potion potion = _manager.GetComponentData<Potion>(_schematic.Product);
            recipeName.text = potion.Name.ToString();
        }
        else
        {
            recipeName.text = _schematic.Ingredient.GetDescription(true);
        }

        var schematicEntries = _manager.GetBuffer<ProductionSchematic.ProcessingEntry>(_schematicEntity);
        // Persistent allocation because the copy must survive across frames until Hide or the next
        // rebuild.
        _schematicEntries = new NativeArray<ProductionSchematic.ProcessingEntry>(schematicEntries.AsNativeArray(), Allocator.Persistent);

        var machineSearchQuery = World.DefaultGameObjectInjectionWorld.GetExistingSystem<CycleProductionOrder>().machineQuery;
        using var machines = machineSearchQuery.ToEntityArray(Allocator.TempJob);
        using var machineTypes = machineSearchQuery.ToComponentDataArray<Machine>(Allocator.TempJob);

        // One extra slot for the null entry added first, which shifts every real machine to Index
        // 1 + i.
        List<MachineEntry> machineList = new List<MachineEntry>(machines.Length + 1);

        // Add a "Select closest" entry
        machineList.Add(new MachineEntry
        {
            Index = 0,
            Entity = Entity.Null
        });

        for (int i =0; i < machines.Length; ++i)
        {
            machineList.Add(new MachineEntry
            {
                Index = 1 + i,
                Entity = machines[i],
                Machine = machineTypes[i],
            });
        }

        // Without a cooker the closest-machine search is measured from a default Translation
        // instead of the cooker's position.
        Translation position = new Translation();
        
        if (_cooker != Entity.Null)
        {
            position = _manager.GetComponentData<Translation>(_cooker);
        }

        // Rows are grouped by consecutive ingredient ids: ids A, A, B create two rows, and the A
        // row gets processes for entries 0 and 1.
        Guid lastId = Guid.Empty;
        ProductionSchematicListElement element = null;

        bool anyNotLinked = false;

        for (int i = 0; i < _schematicEntries.Length; i++)
        {
            var entry = _schematicEntries[i];

            if (lastId != entry.Ingredient.ItemId)
            {
                lastId = entry.Ingredient.ItemId;

                element = Instantiate(elementPrefab).GetComponent<ProductionSchematicListElement>();
                element.transform.SetParent(layout, false);
                // Row shading follows the parity of the entry index i, not the row count.
                element.GetComponent<Image>().color = i % 2 == 0 ? StockColors.ListBackgroundEven : StockColors.ListBackgroundOdd;

                element.ingredientName.text = Database.GetItem<Database.Ingredient>(entry.Ingredient.ItemId).LocalizedName;
                element.OnEntryChanged = OnEntryChanged;
                _elements.Add(element);
            }

            // Entries with an empty process mask still get a row but no machine selector.
            if(entry.Ingredient.Processes.Value != 0)
            {
                // A stored machine that no longer carries a Machine component is treated as
                // unassigned.
                if(_manager.HasComponent<Machine>(entry.Machine) == false)
                {
                    entry.Machine = Entity.Null;
                }

                if (entry.NotLinked)
                {
                    anyNotLinked = true;
                }

                // If the machine is set to null and it's not because you selected not linked, set to closest machine
                if (entry.Machine == Entity.Null && !entry.NotLinked)
                {
                    entry.Machine = ProductionSchematic.FindClosestProcessor(position, entry.Ingredient, Entity.Null);
                    // Written back so that accepting the panel saves the automatically chosen
                    // machine.
                    _schematicEntries[i] = entry;
                }

                var groupId = Database.GetIngredientGroup(entry.Ingredient.ItemId);
                // Keeps the null entry, plus each processor whose input group is empty or equals
                // the ingredient's group and whose process bit is set in the ingredient's mask;
                // for example, a machine with Process 2 is kept only if bit 2 is set.
                var allowedMachines = machineList.Where<MachineEntry>(m => {
                    if (m.Entity == Entity.Null)
                    {
                        // Invalid entry so it's okay
                        return true;
                    }

                    if (m.Machine.IsProcessor)
                    {
                        if (m.Machine.InputIngredientGroupId != Guid.Empty && m.Machine.InputIngredientGroupId != groupId)
                        {
                            return false; // Group does not match
                        }

                        if (entry.Ingredient.Processes.IsSet((int)m.Machine.Process))
                        {
                            // The process of the machine is included in the this particular ingredient
                            return true;
                        }
                        else
                        {
                            return false; // Process is not valid for the ingredient
                        }
                    }
                    else
                    {
                        return false; // This path shouldn't be possible, as machines in the list are only ones that has a machine component
                    }
                }).ToList();

                // The entry index i is handed to the element so its change callbacks address this
                // exact slot of _schematicEntries.
                element.AddProcess(entry.Ingredient, i, entry.Machine, allowedMachines);
                    
                var rect = element.GetComponent<RectTransform>();
                if (rect != null)
                {
                    GameManager.Tutorial.Graphics.AddGraphicRect("TB_03.2.1", "processtype" + i, rect);
                    GameManager.Tutorial.Graphics.AddGraphicRect("TB_03.8", "processtype" + i, rect);
                }
            }
        }

        // The toggle shows on only when no processed entry is marked as not linked.
        autolinkToggle.SetState(!anyNotLinked);
    }

    // Entry at index changed to point to a new machine. Update the local schematic, which we'll save after clicking ok
    void OnEntryChanged(int index, int machineCount, Entity machine)
    {
        var entry = _schematicEntries[index];
        entry.Machine = machine;
        // NotLinked is set only when null was chosen from a non-empty list, e.g. null with 3
        // options marks it, while null with 0 options does not.
        entry.NotLinked = (machine == Entity.Null && machineCount > 0);
        _schematicEntries[index] = entry;
    }

    /// <summary>
    /// Switching cookers loads that cooker's schematic and rebuilds the list from its buffer,
    /// dropping edits made for the previous cooker.
    /// </summary>
    void OnCookerChanged(int index, int count, Entity cooker)
    {
        _cooker = cooker;
        (_schematicEntity, _schematic) = ProductionSchematic.GetSchematic(Product, _cooker);
        CreateList();
    }

    public void OnAutofillToggle(bool isOn)
    {
        if (isOn)
        {
            AutofillNotLinkedEntries();
        }
        else
        {
            UnlinkAllEntries();
        }
    }

    /// <summary>
    /// Only entries marked not linked get the processor closest to the cooker. Each one is marked
    /// linked even if the search returns null, but its row is refreshed only when a machine was
    /// found.
    /// </summary>
    public void AutofillNotLinkedEntries()
    {
        Translation position = new Translation();
        if (_cooker != Entity.Null)
        {
            position = _manager.GetComponentData<Translation>(_cooker);
        }

        for (int i = 0; i < _schematicEntries.Length; i++)
        {
            var entry = _schematicEntries[i];

            // If the machine isn't a processor, it cant be not linked
            if (entry.Ingredient.Processes.Value == 0)
                continue;

            if (entry.NotLinked)
            {
                entry.Machine = ProductionSchematic.FindClosestProcessor(position, entry.Ingredient, Entity.Null);
                entry.NotLinked = false;
                _schematicEntries[i] = entry;

                if (entry.Machine != Entity.Null)
                {
                    FindElement(entry.Ingredient).UpdateEntry(i, entry.Machine);
                }
            }
        }
    }

    /// <summary>
    /// Every entry that has processes is set to null and not linked, and its row is refreshed to
    /// show it.
    /// </summary>
    public void UnlinkAllEntries()
    {
        for (int i = 0; i < _schematicEntries.Length; i++)
        {
            var entry = _schematicEntries[i];

            // If the machine isn't a processor, it cant be not linked
            if (entry.Ingredient.Processes.Value == 0)
                continue;

            entry.NotLinked = true;
            entry.Machine = Entity.Null;
            _schematicEntries[i] = entry;

            FindElement(entry.Ingredient).UpdateEntry(i, entry.Machine);
        }
    }

    /// <summary>
    /// Returns the first row whose ingredient id matches, or null when none does.
    /// </summary>
    ProductionSchematicListElement FindElement(InventoryUnit ingredient)
    {
        return _elements.Find(e => e.Ingredient.ItemId == ingredient.ItemId);
    }

    public void OnAcceptKey(InputAction.CallbackContext ctx)
    {
        OnAcceptButton();
    }

    /// <summary>
    /// The order matters: the cooker is stored first, then SendOrders gets both the old buffer
    /// contents and the edited copy, and only after that is the buffer overwritten with the edits.
    /// </summary>
    public void OnAcceptButton()
    {
        if (_allowCookerSelection)
        {
            var schematic = _manager.GetComponentData<ProductionSchematic>(_schematicEntity);
            schematic.Cooker = _cooker;
            _manager.SetComponentData(_schematicEntity, schematic);
        }

        GameManager.Tutorial.ActivateTutorial("TB_01.11");

        var schematicEntries = _manager.GetBuffer<ProductionSchematic.ProcessingEntry>(_schematicEntity);
        var entries = new NativeArray<ProductionSchematic.ProcessingEntry>(schematicEntries.AsNativeArray(), Allocator.TempJob);
        // The schematic entity is passed as null when there is no cooker.
        ProductionSchematic.SendOrders(new EntityCommandBuffer(), _cooker != Entity.Null ? _schematicEntity : Entity.Null, entries, _schematicEntries, _modifyExisting, true);
        entries.Dispose();

        // Write back to schematic buffer
        schematicEntries = _manager.GetBuffer<ProductionSchematic.ProcessingEntry>(_schematicEntity);
        schematicEntries.Clear();
        schematicEntries.CopyFrom(_schematicEntries);

        _callback?.Invoke(true, _schematicEntity);
        AudioManager.PlayAudio("ui_green_big_confirmation_checkbox");
        Hide();
    }

    /// <summary>
    /// Nothing is written to the schematic buffer, so the working copy's edits are dropped when
    /// Hide disposes it.
    /// </summary>
    public void OnCancelButton()
    {
        GameManager.Tutorial.SetBarkGraphicState("TB_03.8", 4, -1, -1);
        _callback?.Invoke(false, _schematicEntity);
        Hide();
    }    
    
    public void Hide()
    {
        // Guarded by IsVisible so a second call does nothing and never disposes the array twice.
        if (IsVisible)
        {
            World.DefaultGameObjectInjectionWorld.GetExistingSystem<GameTimeSystem>().Resume();
            GameManager.UIManager.BlockTimeControl = false;
            GameManager.Tutorial.SetBarkGraphicState("TB_03.7", 0);
            _isVisible = false;
            GameManager.UIManager.BlockEntityPanels = false;
            GameManager.UIManager.constructionButtons.SetEnabled(true);
            GameManager.Input.Actions.MainView.Submit.performed -= OnAcceptKey;
            _schematicEntries.Dispose();
            Destroy(gameObject);
        }
    }

    Entity GetMachine(InventoryUnit ingredient)
    {
        return ProductionSchematic.FindClosestProcessor(new Translation(), ingredient, Entity.Null);
    }

    /// <summary>
    /// One selectable option: Index is its position in the list it was built for, a null Entity
    /// stands for the "not linked / select closest" choice, and Machine is filled only for machines
    /// from the machine query.
    /// </summary>
    public struct MachineEntry
    {
        public int Index;
        public Entity Entity;
        public Machine Machine;
    }

    public void OnPointerEnter(PointerEventData eventData)
    {
    }

    /// <summary>
    /// While the tutorial is enabled, the autolink toggle can be used only after that tutorial step
    /// has already been played; otherwise it is always usable.
    /// </summary>
    public void CheckTutorial()
    {
        if (GameManager.Tutorial.IsTutorialEnabled())
        {
            autolinkToggle.GetComponent<Button>().interactable = GameManager.Tutorial.AlreadyPlayed("TB_03.17");
        }
        else
        {
            autolinkToggle.GetComponent<Button>().interactable = true;
        }
    }    
}
