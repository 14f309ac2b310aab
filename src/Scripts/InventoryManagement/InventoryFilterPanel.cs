/*
 * Shows a popup that lets the player choose which mixtures, potions and raw or processed
 * ingredient groups an entity's inventories accept. Show indexes which potions each ingredient can
 * be taken from, then reads the Filter buffers of every entity in the owner's InventoryEntities
 * buffer into _foundFilters. It then builds one widget row per group and places the panel above
 * the target's collider. Each frame Update compares the owner's AutomaticFilter version with the
 * cached one and rebuilds when it differs. Save writes widget selections back through Filter and
 * AutomaticFilter, and copy and paste go through the shared UIManager.inventoryFilters list.
 */
using UnityEngine;
using System;
using System.Collections.Generic;
using Unity.Entities;
using Zallelia.Dbtool.Client;
using UnityEngine.AddressableAssets;
using UnityEngine.UI;
using System.Linq;
using static Inventory;
using TMPro;
using Unity.Collections;

public class InventoryFilterPanel : MonoPrefabPopupPanel
{
    /// <summary>
    /// Rows in display order. Index 0 is all, 1 room, 2 adjacent, 3 a separator, 4 mixtures, 5
    /// potions and 6 a separator, followed by a raw and a processed row for each visible ingredient
    /// group. BuildAvailableInventory fills rows 4 and 5 by these fixed indexes.
    /// </summary>
    List<InventoryFilterData> _dataList = new List<InventoryFilterData>();
    /// <summary>
    /// Snapshot of the filter entries, taken from the entity buffers or from the copied list.
    /// GroupFound, ItemFound, GroupHasItems and IsFilterEmpty all answer from this list.
    /// </summary>
    List<InventoryFilterFound> _foundFilters = new List<InventoryFilterFound>();
    /// <summary>
    /// Widgets built from _dataList. A row whose instance has no InventoryFilterElement is not
    /// added, so indexes here need not match _dataList.
    /// </summary>
    List<InventoryFilterElement> _elements = new List<InventoryFilterElement>();

    public Entity OwnerEntity;
    public GameObject elementPrefab;
    public RectTransform contentLayout;

    BoxCollider2D _collider;
    EntityManager _manager;
    AutomaticFilterType _automaticFilter;
    /// <summary>
    /// Cached AutomaticFilter.Version, or 0 when the owner has no AutomaticFilter, so Update also
    /// notices the component being added or removed.
    /// </summary>
    int _filterVersion;

    public Button copySettingsButton;
    public TextMeshProUGUI copySettingsText;
    public Color copySettingsEnabled;
    public Color copySettingsDisabled;

    public HideOnOutsideClick clickHide;
    public LedgerIngredientsHover ingredientHover;

    /// <summary>
    /// Maps each ingredient to the names of live potions whose recipe unit buffer contains it. It
    /// is filled by SetupPotions and read by the fallback path of ShowPopup.
    /// </summary>
    Dictionary<Ingredient, List<string>> _potions;

    /// <summary>
    /// _collider must be set before UpdatePosition, and _potions must be built before any hover can
    /// use it. GetCurrentFilters runs before BuildAvailableInventory so that _foundFilters and the
    /// automatic type are current when the new widgets receive this panel. BlockEntityPanels stays
    /// set until Hide clears it.
    /// </summary>
    public override void Show(Entity owner, GameObject targetObject, Transform parent)
    {
        base.Show(owner, targetObject, parent);

        OwnerEntity = owner;
        _manager = World.DefaultGameObjectInjectionWorld.EntityManager;
        GameManager.UIManager.BlockEntityPanels = true;
        _collider = targetObject.GetComponent<BoxCollider2D>();

        SetupPotions();

        GetCurrentFilters();

        BuildAvailableInventory();

        CheckPasteSettings();

        UpdatePosition();
    }

