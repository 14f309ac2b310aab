/*
 * Builds a paged grid of ingredient icons for an alchemy UI from every database ingredient and
 * narrows it by chosen potion effects and by one of three toggles: available (in stock or grown
 * from an owned seed artifact), in stock, or offered by the trader. Initialize sets the cauldron
 * and the stock sets, wires the toggles, pager and processing page, and Hide(false) removes that
 * wiring again. Each filter, page or size change calls ShowIngredients, which destroys the current
 * page and rebuilds it. Clicking an icon hides the grid and opens the processing page. On
 * completion the processed ingredient is stored by id, so later rebuilds show that version with an
 * asterisk and drag it instead of a plain one.
 */
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using Zallelia.Dbtool;
using System;
using System.Collections.Generic;
using System.Linq;
using Unity.Entities;
using PixelCrushers.DialogueSystem;

public class AlchemyIngredientList : MonoBehaviour
{
    public GameObject container;
    public TextMeshProUGUI groupName;
    public Transform ingredientList;
    public IngredientProcessingPage processPage;
    public ProcessedIngredientPopup processPopup;
    public GameObject elementPrefab;
    public Toggle showAvailableToggle;
    public Toggle showAllToggle;
    public Toggle showInStockToggle;
    public IngredientFilterButton[] filterButtons;
    public GameObject resetFilterButton;
    public Pager pager;
    public ToggleSwapButton[] pageSizeButtons;
    public Vector2[] ingredientIconSizes;
    public int[] ingredientIconFontSizes;

    /// <summary>
    /// Returns the live set, so changes made through it affect the next rebuild.
    /// </summary>
    public HashSet<PotionEffect> ActiveFilters => _activeFilters;

    private HashSet<PotionEffect> _activeFilters = new HashSet<PotionEffect>();
    private List<GameObject> _ingredientListElements = new List<GameObject>();
    private List<Database.Ingredient> _selectedIngredients = new List<Database.Ingredient>();
    /// <summary>
    /// Processed versions by database id; these replace a fresh Ingredient(id) when icons are built
    /// and when the processing page opens, and ResetProcessing clears them.
    /// </summary>
    private Dictionary<Guid, Ingredient> _processedIngredients = new Dictionary<Guid, Ingredient>();
    /// <summary>
    /// Zero-based page index; ShowIngredients clamps it to the pages that exist.
    /// </summary>
    private int _pageNumber;

    private HashSet<Guid> _inStockIngredients = new HashSet<Guid>();
    private HashSet<Guid> _artifactIngredients = new HashSet<Guid>();
    /// <summary>
    /// Only filled when the trader stock flag is set; Initialize turns the show-all toggle off
    /// whenever this list is unfetched or empty.
    /// </summary>
    private List<Guid> _ingredientsOnOffer;

    private AlchemyCauldron _cauldron;
    /// <summary>
    /// Index into ingredientIconSizes and ingredientIconFontSizes.
    /// </summary>
    private int _pageSize;
    /// <summary>
    /// Zero until SetPageSize first runs, which Initialize uses to detect the first call.
    /// </summary>
    private int _numIconsPerPage;

    public Action<DragStarter, object> OnDragStarted;

    public void Initialize(AlchemyCauldron cauldron)
    {
        // Set first because ShowIngredients, reached through SetPageSize below, reads the cauldron
        // recipe in UpdateUsedIngredients.
        _cauldron = cauldron;

        // The saved page size is only loaded on the first Initialize; later calls keep the size
        // already set.
        if (_numIconsPerPage == 0)
        {
            var buttonSize = (float)GameManager.Settings.GetValue("Game/AlchemyBookPageSize");

            // Clamped to 0..2 so it indexes the size arrays; a saved 5 becomes 2, giving 16 icons
            // per page. SetPageSize already rebuilds the grid once, before the stock sets below
            // are loaded.
            SetPageSize(Mathf.Clamp((int)buttonSize, 0, 2));
        }

        // Must run before ShowIngredients below, because the available and in-stock toggles test
        // these sets.
        UpdateStockAndOrders();

        processPopup.OnDragStarted = OnDragStarted;
        processPopup.Hide();

        processPage.Hide();
        // These listeners are removed again in Hide when it is not called for processing.
        showAvailableToggle.onValueChanged.AddListener(OnFilterToggle);
        showInStockToggle.onValueChanged.AddListener(OnFilterToggle);

        // The trader toggle is shown only when the trader's stock was generated and offers at
        // least one ingredient.
        if (DialogueLua.GetVariable("IngredientTrader_StockGenerated").AsBool)
        {
            _ingredientsOnOffer = GetTraderIngredient();
            if(_ingredientsOnOffer.Count > 0)
            {
                showAllToggle.gameObject.SetActive(true);
                showAllToggle.onValueChanged.AddListener(OnFilterToggle);
            }
            else
            {
                // If the hidden trader toggle was on, the available toggle is switched on in its
                // place; the no-notify setters avoid firing OnFilterToggle and its rebuild and
                // sound here.
                if (showAllToggle.isOn)
                {
                    showAvailableToggle.SetIsOnWithoutNotify(true);
                }
                showAllToggle.SetIsOnWithoutNotify(false);
                showAllToggle.gameObject.SetActive(false);
            }
        }
        else
        {
            if (showAllToggle.isOn)
            {
                showAvailableToggle.SetIsOnWithoutNotify(true);
            }
            showAllToggle.SetIsOnWithoutNotify(false);
            showAllToggle.gameObject.SetActive(false);
        }
        
        EnableFilterButtons(true);
        ShowIngredients();

        // Paired with the unsubscriptions in Hide.
        pager.OnPageSelected += OnPageSelected;
        processPage.OnComplete += OnProcessingComplete;

        container.SetActive(true);
    }

