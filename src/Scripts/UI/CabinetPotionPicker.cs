using System;
using System.Collections.Generic;
using GalaxyCSharp;
using TMPro;
using Unity.Collections;
using Unity.Entities;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.InputSystem;
using Inventory = Inventory;

public class CabinetPotionPicker : MonoUIPanel, IHideable
{
    public GameObject elementPrefab;
    
    public RectTransform scrollView;
    public Transform elementLayout;
    public TextMeshProUGUI title;
    public PotionCategoryFilter filter;

    public SortButtons sortButtons;

    public float scrollViewTopWithoutFilters;
    public float scrollViewSizeWithoutFilters;
    public List<Guid> AllowedBaseRecipes;
    
    public class ExtraData
    {
        public string Name;
        public object Data;
        public string Tooltip;
    }
    public List<ExtraData> AdditionalObjects;
    
    public bool IsVisible { get; private set; } = false;
    public bool ShowPotionHover { get; set; } = false;
    public bool LedgerProductionMode { get; set; } = false;
    public bool DisableOutOfStock { get; set; } = false;
    
    private bool _allowNone;
    private bool _selectIngredients;
    private bool _openedFromLedger;

    private float _scrollViewNormalTop;
    private float _scrollViewNormalSize;

    public Action<Guid> OnPotionSelected;
    public Action<InventoryUnit> OnIngredientSelected;
    public Action<object> OnDataSelected;
    
    public void Show(Vector2 position, bool allowNone = true, bool selectIngredients = false, bool openedFromLedger = false)
    {
        if (IsVisible) return;

        _allowNone = allowNone;
        _selectIngredients = selectIngredients;
        IsVisible = true;
        base.Show();

        _scrollViewNormalTop = scrollView.anchoredPosition.y;
        _scrollViewNormalSize = scrollView.sizeDelta.y;
        
        AudioManager.PlayAudio("ui_menu_option_open", gameObject);
        GameManager.UIManager.BlockEntityPanels = true;

        _openedFromLedger = openedFromLedger;

        GameManager.Input.OverrideEsc(true);
        GameManager.Input.Actions.MainView.PauseMenu.performed += OnPauseKey;
        
        //keep picker position within screen space
        RectTransform panelParent = transform.parent as RectTransform;
        RectTransform myRect      = transform as RectTransform;
        position.x = Mathf.Clamp(position.x, myRect.sizeDelta.x / 2f - ((1 - myRect.anchorMin.x) * panelParent.rect.width), (1 - myRect.anchorMin.x) * panelParent.rect.width - (myRect.sizeDelta.x / 2f));
        position.y = Mathf.Clamp(position.y, myRect.sizeDelta.y / 2f - (myRect.anchorMin.y * panelParent.rect.height), myRect.anchorMin.y * panelParent.rect.height - (myRect.sizeDelta.y / 2f));
        ((RectTransform) transform).anchoredPosition = position;

        if (filter != null)
        {
            filter.OnFilterChanged += OnFilterChanged;
        }

        if (sortButtons != null)
        {
            sortButtons.EnableButtons(true, !_selectIngredients);
            sortButtons.OnSortingChanged += OnSortingChanged;
        }
        
        BuildList();
    }

    private void OnPauseKey(InputAction.CallbackContext ctx)
    {
        Hide();
    }

    public override void Hide()
    {
        if (!IsVisible) return;

        IsVisible = false;
        base.Hide();
        
        AudioManager.PlayAudio("ui_menu_option_close", gameObject);
        GameManager.Tutorial.SetBarkGraphicState("TB_03.15", 0);

        GameManager.UIManager.BlockEntityPanels = false;

        GameManager.Input.OverrideEsc(false);
        GameManager.Input.Actions.MainView.PauseMenu.performed -= OnPauseKey;

        if (_openedFromLedger)
        {
            GameManager.UIManager.ledgerPanel.productionPanel.SelectionPanelHidden();
        }

        Destroy(gameObject);
    }