    /// <summary>
    /// Anchors the panel at the top centre of the target collider's bounds. The point goes world to
    /// screen through the main camera, then screen to the parent's local space with a null camera,
    /// which fits a screen-space overlay canvas. The result is lowered by 150 units, so a top
    /// centre at local (200, 300) puts the panel at (200, 150).
    /// </summary>
    void UpdatePosition()
    {
        Bounds bounds = _collider.bounds;
        Vector3 anchor = new Vector3(bounds.center.x, bounds.max.y);

        RectTransform rTransform = (RectTransform)transform;
        Vector2 point = RectTransformUtility.WorldToScreenPoint(Camera.main, anchor);
        Vector2 pos;

        RectTransformUtility.ScreenPointToLocalPointInRectangle((RectTransform)transform.parent, point,
            null, out pos);

        pos.y -= 150;
        rTransform.anchoredPosition = pos;
    }

    /// <summary>
    /// Polls the owner's AutomaticFilter every frame. A version change, including the component
    /// disappearing (read as 0), rereads the filters, rebuilds all rows and forces a layout pass in
    /// the same frame. Position is recomputed every frame so the panel follows the target when the
    /// camera moves.
    /// </summary>
    void Update()
    {
        int filterVersion = 0;
        if (_manager.HasComponent<Inventory.AutomaticFilter>(OwnerEntity))
        {
            filterVersion = _manager.GetComponentData<Inventory.AutomaticFilter>(OwnerEntity).Version;
        }

        if (filterVersion != _filterVersion)
        {
            _filterVersion = filterVersion;

            GetCurrentFilters();
            
            BuildAvailableInventory();

            UpdateLayout();
        }

        UpdatePosition();
    }

    public override void Hide()
    {
        base.Hide();

        GameManager.UIManager.BlockEntityPanels = false;

        // The panel was created through Addressables, so releasing the instance also destroys this
        // object.
        Addressables.ReleaseInstance(gameObject);
    }

