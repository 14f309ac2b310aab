/*
 * Places tutorial pointer arrows for the current tutorial step. Initialize finds the step's entry
 * in arrowData by id and spawns its preset arrows under arrowParent. UpdateCustomArrows then
 * rebuilds the step-specific arrows under customArrowParent from live UI panels, ECS entity state
 * and the progress flags kept here. The event methods set those flags while their step is current,
 * and most of them re-run UpdateCustomArrows. Hide, Minimize and Maximize act on the children of
 * both parents.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.EventSystems;
using Unity.Entities;
using Unity.Collections;

public class TutorialArrowManager : MonoBehaviour
{
    /// <summary>
    /// Per-step arrow sets, matched against the id passed to Initialize.
    /// </summary>
    public List<TutorialArrow> arrowData = new List<TutorialArrow>();
    public GameObject arrowPrefab;
    public RectTransform arrowParent;
    public RectTransform customArrowParent;

    /// <summary>
    /// Entry picked by the last matching Initialize; every step check below compares its id. While
    /// it is null, UpdateCustomArrows and the event methods return at once.
    /// </summary>
    private TutorialArrow _currentArrow;

    public Transform ingredientList;
    public RectTransform ingredientBook;
    public GameObject processingPage;
    public RectTransform editingButton, finishButton, thymeSlot, alchemyHerbsButton, alchemyNextButton;
    public GameObject constructionStatus;
    public RectTransform buildConstructionStart, buildEquipmentButton, buildResearchButton;
    public Transform equipmentMenu, wholesaleCategory;

    /// <summary>
    /// Progress flags for specific steps, read by UpdateCustomArrows to choose arrows; nothing in
    /// this class resets them.
    /// </summary>
    public bool ingredientEditedRight;
    /// <summary>
    /// Distinct slots reported through NightshadeMoved during TB_04.1.
    /// </summary>
    public List<int> nightshadeMoved;
    public bool hasNightshade, hasNightshadeSlot, hasThyme, hasThymeSlot;
    public RectTransform nightshadeVisible, thymeVisible;
    public RectTransform marketingTab, marketingStrategy, marketingCampaign, marketingEndorsement;
    /// <summary>
    /// Number of ProductCustomized calls during TB_09.3; any value above zero moves the arrows to
    /// the marketing controls.
    /// </summary>
    public int productCustomized;
    public bool cabinetClicked, researchBuilt, palletConstruction, palletProduction;

    /// <summary>
    /// Searched by TB_18 for ProductionPanel children to hide.
    /// </summary>
    public Transform PopupCanvas;
    public NotificationPanel notificationPanel;

    /// <summary>
    /// Spawns the preset arrows of the first matching entry into arrowParent (custom false),
    /// skipping arrows with no target. Arrows from earlier calls are not removed here; Hide does
    /// that. When no entry matches, _currentArrow keeps its earlier value.
    /// </summary>
    public void Initialize(string id)
    {
        for (int i = 0; i < arrowData.Count; i++)
        {
            if (arrowData[i].id == id)
            {
                _currentArrow = arrowData[i];
                for (int j = 0; j < arrowData[i].arrows.Count; j++)
                {
                    if (arrowData[i].arrows[j].target != null)
                    {
                        SpawnArrow(arrowData[i].arrows[j].direction, arrowData[i].arrows[j].target, arrowData[i].arrows[j].offset, arrowData[i].arrows[j].animate, false);
                    }
                }
                // Stopping at the first match keeps a duplicate id from spawning a second set.
                break;
            }
        }

        //Special cases
        if (!id.Contains("CB"))
        {
            // Ids containing "CB" skip the immediate rebuild, so their custom arrows appear only
            // once an event method or UpdateCustomArrowsDelayed calls UpdateCustomArrows.
            UpdateCustomArrows();
        }
    }

    /// <summary>
    /// Destroys every arrow under both parents; Unity defers the destruction until after the
    /// current Update loop, so the objects remain children until then.
    /// </summary>
    public void Hide()
    {
        foreach (Transform child in arrowParent)
        {
            Destroy(child.gameObject);
        }
        foreach (Transform child in customArrowParent)
        {
            Destroy(child.gameObject);
        }
    }

    public void Maximize()
    {
        foreach (Transform child in arrowParent)
        {
            child.gameObject.SetActive(true);
        }
        foreach (Transform child in customArrowParent)
        {
            child.gameObject.SetActive(true);
        }
    }

    /// <summary>
    /// Hides the arrows without destroying them, so Maximize can restore the same set without a
    /// rebuild.
    /// </summary>
    public void Minimize()
    {
        foreach (Transform child in arrowParent)
        {
            child.gameObject.SetActive(false);
        }
        foreach (Transform child in customArrowParent)
        {
            child.gameObject.SetActive(false);
        }
    }

    /// <summary>
    /// Clears customArrowParent, then runs the block whose id equals _currentArrow.id. All the ids
    /// compared below are distinct, so at most one block acts per call. Several blocks also show,
    /// hide or destroy the preset arrows, or open and close panels, so a call has effects beyond
    /// custom arrows.
    /// </summary>
    public void UpdateCustomArrows()
    {
        if (!TutorialManager.TutorialActive)
        {
            return;
        }

        if (_currentArrow == null)
            return;

        // Clearing first keeps repeated calls from stacking duplicates; SpawnArrow's default
        // custom=true puts each arrow below back under this parent.
        foreach (Transform child in customArrowParent)
        {
            Destroy(child.gameObject);
        }

        if (_currentArrow.id == "TB_03.2" && nightshadeVisible != null)
        {
            // Across this method, Left arrows take a positive x offset, Down arrows a positive y,
            // Up a negative y and Right a negative x.
            SpawnArrow(TutorialArrowDirections.Left, nightshadeVisible, new Vector2(120, 0), true);
        }

        if (_currentArrow.id == "TB_04.1")
        {
            // The book arrow appears once more than one distinct slot is recorded: reports of
            // slots 2, 2 and 5 give the list [2, 5], which has a count of 2.
            if (nightshadeMoved.Count > 1)
            {
                SpawnArrow(TutorialArrowDirections.Left, ingredientBook, new Vector2(300, 0), true);
            }
        }

        if (_currentArrow.id == "TB_04.2")
        {
            // While nightshade is not held, the preset arrows are hidden and the thyme arrows
            // guide instead.
            if (hasNightshade == false)
            {
                foreach (Transform child in arrowParent)
                {
                    child.gameObject.SetActive(false);
                }

                if (hasThyme == false && thymeVisible != null)
                {
                    bool noThyme = true;
                    // The thyme arrow is left out while a drag is in progress and the drag icon
                    // holds Nightshade.
                    if (Database.GetItem<Database.Ingredient>(GameManager.UIManager.alchemyView.dragIcon.Ingredient.Id).IngredientName == "Nightshade" &&
                        GameManager.UIManager.alchemyView.DragObject != null)
                    {
                        noThyme = false;
                    }
                    if (noThyme)
                    {
                        SpawnArrow(TutorialArrowDirections.Left, thymeVisible, new Vector2(120, 0), true);
                    }
                }
                // The slot arrow uses animate false, so it does not animate.
                if (hasThymeSlot == false)
                {
                    SpawnArrow(TutorialArrowDirections.Down, thymeSlot, new Vector2(0, 60), false);
                }
            }
            else
            {
                // With nightshade held, the preset arrows return. The custom ones are hidden as
                // well, because the Destroy calls above take effect only later.
                foreach (Transform child in arrowParent)
                {
                    child.gameObject.SetActive(true);
                }
                foreach (Transform child in customArrowParent)
                {
                    child.gameObject.SetActive(false);
                }
            }
        }

        // Points at the nightshade item until it is held; a missing nightshadeVisible reference
        // skips the arrow.
        if (_currentArrow.id == "TB_05.2" && hasNightshade == false && nightshadeVisible)
        {
            SpawnArrow(TutorialArrowDirections.Left, nightshadeVisible, new Vector2(120, 0), true);
        }

        if (_currentArrow.id == "TB_06.2")
        {
            SpawnArrow(TutorialArrowDirections.Left, ingredientBook, new Vector2(300, 0), false);
        }

        if (_currentArrow.id == "TB_07.1")
        {
            // The preset arrows for this step stay hidden until IngredientEdited sets
            // ingredientEditedRight.
            foreach (Transform child in arrowParent)
            {
                child.gameObject.SetActive(ingredientEditedRight);
            }

            // If the processing page is open, the arrow points at the finish button after a
            // correct edit and at the editing button before one. If the page is closed, it points
            // at the nightshade item until that item is held.
            if (processingPage.activeSelf)
            {
                if (ingredientEditedRight)
                {
                    SpawnArrow(TutorialArrowDirections.Up, finishButton, new Vector2(0, -60), true);
                }
                else
                {
                    SpawnArrow(TutorialArrowDirections.Left, editingButton, new Vector2(80, 0), true);
                }
            }
            else if (hasNightshade == false && nightshadeVisible)
            {
                SpawnArrow(TutorialArrowDirections.Left, nightshadeVisible, new Vector2(60, 0), true);
            }
        }

        if (_currentArrow.id == "TB_07.2")
        {
            foreach (Transform child in arrowParent)
            {
                child.gameObject.SetActive(ingredientEditedRight);
            }

            // Same gating as TB_07.1, but the nightshade arrow also waits for the correct edit.
            if (hasNightshade == false && ingredientEditedRight && nightshadeVisible)
            {
                SpawnArrow(TutorialArrowDirections.Left, nightshadeVisible, new Vector2(60, 0), true);
            }
        }

        if (_currentArrow.id == "TB_09.3")
        {
            // On the Marketing tab, each of the three marketing options gets an arrow; on any
            // other tab, the tab itself gets one.
            if (productCustomized > 0)
            {
                if (GameManager.UIManager.alchemyView.productView.CurrentTab == ProductCreationView.ProductCreationTab.Marketing)
                {
                    SpawnArrow(TutorialArrowDirections.Left, marketingStrategy, new Vector2(200, 0), false);
                    SpawnArrow(TutorialArrowDirections.Left, marketingCampaign, new Vector2(200, 0), false);
                    SpawnArrow(TutorialArrowDirections.Left, marketingEndorsement, new Vector2(200, 0), false);
                }
                else
                {
                    SpawnArrow(TutorialArrowDirections.Down, marketingTab, new Vector2(0, 80), true);
                }
            }
        }

        if (_currentArrow.id == "TB_12.2")
        {
            // FindEquipment returns null when no matching machine is spawned, and then no arrow is
            // shown.
            Transform eq = FindEquipment("cooker");
            if (eq != null)
            {
                SpawnArrow(TutorialArrowDirections.Down, eq, new Vector2(0, 120), false);
            }
        }

        if (_currentArrow.id == "TB_12.3")
        {
            // Once the construction status shows, the preset arrows are replaced by one on the
            // build-equipment button.
            if (constructionStatus.activeSelf)
            {
                foreach (Transform child in arrowParent)
                {
                    Destroy(child.gameObject);
                }
                SpawnArrow(TutorialArrowDirections.Down, buildEquipmentButton, new Vector2(0, 60), true);
            }
        }

        if (_currentArrow.id == "TB_13")
        {
            if (equipmentMenu.gameObject.activeInHierarchy)
            {
                // Every picker entry whose icon sprite name contains "kiln", ignoring case, gets
                // an arrow, so several kiln entries give several arrows.
                foreach (Transform child in equipmentMenu)
                {
                    RoomContentPickerElement roomContentPickerElement = child.GetComponent<RoomContentPickerElement>();
                    if (roomContentPickerElement != null)
                    {
                        if (roomContentPickerElement.icon.sprite.name.ToLower().Contains("kiln"))
                        {
                            RectTransform target = roomContentPickerElement.GetComponent<RectTransform>();
                            if (target != null)
                            {
                                SpawnArrow(TutorialArrowDirections.Right, target, new Vector2(-80, 40), true);
                            }
                        }
                    }
                }
            }
        }

        if (_currentArrow.id == "TB_15.1")
        {
            Transform eq = FindEquipment("bottler");
            if (eq != null)
            {
                SpawnArrow(TutorialArrowDirections.Down, eq, new Vector2(0, 120), false);
            }
        }

        if (_currentArrow.id == "TB_16.2")
        {
            foreach (Transform child in customArrowParent)
            {
                Destroy(child.gameObject);
            }
            // When the panel is closed, this call opens it and spawns nothing; a later call made
            // while the panel is visible adds the arrows.
            if (GameManager.UIManager.wholesalePanel.IsVisible)
            {
                // These flags limit each ingredient to one arrow: the first Thyme entry and the
                // first Nightshade entry, in child order.
                bool thymeHightlight = false, nightshadeHightlight = false;
                WholesaleListElement[] child = wholesaleCategory.GetComponentsInChildren<WholesaleListElement>();
                for (int i = 0; i < child.Length; i++)
                {
                    Database.Ingredient ing = Database.GetItem<Database.Ingredient>(child[i].ingredientIcon.Ingredient.id);
                    if (ing.IngredientName == "Thyme" && thymeHightlight == false)
                    {
                        SpawnArrow(TutorialArrowDirections.Left, child[i].GetComponent<RectTransform>(), new Vector2(400, 0), true);
                        thymeHightlight = true;
                    }
                    if (ing.IngredientName == "Nightshade" && nightshadeHightlight == false)
                    {
                        SpawnArrow(TutorialArrowDirections.Left, child[i].GetComponent<RectTransform>(), new Vector2(400, 0), true);
                        nightshadeHightlight = true;
                    }
                }
            }
            else
            {
                GameManager.UIManager.OnWholesalesButton();
            }
        }

        if (_currentArrow.id == "TB_17")
        {
            // Closes the wholesale panel if it is open, then points at the first cooker found.
            if (GameManager.UIManager.wholesalePanel.IsVisible)
            {
                GameManager.UIManager.wholesalePanel.Hide();
            }
            Transform eq = FindEquipment("cooker");
            if (eq != null)
            {
                SpawnArrow(TutorialArrowDirections.Down, eq, new Vector2(0, 120), true);
            }
        }

        if (_currentArrow.id == "TB_18")
        {
            // Hides every ProductionPanel that is a direct child of PopupCanvas; this step spawns
            // no arrow.
            foreach (Transform child in PopupCanvas)
            {
                ProductionPanel panel = child.GetComponent<ProductionPanel>();
                if (panel != null)
                {
                    panel.Hide();
                }
            }
        }

        if (_currentArrow.id == "TB_19")
        {
            // Only in the ledger's Workers mode, the preset arrows are replaced by one on the
            // second toggle of the workers panel.
            if (GameManager.UIManager.ledgerPanel.IsVisible && GameManager.UIManager.ledgerPanel.CheckMode(LedgerPanel.Mode.Workers))
            {
                foreach (Transform child in arrowParent)
                {
                    Destroy(child.gameObject);
                }
                RectTransform target = GameManager.UIManager.ledgerPanel.workersPanel.Toggles[1].GetComponent<RectTransform>();
                if (target != null)
                {
                    SpawnArrow(TutorialArrowDirections.Down, target, new Vector2(0, 60), true);
                }
            }
        }

        // Points at the first cabinet storage until CabinetClicked sets the flag.
        if (_currentArrow.id == "TB_22" && cabinetClicked == false)
        {
            Transform eq = FindStorage("cabinet");
            if (eq != null)
            {
                SpawnArrow(TutorialArrowDirections.Down, eq, new Vector2(0, 120), true);
            }
        }

        if (_currentArrow.id == "DS_01.2")
        {
            // Before research is built, and while the construction status shows, the preset arrows
            // are cleared. The arrow then goes to a "research" picker entry if the equipment menu
            // is open, or to the build-research button if not. Once research is built, the presets
            // are cleared and, while the research tree is closed, the arrow goes to the first
            // "alchemy" laboratory kit.
            if (researchBuilt == false)
            {
                if (constructionStatus.activeSelf)
                {
                    foreach (Transform child in arrowParent)
                    {
                        Destroy(child.gameObject);
                    }

                    if (equipmentMenu.gameObject.activeInHierarchy)
                    {
                        foreach (Transform child in equipmentMenu)
                        {
                            RoomContentPickerElement roomContentPickerElement = child.GetComponent<RoomContentPickerElement>();
                            if (roomContentPickerElement != null)
                            {
                                if (roomContentPickerElement.icon.sprite.name.ToLower().Contains("research"))
                                {
                                    RectTransform target = roomContentPickerElement.GetComponent<RectTransform>();
                                    if (target != null)
                                    {
                                        SpawnArrow(TutorialArrowDirections.Right, target, new Vector2(-80, 40), true);
                                    }
                                }
                            }
                        }
                    }
                    else
                    {
                        SpawnArrow(TutorialArrowDirections.Down, buildResearchButton, new Vector2(0, 60), true);
                    }
                }
            }
            else
            {
                foreach (Transform child in arrowParent)
                {
                    Destroy(child.gameObject);
                }

                if (GameManager.UIManager.researchTree.IsVisible == false)
                {
                    Transform eq = FindLaboratoryKit("alchemy");
                    if (eq != null)
                    {
                        SpawnArrow(TutorialArrowDirections.Down, eq, new Vector2(0, 120), true);
                    }
                }
            }
        }

        if (_currentArrow.id == "DS_02.2")
        {
            // Acts while the ledger is open in any mode except Goals and targets Toggles[5].
            // DS_03.2 below does the same with Toggles[3] and Segments.
            if (GameManager.UIManager.ledgerPanel.IsVisible && GameManager.UIManager.ledgerPanel.CheckMode(LedgerPanel.Mode.Goals) == false)
            {
                foreach (Transform child in arrowParent)
                {
                    Destroy(child.gameObject);
                }
                RectTransform target = GameManager.UIManager.ledgerPanel.Toggles[5].GetComponent<RectTransform>();
                if (target != null)
                {
                    SpawnArrow(TutorialArrowDirections.Down, target, new Vector2(0, 60), true);
                }
            }
        }

        if (_currentArrow.id == "DS_03.2")
        {
            if (GameManager.UIManager.ledgerPanel.IsVisible && GameManager.UIManager.ledgerPanel.CheckMode(LedgerPanel.Mode.Segments) == false)
            {
                foreach (Transform child in arrowParent)
                {
                    Destroy(child.gameObject);
                }
                RectTransform target = GameManager.UIManager.ledgerPanel.Toggles[3].GetComponent<RectTransform>();
                if (target != null)
                {
                    SpawnArrow(TutorialArrowDirections.Down, target, new Vector2(0, 60), true);
                }
            }
        }

        if (_currentArrow.id == "CB_07")
        {
            // Three stages in order: the construction start button until
            // ConstructionButtonPressed, then the equipment button until ProductionButtonPressed,
            // then each "pallet" entry in the open equipment menu.
            if (palletConstruction == false)
            {
                SpawnArrow(TutorialArrowDirections.Down, buildConstructionStart, new Vector2(0, 80), true);
            }
            else if (palletProduction == false)
            {
                SpawnArrow(TutorialArrowDirections.Down, buildEquipmentButton, new Vector2(0, 80), true);
            }
            else if (equipmentMenu.gameObject.activeInHierarchy)
            {
                foreach (Transform child in equipmentMenu)
                {
                    RoomContentPickerElement pickerElement = child.GetComponent<RoomContentPickerElement>();
                    if (pickerElement != null && pickerElement.icon.sprite.name.ToLower().Contains("pallet"))
                    {
                        RectTransform target = pickerElement.GetComponent<RectTransform>();
                        if (target != null)
                        {
                            SpawnArrow(TutorialArrowDirections.Right, target, new Vector2(-80, 40), true);
                        }
                    }
                }
            }
        }

        if (_currentArrow.id == "CB_12")
        {
            // Starts the notification panel's highlight; StopNotificationHightlight ends it.
            notificationPanel.Highlight(false, true);
        }

        if (_currentArrow.id == "CB_16")
        {
            EntityManager entityManager = World.DefaultGameObjectInjectionWorld.EntityManager;
            // The query belongs to the AssignOrders system and is not disposed here. Only the
            // Persistent entity array must be disposed after the loop.
            EntityQuery workerQuery = World.DefaultGameObjectInjectionWorld.GetExistingSystem<WorkManager.AssignOrders>().workerQuery;
            NativeArray<Entity> entities = workerQuery.ToEntityArray(Allocator.Persistent);
            for (int i = 0; i < entities.Length; i++)
            {
                var c_state = entityManager.GetComponentData<Worker.State>(entities[i]);
                // Each worker whose mood state is Angry gets its own arrow over its spawned
                // GameObject.
                if (c_state.MoodStatus == Worker.MoodState.Angry)
                {
                    MonoPrefabState monoPrefabState = entityManager.GetComponentData<MonoPrefabState>(entities[i]);
                    GameObject npc = GameManager.AssetManager.GetSpawnedObject(monoPrefabState.SpawnIndex).gameObject;
                    SpawnArrow(TutorialArrowDirections.Down, npc.transform, new Vector2(0, 80), true);
                }
            }

            entities.Dispose();
        }
    }

    /// <summary>
    /// Scans the entities that have Machine, EntityPrefab and MonoPrefabState for a prefab name
    /// containing equipmentName. Only the prefab name is lowered, so callers pass lowercase text:
    /// for example, "CookerLarge" lowers to "cookerlarge" and matches "cooker". A match whose
    /// spawned object is null is skipped, and the search continues.
    /// </summary>
    private Transform FindEquipment(string equipmentName)
    {
        EntityManager entityManager = World.DefaultGameObjectInjectionWorld.EntityManager;
        EntityQuery equipmentQuery = entityManager.CreateEntityQuery(new ComponentType[]
        {
            ComponentType.ReadOnly<Equipment.Machine>(),
            ComponentType.ReadOnly<EntityPrefab>(),
            ComponentType.ReadOnly<MonoPrefabState>()
        });
        NativeArray<Entity> entities = equipmentQuery.ToEntityArray(Allocator.TempJob);
        for (int i = 0; i < entities.Length; i++)
        {
            EntityPrefab entityPrefab = entityManager.GetComponentData<EntityPrefab>(entities[i]);
            if (entityPrefab.PrefabName.ToString().ToLower().Contains(equipmentName))
            {
                MonoPrefabState monoPrefabState = entityManager.GetComponentData<MonoPrefabState>(entities[i]);
                AssetManager.SpawnedObject equipment = GameManager.AssetManager.GetSpawnedObject(monoPrefabState.SpawnIndex);
                if (equipment.gameObject != null)
                {
                    // The TempJob array and the query created above are disposed on this early
                    // return as well as at the end; skipping either would leak native memory.
                    entities.Dispose();
                    equipmentQuery.Dispose();
                    return equipment.gameObject.transform;
                }
            }
        }
        entities.Dispose();
        equipmentQuery.Dispose();
        return null;
    }

    /// <summary>
    /// Same search as FindEquipment, over entities that carry LaboratoryKit.
    /// </summary>
    private Transform FindLaboratoryKit(string kitName)
    {
        EntityManager entityManager = World.DefaultGameObjectInjectionWorld.EntityManager;
        EntityQuery kitQuery = entityManager.CreateEntityQuery(new ComponentType[]
        {
            ComponentType.ReadOnly<LaboratoryKit>(),
            ComponentType.ReadOnly<EntityPrefab>(),
            ComponentType.ReadOnly<MonoPrefabState>()
        });
        NativeArray<Entity> entities = kitQuery.ToEntityArray(Allocator.TempJob);
        for (int i = 0; i < entities.Length; i++)
        {
            EntityPrefab entityPrefab = entityManager.GetComponentData<EntityPrefab>(entities[i]);
            if (entityPrefab.PrefabName.ToString().ToLower().Contains(kitName))
            {
                MonoPrefabState monoPrefabState = entityManager.GetComponentData<MonoPrefabState>(entities[i]);
                AssetManager.SpawnedObject laboratoryKit = GameManager.AssetManager.GetSpawnedObject(monoPrefabState.SpawnIndex);
                if (laboratoryKit.gameObject != null)
                {
                    entities.Dispose();
                    kitQuery.Dispose();
                    return laboratoryKit.gameObject.transform;
                }
            }
        }
        entities.Dispose();
        kitQuery.Dispose();
        return null;
    }

    /// <summary>
    /// Same search as FindEquipment, over entities that carry Storage.StorageUnit.
    /// </summary>
    private Transform FindStorage(string storageName)
    {
        EntityManager entityManager = World.DefaultGameObjectInjectionWorld.EntityManager;
        EntityQuery storageQuery = entityManager.CreateEntityQuery(new ComponentType[]
        {
            ComponentType.ReadOnly<Storage.StorageUnit>(),
            ComponentType.ReadOnly<EntityPrefab>(),
            ComponentType.ReadOnly<MonoPrefabState>()
        });
        NativeArray<Entity> entities = storageQuery.ToEntityArray(Allocator.TempJob);
        for (int i = 0; i < entities.Length; i++)
        {
            EntityPrefab entityPrefab = entityManager.GetComponentData<EntityPrefab>(entities[i]);
            if (entityPrefab.PrefabName.ToString().ToLower().Contains(storageName))
            {
                MonoPrefabState monoPrefabState = entityManager.GetComponentData<MonoPrefabState>(entities[i]);
                AssetManager.SpawnedObject storage = GameManager.AssetManager.GetSpawnedObject(monoPrefabState.SpawnIndex);
                if (storage.gameObject != null)
                {
                    entities.Dispose();
                    storageQuery.Dispose();
                    return storage.gameObject.transform;
                }
            }
        }
        entities.Dispose();
        storageQuery.Dispose();
        return null;
    }

    /// <summary>
    /// Instantiates arrowPrefab under customArrowParent by default, or under arrowParent when
    /// custom is false, and fetches its TutorialArrowObject. This overload receives world
    /// Transforms such as equipment and NPCs. A RectTransform argument binds to the overload below,
    /// because that is the more specific type.
    /// </summary>
    void SpawnArrow(TutorialArrowDirections direction, Transform target, Vector2 offset, bool animate = true, bool custom = true)
    {
        var parent = custom ? customArrowParent : arrowParent;
        GameObject arrowObject = Instantiate(arrowPrefab, parent);
        TutorialArrowObject arrowComp = arrowObject.GetComponent<TutorialArrowObject>();
    }

    void SpawnArrow(TutorialArrowDirections direction, RectTransform target, Vector2 offset, bool animate = true, bool custom = true)
    {
        var parent = custom ? customArrowParent : arrowParent;
        GameObject arrowObject = Instantiate(arrowPrefab, parent);
        TutorialArrowObject arrowComp = arrowObject.GetComponent<TutorialArrowObject>();
    }

    /// <summary>
    /// Runs UpdateCustomArrows at the end of the current frame, after that frame's pending Destroy
    /// calls and UI changes have taken effect.
    /// </summary>
    public void UpdateCustomArrowsDelayed()
    {
        StartCoroutine(UpdateDelayed());
    }

    private IEnumerator UpdateDelayed()
    {
        yield return new WaitForEndOfFrame();
        UpdateCustomArrows();
    }

    /// <summary>
    /// Records each slot once, but does not rebuild the arrows; the book arrow appears on the next
    /// UpdateCustomArrows call.
    /// </summary>
    public void NightshadeMoved(int slot)
    {
        if (!TutorialManager.TutorialActive)
        {
            return;
        }

        if (_currentArrow == null)
            return;

        if (_currentArrow.id == "TB_04.1")
        {
            if (!nightshadeMoved.Contains(slot))
            {
                nightshadeMoved.Add(slot);
            }
        }
    }

    public void IngredientEdited()
    {
        if (!TutorialManager.TutorialActive)
        {
            return;
        }

        if (_currentArrow == null)
            return;

        if (_currentArrow.id == "TB_07.1")
        {
            // Setting the flag and rebuilding at once reveals the preset arrows and switches the
            // page arrow to the finish button.
            ingredientEditedRight = true;
            UpdateCustomArrows();
        }
    }

    public void ProductCustomized()
    {
        if (!TutorialManager.TutorialActive)
        {
            return;
        }

        if (_currentArrow == null)
            return;

        if (_currentArrow.id == "TB_09.3")
        {
            // Each call adds one, but the check in UpdateCustomArrows needs only the first.
            productCustomized++;
            UpdateCustomArrows();
        }
    }

    public void CabinetClicked()
    {
        if (!TutorialManager.TutorialActive)
        {
            return;
        }

        if (_currentArrow == null)
            return;

        if (_currentArrow.id == "TB_22")
        {
            cabinetClicked = true;
            UpdateCustomArrows();
        }
    }

    public void ConstructionButtonPressed()
    {
        if (!TutorialManager.TutorialActive)
        {
            return;
        }

        if (_currentArrow == null)
            return;

        if (_currentArrow.id == "CB_07")
        {
            palletConstruction = true;
            UpdateCustomArrows();
        }
    }

    public void ProductionButtonPressed()
    {
        if (!TutorialManager.TutorialActive)
        {
            return;
        }

        if (_currentArrow == null)
            return;

        if (_currentArrow.id == "CB_07")
        {
            palletProduction = true;
            UpdateCustomArrows();
        }
    }

    public void StopNotificationHightlight()
    {
        notificationPanel.StopForcedHighlight();
    }

    /// <summary>
    /// With the entry null, UpdateCustomArrows and each event method return early until Initialize
    /// matches a new id; the flags keep their values.
    /// </summary>
    public void ClearArrows()
    {
        _currentArrow = null;
        UpdateCustomArrows();
    }
}

/// <summary>
/// Serializable so arrow sets can be filled in the Inspector; Initialize looks entries up by id.
/// </summary>
[Serializable]
public class TutorialArrow
{
    public string id;
    public List<TutorialArrowData> arrows;
}

[Serializable]
public class TutorialArrowData
{
    public TutorialArrowDirections direction;
    public RectTransform target;
    public Vector2 offset;
    /// <summary>
    /// Passed as SpawnArrow's animate argument for preset arrows.
    /// </summary>
    public bool animate = true;
}