    private void BuildList()
    {
        foreach (Transform child in elementLayout)
        {
            Destroy(child.gameObject);
        }

        RectTransform firstPotion = null;

        var em = World.DefaultGameObjectInjectionWorld.EntityManager;

        if (!_selectIngredients && _allowNone)
        {
            var element = Instantiate(elementPrefab,elementLayout).transform.GetComponent<CabinetListElement>();
            element.productName.text = Localize.GetText("CabinetPanel/None");
            element.detailsText.text = "";
            element.button.onClick.AddListener(() =>
            {
               OnPotionClicked(Guid.Empty);
            });
        }

        if (AdditionalObjects != null && AdditionalObjects.Count > 0)
        {
            foreach (var obj in AdditionalObjects)
            {
                var element = Instantiate(elementPrefab,elementLayout).transform.GetComponent<CabinetListElement>();
                element.productName.text = obj.Name;
                element.detailsText.text = "";
                element.SetTooltip(obj.Tooltip);
                element.button.onClick.AddListener(() =>
                {
                    OnDataClicked(obj.Data);
                });
            }
        }

        var query = em.CreateEntityQuery(new EntityQueryDesc()
        {
            All = new ComponentType[]
            {
                ComponentType.ReadOnly<Potion>(),
                ComponentType.ReadOnly<InventorySKU>(),
                ComponentType.ReadOnly<PlayerProduct>()
            },
            None = new ComponentType[]
            {
                ComponentType.ReadOnly<Potion.Removed>()
            }
        });
        
        var pots = query.ToEntityArray(Allocator.TempJob);
        var potions = query.ToComponentDataArray<Potion>(Allocator.TempJob);

        if (_selectIngredients)
        {
            if (filter != null)
                filter.gameObject.SetActive(false);
            
            scrollView.sizeDelta = new Vector2(scrollView.sizeDelta.x, scrollViewSizeWithoutFilters);
            scrollView.anchoredPosition = new Vector2(scrollView.anchoredPosition.x, scrollViewTopWithoutFilters);
            
            var units = new List<InventoryUnit>();

            for (int i = 0; i < pots.Length; i++)
            {
                var potion = potions[i];
                var rEntity = Inventory.Database.GetUnit(potion.RecipeId).entity;
                var buffer = em.GetBuffer<InventoryUnit>(rEntity);
                foreach (var unit in buffer)
                {
                    if (unit.Processes.Value != 0)
                    {
                        units.Add(unit);
                    }
                }
            }

            units.Sort(new IngredientComparer()
            {
                sort = sortButtons != null ? sortButtons.Sorting : SortOptions.NameAscending
            });
            
            for (var i = 0; i < units.Count; i++)
            {
                var element = Instantiate(elementPrefab,elementLayout).transform.GetComponent<CabinetListElement>();
                if (element != null)
                {
                    var index = i;
                    element.productName.text = units[index].GetDescription(true);
                    element.detailsText.text = "";
                    element.button.onClick.AddListener(() =>
                    {
                        OnIngredientClicked(units[index]);
                    });
                }
            }
        }
        else
        {
            if (filter != null)
                filter.gameObject.SetActive(true);
            scrollView.sizeDelta = new Vector2(scrollView.sizeDelta.x, _scrollViewNormalSize);
            scrollView.anchoredPosition = new Vector2(scrollView.anchoredPosition.x, _scrollViewNormalTop);

            //we have a query for cookers too, so we can check later if it's possible to produce it
            var cookerQuery = em.CreateEntityQuery(new EntityQueryDesc
            {
                All = new ComponentType[]
                {
                    ComponentType.ReadOnly<Equipment.Cooker>()
                },
                None = new ComponentType[]
                {
                    ComponentType.ReadOnly<PlannedForConstruction>(),
                    ComponentType.ReadOnly<UnderConstruction>()
                },
            });
            var cookers = cookerQuery.ToEntityArray(Allocator.TempJob);

            var shelvesInventoriesQuery = World.DefaultGameObjectInjectionWorld.GetExistingSystem<NPCDeliverItems>().warehouseAndOutputsInventoriesQuery;
            var shelvesInventories = shelvesInventoriesQuery.ToEntityArray(Allocator.TempJob);

            var indexList = new NativeList<int>(pots.Length, Allocator.TempJob);
            for (int i = 0; i < pots.Length; ++i)
            {
                indexList.Add(i);
            }

            indexList.Sort(new PotionComparer()
            {
                sort = sortButtons != null ? sortButtons.Sorting : SortOptions.NameAscending,
                potions = potions
            });

            var cultureCode = Localize.GetLoadedTableCode();
            bool flip = (cultureCode == "es-ES" || cultureCode == "es-US");
            for (int i = 0; i < pots.Length; i++)
            {
                int index = indexList[i];
                var potion = potions[index];
                
                if (AllowedBaseRecipes != null && !AllowedBaseRecipes.Contains(potion.BaseRecipeId))
                    continue;
                
                if (filter != null && filter.ActiveFilter != PotionCategory.None && potion.Category != filter.ActiveFilter)
                    continue;
                
                var element = Instantiate(elementPrefab,elementLayout).transform.GetComponent<CabinetListElement>();
                if (element != null)
                {
                    if (firstPotion == null)
                        firstPotion = element.GetComponent<RectTransform>();

                    var recipe = Database.GetItem<Database.PotionRecipe>(potion.BaseRecipeId);
                    element.productName.text = potion.Name.ToString();
                    if (flip)
                    {
                        element.detailsText.text =  string.Format("{0} {1}", recipe.LocalizedNameWithIcons, potion.GetLocalizedPriceRange());
                    }
                    else
                    {
                        element.detailsText.text =  string.Format("{0} {1}", potion.GetLocalizedPriceRange(), recipe.LocalizedNameWithIcons);
                    }

                    element.image.sprite = GameManager.UIManager.bottleIconManager.GetBottleSprite(pots[index], false);
                    element.button.onClick.AddListener(() =>
                    {
                        OnPotionClicked(potion.Id);
                    });
                    element.showPotionHover = ShowPotionHover;
                    element.PotionId = potion.Id;

                    if (LedgerProductionMode)
                    {
                        //check if the potion can be produced
                        var freeCooker = Equipment.CheckFreeCooker(pots[index], cookers, em);

                        if (!freeCooker)
                        {
                            element.SetEnabled(false);
                            element.SetTooltip(Localize.GetText("Production/AlreadyInAllCookers"));
                        }
                    }
                    
                    if (DisableOutOfStock)
                    {
                        // check the products in the shelves
                        var shelfItem = InventoryUnit.MakeItem(potion.Id, 1, InventoryItemType.None);
                        shelfItem.IsCrate = true;

                        //check out of stock
                        bool outOfStock = false;
                        foreach (var invEntity in shelvesInventories)
                        {
                            var invBuffer = em.GetBuffer<InventoryUnit>(invEntity);
                            if (Inventory.GetStock(invBuffer, shelfItem) > 0)
                            {
                                outOfStock = true;
                                break;
                            }
                        }

                        if (!outOfStock)
                        {
                            // wipe the click so user can't select product
                            element.SetEnabled(false);
                            // make sure to well state this is why they can't select it
                            element.GetComponent<Tooltip>().useTextWidth = true;
                            element.SetTooltip(Localize.GetText("Ledger/Products/OutOfStock"));
                        }
                    }
                }
            }

            shelvesInventories.Dispose();
            cookers.Dispose();
            indexList.Dispose();
        }
        
        potions.Dispose();
        pots.Dispose();
        query.Dispose();
        
        if (firstPotion != null)
        {
            GameManager.Tutorial.Graphics.AddGraphicRect("TB_01.13", "potion", firstPotion);
            GameManager.Tutorial.SetBarkGraphicState("TB_01.13", 2);
        }
    }