    /// <summary>
    /// Rebuilds every row and widget from scratch. Fixed rows come first, then raw and processed
    /// pairs, then inventory units are distributed into those rows and deduplicated.
    /// </summary>
    void BuildAvailableInventory()
    {
        _dataList.Clear();

        InventoryFilterData data = new InventoryFilterData();
        data.group.name = Localize.GetText("InventoryFilter/All");
        data.group.groupType = InventoryFilterGroupType.all;
        _dataList.Add(data);

        data = new InventoryFilterData();
        data.group.name = Localize.GetText("InventoryFilter/UsedInRoom");
        data.group.groupType = InventoryFilterGroupType.roomcontent;
        _dataList.Add(data);

        data = new InventoryFilterData();
        data.group.name = Localize.GetText("InventoryFilter/UsedInMachine");
        data.group.groupType = InventoryFilterGroupType.adjacentcontent;
        _dataList.Add(data);

        data = new InventoryFilterData();
        // Separator rows carry a plain name and no localized text, and ConvertFilterType maps them
        // to None, so Save skips them.
        data.group.name = "Separator";
        data.group.groupType = InventoryFilterGroupType.separator;
        _dataList.Add(data);

        data = new InventoryFilterData();
        data.group.name = Localize.GetText("InventoryFilter/Mixtures");
        data.group.groupType = InventoryFilterGroupType.mixture;
        _dataList.Add(data);

        data = new InventoryFilterData();
        data.group.name = Localize.GetText("InventoryFilter/Potions");
        data.group.groupType = InventoryFilterGroupType.potion;
        _dataList.Add(data);

        data = new InventoryFilterData();
        data.group.name = "Separator";
        data.group.groupType = InventoryFilterGroupType.separator;
        _dataList.Add(data);

        // Each group that is not hidden gets two rows sharing its id, raw first and processed
        // second. Their names stay empty.
        foreach (var item in Database.GetItems<Database.IngredientGroup>())
        {
            if (!item.Hidden)
            {
                data = new InventoryFilterData();
                data.group.id = item.Id;
                data.group.name = "";
                data.group.groupType = InventoryFilterGroupType.raw;
                _dataList.Add(data);

                data = new InventoryFilterData();
                data.group.id = item.Id;
                data.group.name = "";
                data.group.groupType = InventoryFilterGroupType.processed;
                _dataList.Add(data);
            }
        }

        // Units can repeat across warehouses, the database list and potion recipes. CheckUnits
        // removes repeats per row by item id and process count.
        List<InventoryUnit> inventory = GetUnits();

        for (int i = 0; i < inventory.Count; i++)
        {
            // Empty slots carry no item and are skipped.
            if (inventory[i].ItemId == Guid.Empty) continue;

            if (inventory[i].Type == InventoryUnitType.Item)
            {
                if (inventory[i].ItemType == InventoryItemType.Mixture)
                {
                    // Row 4 keeps the default group id, so CheckUnits finds it by that id together
                    // with the mixture type.
                    if (!CheckUnits(_dataList[4].group.id, InventoryFilterGroupType.mixture, inventory[i]))
                    {
                        _dataList[4].items.Add(inventory[i]);
                    }
                }
                else if(inventory[i].ItemType == InventoryItemType.Potion)
                {
                    if (!CheckUnits(_dataList[5].group.id, InventoryFilterGroupType.potion, inventory[i]))
                    {
                        _dataList[5].items.Add(inventory[i]);
                    }
                }
            }
            else if (inventory[i].Type == InventoryUnitType.Ingredient)
            {
                // Only raw and processed rows can match here, because the type checks exclude the
                // fixed rows. An ingredient of group G with Processes.Value 2 lands only in G's
                // processed row, and with 0 only in G's raw row. An owned seed artifact must also
                // produce it.
                for (int j = 0; j < _dataList.Count; j++)
                {
                    if (_dataList[j].group.id == Database.GetIngredientGroup(inventory[i].ItemId))
                    {
                        if (inventory[i].Processes.Value != 0
                            && _dataList[j].group.groupType == InventoryFilterGroupType.processed)
                        {
                            if (!CheckUnits(_dataList[j].group.id, InventoryFilterGroupType.processed, inventory[i])
                                && HasArtifact(inventory[i].ItemId))
                            {
                                _dataList[j].items.Add(inventory[i]);
                            }
                        }
                        else if(inventory[i].Processes.Value == 0
                            && _dataList[j].group.groupType == InventoryFilterGroupType.raw)
                        {
                            if (!CheckUnits(_dataList[j].group.id, InventoryFilterGroupType.raw, inventory[i])
                                && HasArtifact(inventory[i].ItemId))
                            {
                                _dataList[j].items.Add(inventory[i]);
                            }
                        }
                    }
                }
            }
        }

        // sort the lists, no actual need at the moment, besides having a consistent layout.
        for (int i = 0; i < _dataList.Count; i++)
            _dataList[i].items.Sort(IngredientSort);

        // destroy old widgets
        foreach (Transform t in contentLayout)
        {
            Destroy(t.gameObject);
        }
        _elements.Clear();

        // create new widgets
        for (int i=0; i<_dataList.Count; i++)
        {
            // A prefab instance without InventoryFilterElement stays under contentLayout but is
            // not initialized or tracked.
            var element = Instantiate(elementPrefab, contentLayout).GetComponent<InventoryFilterElement>();

            if (element != null)
            {
                element.Initialize(this, _dataList[i]);
                _elements.Add(element);
            }
        }
    }

    /// <summary>
    /// Orders units by their descriptions using the default culture-sensitive string comparison.
    /// </summary>
    int IngredientSort(InventoryUnit a, InventoryUnit b)
    {
        return(a.GetDescription(true).CompareTo(b.GetDescription(true)));
    }