    /// <summary>
    /// Hide(processing: true) only hides the grid, keeping listeners and processed ingredients so
    /// OnProcessingComplete can bring the list back.
    /// </summary>
    public void Hide(bool processing = false)
    {
        container.SetActive(false);
        if (!processing)
        {
            ResetProcessing();

            showAvailableToggle.onValueChanged.RemoveListener(OnFilterToggle);
            showInStockToggle.onValueChanged.RemoveListener(OnFilterToggle);
            showAllToggle.onValueChanged.RemoveListener(OnFilterToggle);

            pager.OnPageSelected -= OnPageSelected;
            processPage.OnComplete -= OnProcessingComplete;
        }
    }

    /// <summary>
    /// Refreshes the buttons only; the grid is not rebuilt here.
    /// </summary>
    public void ResetFilters()
    {
        _activeFilters.Clear();
        UpdateFilterButtons();
    }

    // Remove any ingredients that have been processed
    public void ResetProcessing()
    {
        if (processPage.gameObject.activeSelf)
        {
            processPage.Cancel();
        }

        _processedIngredients.Clear();
    }

    /// <summary>
    /// Adds or replaces the processed version for its id, then rebuilds so the icon shows it.
    /// </summary>
    public void SetProcessing(Ingredient processed)
    {
        _processedIngredients[processed.Id] = processed;
        ShowIngredients();
    }