    private void OnFilterChanged(PotionCategory activeFilter)
    {
        BuildList();
    }

    private void OnSortingChanged(SortOptions sort)
    {
        BuildList();
    }

    private void OnIngredientClicked(InventoryUnit unit)
    {
        OnIngredientSelected?.Invoke(unit);
        Hide();
        AudioManager.PlayAudio("ui_ledger_common_button", gameObject);
    }

    private void OnPotionClicked(Guid id)
    {
        OnPotionSelected?.Invoke(id);
        Hide();
        GameManager.Tutorial.ActivateTutorial("TB_01.14");
        AudioManager.PlayAudio("ui_stock_potions", gameObject);
    }

    private void OnDataClicked(object data)
    {
        OnDataSelected?.Invoke(data);
        Hide();
        AudioManager.PlayAudio("ui_ledger_common_button", gameObject);
    }

    private bool CheckIngredientList(List<InventoryUnit> list, InventoryUnit unit)
    {
        for (var i = 0; i < list.Count; i++)
        {
            if (list[i].ItemId == unit.ItemId)
                return true;
        }

        return false;
    }

    private struct IngredientComparer : IComparer<InventoryUnit>
    {
        public SortOptions sort;
        
        public int Compare(InventoryUnit a, InventoryUnit b)
        {
            switch (sort)
            {
                case SortOptions.NameAscending:
                    return a.GetDescription(true).CompareTo(b.GetDescription(true));
                case SortOptions.NameDescending:
                    return b.GetDescription(true).CompareTo(a.GetDescription(true));
                default:
                    return a.GetDescription(true).CompareTo(b.GetDescription(true));
            }
        }
    }

    private struct PotionComparer : IComparer<int>
    {
        public SortOptions sort;
        
        public NativeArray<Potion> potions;

        public int Compare(int indexA, int indexB)
        {
            var a = potions[indexA];
            var b = potions[indexB];
            switch (sort)
            {
                case SortOptions.NameAscending:
                    return a.Name.CompareTo(b.Name);
                case SortOptions.NameDescending:
                    return b.Name.CompareTo(a.Name);
                case SortOptions.DateAscending:
                    return a.TimeCreated.CompareTo(b.TimeCreated);
                case SortOptions.DateDescending:
                    return b.TimeCreated.CompareTo(a.TimeCreated);
                default:
                    return a.Name.CompareTo(b.Name);
            }
        }
    }
}