    /// <summary>
    /// Collects candidate units from three sources. The first is warehouse slots with a positive
    /// stack. The second is one unit of every database ingredient, with stack 1 and type forced to
    /// Ingredient. The third is the non-empty ingredient slots of the recipe unit for each potion
    /// that has no Potion.Removed.
    /// </summary>
    List<InventoryUnit> GetUnits()
    {
        List<InventoryUnit> units = new List<InventoryUnit>();

        // Warehouse Inventory
        EntityManager manager = World.DefaultGameObjectInjectionWorld.EntityManager;
        EntityQuery query = World.DefaultGameObjectInjectionWorld.GetExistingSystem<NPCDeliverItems>().warehouseInventoriesQuery;
        // Native arrays allocated as Persistent must be disposed by hand, which happens once each
        // source has been read.
        var warehouseInventoryEntities = query.ToEntityArray(Allocator.Persistent);
        foreach (var entity in warehouseInventoryEntities)
        {
            var buff = manager.GetBuffer<InventoryUnit>(entity);
            foreach (var slot in buff)
            {
                if (slot.StackCount > 0)
                    units.Add(slot);
            }
        }
        warehouseInventoryEntities.Dispose();

        // Research Ledger Ingredients
        var query2 = World.DefaultGameObjectInjectionWorld.EntityManager.CreateEntityQuery(new EntityQueryDesc[] { new EntityQueryDesc
            {
                All = new ComponentType[]
                {
                    ComponentType.ReadOnly<InventorySKU>(),
                    ComponentType.ReadOnly<Potion>()
                },
                None = new ComponentType[]
                {
                    ComponentType.ReadOnly<Potion.Removed>()
                }
            }});

        foreach (var ing in Database.GetItems<Database.Ingredient>())
        {
            var unit = InventoryUnit.MakeItem(ing.Id, 1);
            unit.Type = InventoryUnitType.Ingredient;
            units.Add(unit);
        }

        // definitely an Ingredient
        // just get all unit types we can dissasemble in that potion.
        var potions = query2.ToComponentDataArray<Potion>(Allocator.Persistent); 
        foreach (Potion pot in potions)
        {
            // The potion's RecipeId resolves to a unit entity, and that entity's InventoryUnit
            // buffer lists what the potion yields.
            var entity = Inventory.Database.GetUnit(pot.RecipeId).entity;
            var buff = manager.GetBuffer<InventoryUnit>(entity);
            foreach (var slot in buff)
            {
                if (slot.StackCount > 0 && slot.Type == InventoryUnitType.Ingredient)
                    units.Add(slot);
            }
        }

        potions.Dispose();
        query2.Dispose();

        return units;
    }

    /// <summary>
    /// Finds the first row with this group id and type and reports whether it already holds a unit
    /// with the same item id and process count. Only that first row is checked, and it returns
    /// false when no row matches.
    /// </summary>
    bool CheckUnits(Guid groupId, InventoryFilterGroupType groupType, InventoryUnit slot)
    {
        for (int i = 0; i < _dataList.Count; i++)
        {
            if (_dataList[i].group.id == groupId
                && _dataList[i].group.groupType == groupType)
            {
                for (int j = 0; j < _dataList[i].items.Count; j++)
                {
                    if (_dataList[i].items[j].ItemId == slot.ItemId
                        && _dataList[i].items[j].Processes.Value == slot.Processes.Value)
                    {
                        return true;
                    }
                }

                return false;
            }
        }

        return false;
    }