    /// <summary>
    /// Recomputes the filtered, sorted selection from the whole database on every call and
    /// recreates only the current page's elements.
    /// </summary>
    public void ShowIngredients()
    {
        container.SetActive(true);

        processPopup.Hide();

        foreach (var element in _ingredientListElements)
        {
            Destroy(element.gameObject);
        }
        _ingredientListElements.Clear();

        var allIngredients = Database.GetItems<Database.Ingredient>();
        _selectedIngredients.Clear();

        foreach (var ingredient in allIngredients)
        {
            // Keeps an ingredient only if it has every active effect: filters {A, B} against
            // effects {A, C} leave B, so it is skipped.
            if (_activeFilters.Count > 0 && _activeFilters.Except(ingredient.Effects).Any())
            {
                continue;
            }

            // Available means in stock or produced by an owned seed artifact.
            if (showAvailableToggle.isOn && !_artifactIngredients.Contains(ingredient.Id) && !_inStockIngredients.Contains(ingredient.Id))
            {
                continue;
            }

            if (showInStockToggle.isOn && !_inStockIngredients.Contains(ingredient.Id))
            {
                continue;
            }

            if (showAllToggle.isOn && !_ingredientsOnOffer.Contains(ingredient.Id))
            {
                continue;
            }

            _selectedIngredients.Add(ingredient);
        }

        // Sorted by localized display name, so order follows the current language.
        _selectedIngredients.Sort((a, b) => a.LocalizedName.CompareTo(b.LocalizedName));

        // Runs after selection so the buttons reflect the filtered list.
        UpdateFilterButtons();

        // Example: 13 ingredients at 9 per page gives 2 pages, so a page number of 5 is clamped to
        // 1. With no matches maxPage is 0, the page number is left alone and the loop below draws
        // nothing, because last becomes 0.
        var maxPage = Mathf.CeilToInt((float)_selectedIngredients.Count / _numIconsPerPage);
        if (maxPage > 0)
        {
            _pageNumber = Mathf.Clamp(_pageNumber, 0, maxPage - 1);
        }
        pager.SetPages(maxPage, _pageNumber);

        var grid = ingredientList.GetComponent<GridLayoutGroup>();

        // Set cell size
        grid.cellSize = ingredientIconSizes[_pageSize];
        // Icons are scaled relative to size 0; a cell twice as wide as the size-0 cell gives a
        // scale of 2.
        var scale = grid.cellSize.x / ingredientIconSizes[0].x;

        // Example: page 1 at 9 per page with 13 matches draws entries 9 to 12.
        var first = _pageNumber * _numIconsPerPage;
        var last = Mathf.Min(first + _numIconsPerPage, _selectedIngredients.Count);

        for (var i = first; i < last; ++i)
        {
            var go = Instantiate(elementPrefab);
            go.transform.SetParent(ingredientList, false);

            // Initialize icon widget
            var icon = go.GetComponentInChildren<IngredientIcon>();
            icon.transform.localScale = new Vector3(scale, scale, 1f);
            // Uses the processed version if one exists, otherwise a plain ingredient with that id.
            if (!_processedIngredients.TryGetValue(_selectedIngredients[i].Id, out var ingredient))
            {
                ingredient = new Ingredient(_selectedIngredients[i].Id);
            }
            icon.EnableIngredientTooltips(true);
            icon.SetIngredient(ingredient, IngredientGroupIconState.Normal);

            string text = _selectedIngredients[i].LocalizedName;
            go.name = _selectedIngredients[i].IngredientName;

            // Set name text
            TextMeshProUGUI nameText = go.GetComponentInChildren<TextMeshProUGUI>();
            // Moves inline sprite tags in the name onto their own line.
            text = text.Replace("<sprite", "\n<sprite");
            // The asterisk marks an ingredient with any processing applied.
            nameText.text = text + ((ingredient.Processes.Value > 0u) ? "*" : "");
            nameText.fontSize = ingredientIconFontSizes[_pageSize];

            //Setup drag
            var id = _selectedIngredients[i].Id;
            var drag = icon.gameObject.AddComponent<DragStarter>();
            // The drag carries the icon's ingredient, so a processed version is what gets dragged.
            drag.UserData = new AlchemyView.DragData { ingredient = icon.Ingredient };
            drag.OnDragStarted = OnDragStarted;

            var index = _ingredientListElements.Count;
            drag.OnClick = (DragStarter sender, object data) =>
            {
                OnSelectIngredient(index, id);
            };

            _ingredientListElements.Add(go);
        }

        // Runs last, because it works on the elements just created.
        UpdateUsedIngredients();
    }

    /// <summary>
    /// Reads a comma-separated list of prefab names from a dialogue variable, treating empty or the
    /// text "nil" as no stock. Names with no prefab are skipped, and each found prefab's
    /// SeedArtifact supplies the ingredient id.
    /// </summary>
    private List<Guid> GetTraderIngredient()
    {
        var entityManager = Unity.Entities.World.DefaultGameObjectInjectionWorld.EntityManager;
        List<Guid> availableIngredient = new List<Guid>();
        var traderItemString = DialogueLua.GetVariable("IngredientTraderItem").AsString;

        if (!string.IsNullOrEmpty(traderItemString) && traderItemString != "nil")
        {
            var arrayWords = traderItemString.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
            foreach (var item in arrayWords)
            {
                var prefab = EntityPrefabManager.GetPrefab(item);
                if (prefab != Entity.Null)
                {
                    var result = entityManager.GetComponentData<SeedArtifact>(prefab);
                    availableIngredient.Add(result.ResultIngredient);
                }
            }
        }

        return availableIngredient;
    }

    /// <summary>
    /// Every selected ingredient already has all active filters, so pruning only removes filters
    /// when the selection is empty; then every filter is dropped and every button hidden.
    /// </summary>
    public void UpdateFilterButtons()
    {
        // Remove effects that are not part of the ingredients list
        var allEffects = new HashSet<PotionEffect>(_selectedIngredients.SelectMany(i => i.Effects));
        _activeFilters.RemoveWhere(e => !allEffects.Contains(e));

        // Update the filter buttons
        foreach (var button in filterButtons)
        {
            if (allEffects.Contains(button.effect))
            {
                button.gameObject.SetActive(true);
                button.SetSelected(_activeFilters.Contains(button.effect));
            }
            else
            {
                button.gameObject.SetActive(false);
            }
        }

        resetFilterButton.SetActive(_activeFilters.Count > 0);
    }

    /// <summary>
    /// Disabled while the processing page is open and re-enabled when it completes.
    /// </summary>
    public void EnableFilterButtons(bool enabled)
    {
        foreach (var button in filterButtons)
        {
            button.SetEnabled(enabled);
        }

        resetFilterButton.GetComponent<Button>().interactable = enabled;
    }

    /// <summary>
    /// An element is used when its ingredient id appears in the cauldron recipe; used ones drop to
    /// 40% opacity and cannot be dragged.
    /// </summary>
    public void UpdateUsedIngredients()
    {
        foreach (var element in _ingredientListElements)
        {
            var group = element.GetComponent<CanvasGroup>();
            var icon = element.transform.Find("IngredientIcon").GetComponent<IngredientIcon>();

            var usedIngredient = false;
            foreach (var ingredient in _cauldron.Recipe.Ingredients)
            {
                if (ingredient.ItemId == icon.Ingredient.Id)
                {
                    usedIngredient = true;
                    break;
                }
            }

            // Dim ingredients already in the recipe
            group.alpha = usedIngredient ? .4f : 1f;
            icon.gameObject.GetComponent<DragStarter>().EnableDragging(!usedIngredient);
        }
    }

    // Update the ingredient/artifact stock
    private void UpdateStockAndOrders()
    {
        _inStockIngredients.Clear();
        _artifactIngredients.Clear();

        var entityManager = Unity.Entities.World.DefaultGameObjectInjectionWorld.EntityManager;

        _inStockIngredients = Inventory.GetIngredientsInStock();

        foreach (var seed in Artifacts.GetOwnedSeedArtifacts())
        {
            var seedEntity = EntityPrefabManager.GetPrefab(seed.Key);
            var artifact = entityManager.GetComponentData<SeedArtifact>(seedEntity);

            _artifactIngredients.Add(artifact.ResultIngredient);
        }
    }

    // Button callbacks
    public void OnFilterButton(PotionEffect effect)
    {
        if(_activeFilters.Contains(effect))
        {
            _activeFilters.Remove(effect);
        }
        else
        {
            _activeFilters.Add(effect);
        }
        
        ShowIngredients();
        AudioManager.PlayAudio("UI_flip_bookmark", gameObject);
    }

    public void OnResetFilterButton()
    {
        _activeFilters.Clear();
        AudioManager.PlayAudio("UI_flip_bookmark", gameObject);
        ShowIngredients();
    }

    // Select page size button callback
    public void OnPageSizeButton(int size)
    {
        GameManager.Settings.SetValue("Game/AlchemyBookPageSize", size);
        GameManager.Settings.Save();
        SetPageSize(size);
    }

    /// <summary>
    /// Icons per page are (size+2) squared: 4, 9 or 16 for sizes 0, 1 and 2. Only the matching
    /// button is shown as selected.
    /// </summary>
    public void SetPageSize(int size)
    {
        _pageSize = size;
        _numIconsPerPage = (_pageSize + 2) * (_pageSize + 2);

        for (int i = 0; i < pageSizeButtons.Length; ++i)
        {
            pageSizeButtons[i].SetState(i == size);
        }

        ShowIngredients();
    }

    // Pager callback
    public void OnPageSelected(int page)
    {
        _pageNumber = page;
        ShowIngredients();
    }

    // Ingredient selected callback
    public void OnSelectIngredient(int index, Guid ingredientId)
    {
        Hide(processing: true);

        if (!_processedIngredients.TryGetValue(ingredientId, out var ingredient))
        {
            ingredient = new Ingredient(ingredientId);
        }
        
        EnableFilterButtons(false);
        processPage.Show(ingredient);
    }

    /// <summary>
    /// On a finished run the page's ingredient replaces any stored version; otherwise nothing is
    /// kept. Either way the filters and grid come back.
    /// </summary>
    public void OnProcessingComplete(bool finished)
    {
        if (finished)
        {
            var ingredient = processPage.Ingredient;
            _processedIngredients[ingredient.Id] = ingredient;
        }

        EnableFilterButtons(true);
        ShowIngredients();
    }

    /// <summary>
    /// Plays the click sound only when a toggle turns on, but rebuilds in both cases.
    /// </summary>
    public void OnFilterToggle(bool isOn)
    {
        if (isOn)
        {
            AudioManager.PlayAudio("ui_click_option_button_generic", gameObject);
        }

        ShowIngredients();
    }
}