    /// <summary>
    /// Walks every owned seed artifact, looks up its prefab's SeedArtifact and compares the
    /// produced ingredient with id. This is a linear scan, repeated for each ingredient candidate.
    /// </summary>
    bool HasArtifact(Guid id)
    {
        EntityManager manager = World.DefaultGameObjectInjectionWorld.EntityManager;

        var allSeedArtifs = Artifacts.GetOwnedSeedArtifacts();
        foreach (var seedArtifact in allSeedArtifs)
        {
            Entity prefab = EntityPrefabManager.GetPrefab(seedArtifact.Key);
            var seedArtifactData = manager.GetComponentData<SeedArtifact>(prefab);
            var result = Database.GetItem<Database.Ingredient>(seedArtifactData.ResultIngredient);
            if (result.Id == id)
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Fills _foundFilters from the shared copied list when copySettings is set and that list is
    /// non-empty. Otherwise it reads the entity buffers, so an empty clipboard falls back to the
    /// entity. The automatic filter is read from the owner in both cases, and storing its version
    /// stops Update from rebuilding again for the same version.
    /// </summary>
    void GetCurrentFilters(bool copySettings = false)
    {
        _foundFilters.Clear();
        _automaticFilter = AutomaticFilterType.None;

        Entity owner = OwnerEntity;
        EntityManager manager = World.DefaultGameObjectInjectionWorld.EntityManager;

        if ((copySettings == true) && (GameManager.UIManager.inventoryFilters.Count > 0))
        {
            _foundFilters.AddRange(GameManager.UIManager.inventoryFilters);
        }
        else
        {
            var inventoryEntities = manager.GetBuffer<InventoryEntities>(owner).AsNativeArray();

            for (int i = 0; i < inventoryEntities.Length; i++)
            {
                if (!manager.HasComponent<Filter>(inventoryEntities[i].Value)) // Should technically always exist but let's be safe
                {
                    manager.AddBuffer<Filter>(inventoryEntities[i].Value);
                    // AddBuffer is a structural change that invalidates native arrays taken from
                    // buffers, so the array is fetched again before it is indexed.
                    inventoryEntities = manager.GetBuffer<InventoryEntities>(owner).AsNativeArray(); // Need to update if we added/removed
                }

                var filters = manager.GetBuffer<Filter>(inventoryEntities[i].Value);

                foreach (var filter in filters)
                {
                    // Each Filter entry becomes one found entry. filterIds stays null when the
                    // entry has no item-list entity, which GroupHasItems treats as having no
                    // items.
                    var filterData = new InventoryFilterFound(filter.IngredientGroupId, filter.Type);

                    if (filter.ItemIds != Entity.Null)
                    {
                        filterData.filterIds = new List<FilterId>();

                        // The item ids live in a FilterId buffer on the separate entity that
                        // ItemIds points to.
                        var items = manager.GetBuffer<FilterId>(filter.ItemIds);

                        foreach (var item in items)
                        {
                            filterData.filterIds.Add(item);
                        }
                    }

                    _foundFilters.Add(filterData);
                }
            }
        }

        if (manager.HasComponent<AutomaticFilter>(owner))
        {
            AutomaticFilter filter = manager.GetComponentData<AutomaticFilter>(owner);
            _automaticFilter = filter.Type;
            _filterVersion = filter.Version;
        }
    }

    public void UpdateLayout()
    {
        // Rebuilds the layout now instead of at the next canvas update, so rows created this frame
        // are sized at once.
        LayoutRebuilder.ForceRebuildLayoutImmediate(contentLayout);
    }

    /// <summary>
    /// True when no Filter entry was found on any inventory entity, or none was pasted.
    /// </summary>
    public bool IsFilterEmpty()
    {
        return _foundFilters.Count == 0;
    }

    public AutomaticFilterType GetAutomaticFilterType()
    {
        return _automaticFilter;
    }

    /// <summary>
    /// Converts the row type to a FilterType before comparing. Row types without a mapping become
    /// None and can only match entries whose type is None.
    /// </summary>
    public bool GroupFound(Guid ID, InventoryFilterGroupType type)
    {
        for (int i = 0; i < _foundFilters.Count; i++)
        {
            if (_foundFilters[i].groupID == ID
                && ConvertFilterType(type) == _foundFilters[i].filterType)
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Searches the item lists of every found entry, whatever the group, and matches on item id
    /// plus process count.
    /// </summary>
    public bool ItemFound(InventoryUnit unit)
    {
        for (int i = 0; i < _foundFilters.Count; i++)
        {
            if (_foundFilters[i].filterIds != null)
            {
                for (int j = 0; j < _foundFilters[i].filterIds.Count; j++)
                {
                    if (_foundFilters[i].filterIds[j].Id == unit.ItemId
                        && _foundFilters[i].filterIds[j].Processes.Value == unit.Processes.Value)
                    {
                        return true;
                    }
                }
            }
        }

        return false;
    }

    /// <summary>
    /// The first entry matching the group and type decides the result, and later entries for the
    /// same group are ignored.
    /// </summary>
    public bool GroupHasItems(Guid ID, InventoryFilterGroupType type)
    {
        for (int i = 0; i < _foundFilters.Count; i++)
        {
            if (_foundFilters[i].groupID == ID
                && ConvertFilterType(type) == _foundFilters[i].filterType)
            {
                return (_foundFilters[i].filterIds != null && (_foundFilters[i].filterIds.Count > 0));
            }
        }

        return false;
    }

    /// <summary>
    /// AutomaticFilter is removed first, so any type other than roomcontent or adjacentcontent
    /// leaves the owner without one, and all also clears its filters. Removing the component makes
    /// Update read version 0, so a nonzero cached version triggers a rebuild on the next frame.
    /// Among the all, room and adjacent rows, every one except the chosen type is deselected, and
    /// passing none deselects all three.
    /// </summary>
    public void OnAutomaticFilterTypeChanged(InventoryFilterGroupType type)
    {
        _manager.RemoveComponent<AutomaticFilter>(OwnerEntity);

        if (type == InventoryFilterGroupType.all)
        {
            Filter.Clear(OwnerEntity);
        }
        else if (type == InventoryFilterGroupType.roomcontent)
        {
            _manager.AddComponentData(OwnerEntity, new AutomaticFilter { Type = AutomaticFilterType.RoomContent });
            _manager.AddComponent<UpdateAutomaticFilter>(OwnerEntity);
        }
        else if (type == InventoryFilterGroupType.adjacentcontent)
        {
            _manager.AddComponentData(OwnerEntity, new AutomaticFilter { Type = AutomaticFilterType.AdjacentContent });
            _manager.AddComponent<UpdateAutomaticFilter>(OwnerEntity);
        }

        // reset the other filters
        for (int i = 0; i < _elements.Count; i++)
        {
            if (_elements[i].Data.group.groupType == InventoryFilterGroupType.roomcontent
                || _elements[i].Data.group.groupType == InventoryFilterGroupType.adjacentcontent
                || _elements[i].Data.group.groupType == InventoryFilterGroupType.all)
            {
                if (_elements[i].Data.group.groupType != type)
                {
                    _elements[i].SetSelected(false);
                }
            }
        }
    }

    /// <summary>
    /// A selected room or adjacent row re-adds AutomaticFilter and skips filter writing. Other
    /// mapped rows write filters. A selected row with every item selected, or with no items at all,
    /// gets AllowAll. A selected row with only some items selected gets AllowList, for example 2 of
    /// 3, and selecting none of 3 sends an empty list. An unselected row gets DenyAll.
    /// </summary>
    public void Save()
    {
        _manager.RemoveComponent<AutomaticFilter>(OwnerEntity);

        for (int i = 0; i < _elements.Count; i++)
        {
            if (_elements[i].Data.group.groupType == InventoryFilterGroupType.roomcontent
                && _elements[i].IsSelected)
            {
                _manager.AddComponentData(OwnerEntity, new AutomaticFilter { Type = AutomaticFilterType.RoomContent });
                _manager.AddComponent<UpdateAutomaticFilter>(OwnerEntity);
                continue;
            }
            else if (_elements[i].Data.group.groupType == InventoryFilterGroupType.adjacentcontent
                && _elements[i].IsSelected)
            {
                _manager.AddComponentData(OwnerEntity, new AutomaticFilter { Type = AutomaticFilterType.AdjacentContent });
                _manager.AddComponent<UpdateAutomaticFilter>(OwnerEntity);
                continue;
            }

            // The all and separator rows map to None and write nothing.
            var filterType = ConvertFilterType(_elements[i].Data.group.groupType);
            if (filterType == FilterType.None) continue;

            if (_elements[i].IsSelected)
            {
                if (_elements[i].FilterItems.Count > 0)
                {
                    List<InventoryUnit> list = new List<InventoryUnit>();
                    for (int j = 0; j < _elements[i].FilterItems.Count; j++)
                    {
                        if (_elements[i].FilterItems[j].isSelected)
                            list.Add(_elements[i].FilterItems[j].unit);
                    }

                    if (list.Count == _elements[i].FilterItems.Count)
                        Filter.AllowAll(OwnerEntity, filterType, _elements[i].Data.group.id);
                    else
                        Filter.AllowList(OwnerEntity, filterType, _elements[i].Data.group.id, list);
                }
                else
                {
                    Filter.AllowAll(OwnerEntity, filterType, _elements[i].Data.group.id);
                }
            }
            else
            {
                Filter.DenyAll(OwnerEntity, filterType, _elements[i].Data.group.id);
            }
        }
    }

    /// <summary>
    /// Only mixture, potion, raw and processed rows have a FilterType. Every other row type yields
    /// None.
    /// </summary>
    public FilterType ConvertFilterType(InventoryFilterGroupType type)
    {
        if (type == InventoryFilterGroupType.mixture)
        {
            return FilterType.PotionMixture;
        }

        if (type == InventoryFilterGroupType.potion)
        {
            return FilterType.PotionCrate;
        }

        if (type == InventoryFilterGroupType.raw)
        {
            return FilterType.RawIngredient;
        }

        if (type == InventoryFilterGroupType.processed)
        {
            return FilterType.ProcessedIngredient;
        }

        return FilterType.None;
    }

    /// <summary>
    /// Copies the owner's current filter entries into the shared list, reading the entities the
    /// same way GetCurrentFilters does. The copy holds only Filter entries and leaves out the
    /// automatic filter type. The button state is then updated.
    /// </summary>
    public void OnCopySettings()
    {
        GameManager.UIManager.inventoryFilters.Clear();

        Entity owner = OwnerEntity;
        EntityManager manager = World.DefaultGameObjectInjectionWorld.EntityManager;

        var inventoryEntities = manager.GetBuffer<InventoryEntities>(owner).AsNativeArray();

        for (int i = 0; i < inventoryEntities.Length; i++)
        {
            if (!manager.HasComponent<Filter>(inventoryEntities[i].Value)) // Should technically always exist but let's be safe
            {
                manager.AddBuffer<Filter>(inventoryEntities[i].Value);
                // Fetched again because AddBuffer invalidated the earlier native array.
                inventoryEntities = manager.GetBuffer<InventoryEntities>(owner).AsNativeArray(); // Need to update if we added/removed
            }

            var filters = manager.GetBuffer<Filter>(inventoryEntities[i].Value);

            foreach (var filter in filters)
            {
                var filterData = new InventoryFilterFound(filter.IngredientGroupId, filter.Type);

                if (filter.ItemIds != Entity.Null)
                {
                    filterData.filterIds = new List<FilterId>();

                    var items = manager.GetBuffer<FilterId>(filter.ItemIds);

                    foreach (var item in items)
                    {
                        filterData.filterIds.Add(item);
                    }
                }

                GameManager.UIManager.inventoryFilters.Add(filterData);
            }
        }

        CheckPasteSettings();
    }

    /// <summary>
    /// The order matters. Clearing the automatic filter comes first, the pasted entries then
    /// replace _foundFilters, and the rows are rebuilt from them. Save runs last because it writes
    /// whatever the rebuilt widgets show.
    /// </summary>
    public void OnPasteSettings()
    {
        OnAutomaticFilterTypeChanged(InventoryFilterGroupType.none);

        GetCurrentFilters(true);

        BuildAvailableInventory();

        Save();
    }

    public void CheckPasteSettings()
    {
        // The button is interactable only while the shared copied list has entries, and its label
        // colour follows that state.
        copySettingsButton.interactable = (GameManager.UIManager.inventoryFilters.Count > 0);
        copySettingsText.color = copySettingsButton.interactable ? copySettingsEnabled : copySettingsDisabled;
    }

    /// <summary>
    /// Sends a selection click with true to every row except the room and adjacent rows, including
    /// the all and separator rows, then persists the result with Save.
    /// </summary>
    public void OnResetSettings()
    {
        for (int i = 0; i < _elements.Count; i++)
        {
            if (_elements[i].Data.group.groupType != InventoryFilterGroupType.roomcontent
                && _elements[i].Data.group.groupType != InventoryFilterGroupType.adjacentcontent)
            {
                _elements[i].OnSelectionButtonClick(true);
            }
        }

        Save();
    }

    /// <summary>
    /// Rereads the filters and refreshes each item widget in place without rebuilding the rows,
    /// then updates the button state.
    /// </summary>
    public void Refresh()
    {
        GetCurrentFilters();

        for (int i = 0; i < _elements.Count; i++)
        {
            for (int j=0; j<_elements[i].FilterItems.Count; j++)
            {
                _elements[i].FilterItems[j].Refresh();
            }
        }

        CheckPasteSettings();
    }

    /// <summary>
    /// Shows a hover only for ingredient units. It uses the ledger's data when the ledger has an
    /// entry, and otherwise builds name, group and potion list from the database and _potions.
    /// </summary>
    public void ShowPopup(InventoryUnit unit)
    {
        if (unit.Type == InventoryUnitType.Ingredient)
        {
            var data = GameManager.UIManager.ledgerPanel.ingredientsPanel.GetIngredientData(unit);
            if (data == null)
            {
                data = new LedgerIngredientData();

                var ingredient = unit.ToIngredient();
                data.ingredient = ingredient;
                data.ingredientName = unit.GetDescription(true);

                var tempGroup = Database.GetItem<Database.Ingredient>(ingredient.id).GroupId;
                data.ingredientGroup = Database.GetItem<Database.IngredientGroup>(tempGroup).LocalizedName;

                // The hover receives the list held in _potions itself. When no potion uses the
                // ingredient, potions is left unset.
                if (_potions.ContainsKey(ingredient))
                {
                    data.potions = _potions[ingredient];
                }
            }

            ingredientHover.gameObject.SetActive(true);
            ingredientHover.Initialize(data, false);
        }
    }

    public void HidePopup()
    {
        ingredientHover.gameObject.SetActive(false);
    }

    /// <summary>
    /// Rebuilds the map from scratch on every call, querying the same live potions as GetUnits. A
    /// potion name is appended once per matching slot, so a recipe listing an ingredient twice adds
    /// its name twice to that ingredient's list.
    /// </summary>
    public void SetupPotions()
    {
        _potions = new Dictionary<Ingredient, List<string>>();

        var manager = World.DefaultGameObjectInjectionWorld.EntityManager;

        var query = World.DefaultGameObjectInjectionWorld.EntityManager.CreateEntityQuery(new EntityQueryDesc[] { new EntityQueryDesc
            {
                All = new ComponentType[]
                {
                    ComponentType.ReadOnly<InventorySKU>(),
                    ComponentType.ReadOnly<Potion>()
                },
                None = new ComponentType[]
                {
                    ComponentType.ReadOnly<Potion.Removed>()
                }
            }});

        NativeArray<Potion> potions = query.ToComponentDataArray<Potion>(Allocator.Persistent);

        // just get all unit types we can dissasemble in that potion
        foreach (Potion pot in potions)
        {
            var entity = Inventory.Database.GetUnit(pot.RecipeId).entity;
            var buff = manager.GetBuffer<InventoryUnit>(entity);

            foreach (var unit in buff)
            {
                if (unit.Type == InventoryUnitType.Ingredient)
                {
                    if (_potions.ContainsKey(unit.ToIngredient()))
                    {
                        _potions[unit.ToIngredient()].Add(pot.Name.ToString());
                    }
                    else
                    {
                        List<string> names = new List<string>();
                        names.Add(pot.Name.ToString());
                        _potions.Add(unit.ToIngredient(), names);
                    }
                }
            }
        }

        potions.Dispose();
        query.Dispose();
    }
}
