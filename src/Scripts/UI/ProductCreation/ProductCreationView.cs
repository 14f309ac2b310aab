/*
 * A panel that turns an alchemy recipe draft into a sellable product, either a new product entity
 * or a rewrite of the player's existing one. Show binds the panel to a recipe, a cauldron and the
 * bottle editor, then hooks up the price slider and input. Every bottle or price change runs
 * UpdateValues, which recomputes the grade, the price tag, the total appeal, the creation mode and
 * the per-bottle costs, and refreshes the marketing panel. The finish button goes through
 * OnFinishButton and Finish to a confirm dialog, then to OnConfirmFinish for a new product or
 * OnConfirmProductUpdate for an existing one. Both end in FinalizeProduct, which charges points
 * and credits, resets the draft and hides the panel. _recipe, _bottle, _selectedPriceSlot,
 * _creationMode and _numExistingCrates are shared by these steps, so Show must run before any of
 * them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using DG.Tweening;
using PixelCrushers;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using UnityEngine.UI;
using Unity.Entities;
using Unity.Collections;
using Unity.Mathematics;
using Unity.Transforms;

public class ProductCreationView : MonoBehaviour
{
    /// <summary>
    /// The two pages of the panel; SelectTab forces Container when the marketing room is missing.
    /// </summary>
    public enum ProductCreationTab
    {
        Container,
        Marketing,
    }

    /// <summary>
    /// What finishing does. UpdateCreationMode picks the value, and Finish, CheckPointsAndCredits,
    /// AddProductModifierAttributes and OnConfirmProductUpdate branch on it.
    /// </summary>
    public enum CreationMode
    {
        NewPotion,
        UpdateExisting,
        Relaunch,
        RecipeChanged,
    }

    /// <summary>
    /// Price tag plus the recipe's fixed attributes, rebuilt by each UpdateValues call; the appeal
    /// total and the recipe's AllAttributes are taken from this list.
    /// </summary>
    private List<PotionAttribute> _attributes = new List<PotionAttribute>();
    /// <summary>
    /// Names of potions not owned by the player, filled on Show; Finish refuses a product name
    /// found here, with an exact, case-sensitive match.
    /// </summary>
    private List<string> _rivalPotionNames = new List<string>();

    private readonly int[] _priceSliderValues = { 5, 6, 7, 8, 10, 12, 14, 20, 30 }; // 9 values

    /// <summary>
    /// Ingredient names that GetUnavailableIngredients joins into its notification text.
    /// </summary>
    private List<string> _ingredientsUnavailable = new List<string>();

    public ProductCreationTab CurrentTab { get; set; }

    public BottleEditor bottleEditor;

    public LaunchMarketingPanel marketingPanel;
    public GameObject containerTab;
    public GameObject marketingTab;
    public TMPro.TextMeshProUGUI containerTitle;
    public GameObject marketingTabButton;
    public TMPro.TextMeshProUGUI marketingTitle;
    public GameObject containerSeparator;
    public GameObject marketingSeparator;

    public TMPro.TextMeshProUGUI potionNamePlaceholder;
    public RectTransform productionCostsLayout;
    public GameObject productionCostLinePrefab;
    public TMPro.TextMeshProUGUI productionCostLabel;
    public TMPro.TMP_InputField potionNameInput;
    public TMPro.TextMeshProUGUI recipeName;
    public TMPro.TextMeshProUGUI potencyLabel;
    public TMPro.TextMeshProUGUI containerQualityLabel;
    public UnityEngine.UI.Image gradeScaleIcon;
    public TMPro.TextMeshProUGUI gradeLabel;
    public UnityEngine.Sprite gradeTiltLevelSprite;
    public UnityEngine.Sprite gradeTilt1Sprite;
    public UnityEngine.Sprite gradeTilt2Sprite;
    public TMPro.TextMeshProUGUI sellPriceLabel;

    public PriceSlider priceSlider;
    public TMPro.TextMeshProUGUI[] priceCategoryLabels;
    public TMPro.TextMeshProUGUI appealLabel;
    public TMPro.TextMeshProUGUI profitLabel;
    public GameObject confirmCanvas;
    public ConfirmDialog confirmDialog;
    public Button finishButton;

    public PotionAttributeLayout _potionAttributes;
    private AlchemyView _alchemyView;
    private RecipeDraft _recipe;
    private PotionCategory _recipeCategory;
    private AlchemyCauldron _cauldron;

    public bool IsVisible { get; private set; }
    /// <summary>
    /// Slot matching the current grade (1 to 9); the price tag compares the selected slot against
    /// it.
    /// </summary>
    private int _basePriceSlot;
    /// <summary>
    /// Index into the scenario's potionPricePoints taken from the slider; it also decides the price
    /// segment (0–2 Bulk, 3–5 Regular, 6 and above Premium).
    /// </summary>
    private int _selectedPriceSlot;
    /// <summary>
    /// Crates of the loaded product in stock, counted only when UpdateCreationMode reaches the
    /// relaunch or update check, and otherwise zero; relaunch cost scales with it.
    /// </summary>
    private int _numExistingCrates;
    private Bottle _bottle;
    private float _bottlePrice;
    private float _totalCosts;
    private float _totalProfit;
    /// <summary>
    /// Last slider value, kept only so OnPriceChanged can choose the rising or falling price sound.
    /// </summary>
    private int _oldPrice;
    private CreationMode _creationMode;
    private bool _isEditing;
    private int _textLength = 0;
    /// <summary>
    /// Set while FinalizeProduct clears the name field, so OnEditing skips its typing sounds.
    /// </summary>
    private bool _isFinishing = false;

    /// <summary>
    /// Opens the panel for one recipe draft. The IsVisible guard keeps a second call from adding
    /// the slider listener and the Exit handler twice; Hide removes both.
    /// </summary>
    public void Show(AlchemyView alchemy, RecipeDraft recipe, AlchemyCauldron cauldron, BottleLibrary bottleLibrary)
    {
        if (IsVisible)
            return;

        this._alchemyView = alchemy;
        this._recipe = recipe;
        this._cauldron = cauldron;

        IsVisible = true;
        GetComponent<PanelFader>().Show(true);

        // The grade label's tooltip shows the configured grade restriction multiplier that
        // UpdateGradeValue applies.
        var modifier = Localize.FormatText("UI/ProductCreation/Grade/Tooltip",GameManager.Config.alchemy.gradeRestrictionMultiplier.ToString());
        gradeLabel.GetComponent<Tooltip>().SetText(modifier);

        // The callback is set before Initialize so any bottle the editor reports during setup
        // already reaches OnBottleUpdated and fills _bottle, which UpdateValues reads.
        bottleEditor.OnBottleUpdated = OnBottleUpdated;
        bottleEditor.Initialize(bottleLibrary);
        marketingPanel.Initialize(_recipe);

        // Initialize recipe name
        var entityManager = World.DefaultGameObjectInjectionWorld.EntityManager;
        var database = Database.GetItem<Database.PotionRecipe>(_recipe.RecipeId);
        recipeName.text = database.LocalizedName;
        _recipeCategory = database.Category;

        // An existing product's name is put into the field; UpdateCreationMode treats the draft as
        // an update only while the field still matches the base product name.
        if(_recipe.BaseProduct != Entity.Null)
        {
            var potion = entityManager.GetComponentData<Potion>(_recipe.BaseProduct);
            potionNameInput.text = potion.Name.ToString();
        }

        GetRivalPotions();

        // Initialize potency label
        potencyLabel.text = string.Format("{0:F1}", _recipe.Potency);
        potencyLabel.GetComponent<Tooltip>().SetText(_alchemyView.recipePanel.GetPotencyTooltipText(_recipe));

        // Hook up price slider events
        var slider = priceSlider.GetComponent<Slider>();
        slider.onValueChanged.AddListener(OnPriceChanged);
        // Seeding _oldPrice from the slider makes the first OnPriceChanged pick the right up or
        // down sound.
        _oldPrice = (int) slider.value;

        // Init the price point so that the listener can catch when it changes the actual range
        _selectedPriceSlot = (int) slider.value;

        // Passing true rebases the slider on the grade; if that moves the slider value, the
        // listener added above runs OnPriceChanged.
        UpdateValues(true);

        // Set tab
        SelectTab(CurrentTab);

        // Exit closes the panel through OnExitKey; Hide and OnConfirmFinish unhook it again.
        GameManager.Input.Actions.BottleProduction.Exit.performed += OnExitKey;
        GameManager.Input.ChangeControls(GameManager.Input.Actions.BottleProduction);

        // Force tutorial module activation (must happen before Tutorial.ActivateTutorial, or the bark will not trigger)
        if (GameManager.Tutorial.IsTutorialEnabled())
        {
            if (GameManager.Tutorial.CurrentModule.module.id == "TM_02B")
            {
                GameManager.Tutorial.ForceActivateModule("TM_02E");
            }
            else if (GameManager.Tutorial.CurrentModule.module.id == "TM_02F")
            {
                GameManager.Tutorial.ForceActivateModule("TM_02C");
            }

            // Activate tutorial bark that highlights the venture button
            GameManager.Tutorial.ActivateTutorial("TB_11B.4");
        }
    }

    /// <summary>
    /// Bound to the BottleProduction Exit action while the panel is open.
    /// </summary>
    public void OnExitKey(InputAction.CallbackContext ctx)
    {
        Hide();
    }

    public void SetName(string name)
    {
        potionNameInput.text = name;
    }

    /// <summary>
    /// Undoes Show: drops the slider listener, fades out, refreshes ledger panels and returns to
    /// the Alchemy controls. It returns early when already hidden, so repeated calls are harmless.
    /// </summary>
    public void Hide()
    {
        if (!IsVisible)
            return;

        IsVisible = false;
        priceSlider.GetComponent<Slider>().onValueChanged.RemoveListener(OnPriceChanged);
        GetComponent<PanelFader>().Show(false);

        // Update ledger potion panels
        GameManager.InfoMode.UpdatePanels();

        GameManager.Input.Actions.BottleProduction.Exit.performed -= OnExitKey;
        GameManager.Input.ChangeControls(GameManager.Input.Actions.Alchemy);
    }

    /// <summary>
    /// Setting Slider.value fires onValueChanged when the value actually changes, so while the
    /// panel is shown this also runs OnPriceChanged and a full recompute.
    /// </summary>
    public void SetPricePoint(int pricePoint)
    {
        priceSlider.GetComponent<Slider>().value = pricePoint;
    }

    /// <summary>
    /// Segment of the slider's current slot, e.g. slot 4 gives Regular.
    /// </summary>
    public PriceSegment GetPriceRange()
    {
        return GetPriceSegment(_selectedPriceSlot);
    }

    /// <summary>
    /// True when an active (not removed) player product in inventory was made from the same base
    /// recipe. Finish uses this only for new products, to warn before a second product of one
    /// recipe.
    /// </summary>
    private bool CheckDuplicateBaseRecipe(Guid baseRecipeId)
    {
        var entityManager = World.DefaultGameObjectInjectionWorld.EntityManager;

        var query = entityManager.CreateEntityQuery(new EntityQueryDesc
        {
            All = new[]
            {
                ComponentType.ReadOnly<Potion>(),
                ComponentType.ReadOnly<PlayerProduct>(),
                ComponentType.ReadOnly<InventorySKU>()
            },

            None = new[]
            {
                ComponentType.ReadOnly<Potion.Removed>()
            }
        });

        var potions = query.ToComponentDataArray<Potion>(Allocator.Temp);

        foreach (var potion in potions)
        {
            if (potion.BaseRecipeId == baseRecipeId)
                return true;
        }

        return false;
    }

    /// <summary>
    /// Rebuilds _rivalPotionNames from every potion that is neither the player's nor removed. The
    /// list is cleared first, so calling again does not stack duplicates.
    /// </summary>
    private void GetRivalPotions()
    {
        _rivalPotionNames.Clear();

        var entityManager = World.DefaultGameObjectInjectionWorld.EntityManager;
        var query = entityManager.CreateEntityQuery(new EntityQueryDesc
        {
            All = new[]
            {
                ComponentType.ReadOnly<Potion>()
            },

            None = new[]
            {
                ComponentType.ReadOnly<PlayerProduct>(),
                ComponentType.ReadOnly<Potion.Removed>()
            }
        });

        var potions = query.ToComponentDataArray<Potion>(Allocator.Temp);

        foreach (var potion in potions)
        {
            _rivalPotionNames.Add(potion.Name.ToString());
        }

        query.Dispose();
    }

    /// Check if player has enough points and credits (including marketing launch
    /// effort) to launch product, if not disable finish button and show why.
    public void CheckPointsAndCredits()
    {
        // Recomputes the finish button state from the points the chosen mode and marketing would
        // cost. For example a relaunch with 7 crates at 2 points per crate plus 3 marketing points
        // needs 17 points. RecipeChanged adds nothing beyond marketing.
        var gameState = GameManager.Instance.GetGameState();
        var entityManager = World.DefaultGameObjectInjectionWorld.EntityManager;
        int playerTP = gameState.GetTycoonPoints();
        int productTPCost = marketingPanel.GetMarketingTPCost();

        switch (_creationMode)
        {
            case CreationMode.NewPotion:
                productTPCost += GameManager.Config.alchemy.finalizeProductTPCost;
              break;
            case CreationMode.UpdateExisting:
                productTPCost += GameManager.Config.alchemy.productUpdateTPCost;
              break;
            case CreationMode.Relaunch:
                productTPCost += Utils.RoundToInt(GameManager.Config.alchemy.productRelaunchTPCostPerCrate * _numExistingCrates);
              break;
        }

        var tooltip = finishButton.GetComponent<Tooltip>();
        var marketingCredits = marketingPanel.GetMarketingCreditCost();

        // Points are tested before credits, so when both are short only the points message is
        // shown.
        if(playerTP < productTPCost)
        {
            finishButton.interactable = false;
            tooltip.enabled = true;

            tooltip.SetText(Localize.FormatText("UI/ProductCreation/NoPoints/Details", productTPCost));
        }
        else if(!gameState.HasEnoughCredits(marketingCredits))
        {
            finishButton.interactable = false;
            tooltip.enabled = true;

            tooltip.SetText(Localize.FormatText("UI/ProductCreation/NoCredits/Details", marketingCredits));
        }
        else
        {
            // In the affordable case the tooltip ends enabled and shows the finish text.
            finishButton.interactable = true;
            finishButton.GetComponent<Tooltip>().enabled = false;
            tooltip.enabled = true;

            tooltip.SetText(Localize.GetText("UI/ProductCreation/FinishProduct"));
        }
    }

    /// <summary>
    /// Shows one tab and hides the other, switching the bold title font and the bottle editor's
    /// input to match. It always finishes with CheckPointsAndCredits, because the marketing
    /// selection may have changed the cost.
    /// </summary>
    public void SelectTab(ProductCreationTab tab)
    {
        CurrentTab = tab;

        if (House.RoomExists(RoomType.Marketing))
        {
            marketingTabButton.GetComponent<Button>().interactable = true;
            marketingTabButton.GetComponent<Tooltip>().SetText(null);
        }
        else
        {
            marketingTabButton.GetComponent<Button>().interactable = false;
            marketingTabButton.GetComponent<Tooltip>().SetText(Localize.GetText("Marketing/UnlockMarketingTooltip"));

            // Without the marketing room the marketing choices are cleared to Guid.Empty and the
            // Container tab is forced, so no marketing points or credits can be charged.
            marketingPanel.SelectedStrategy = System.Guid.Empty;
            marketingPanel.SelectedCampaign = System.Guid.Empty;
            marketingPanel.SelectedEndorsement = System.Guid.Empty;

            CurrentTab = ProductCreationTab.Container;
        }

        if (CurrentTab == ProductCreationTab.Container)
        {
            containerTab.SetActive(true);
            containerSeparator.SetActive(true);

            containerTitle.font = Localize.GetFont("Default Bold");

            bottleEditor.SetEnabled(true);

            marketingTab.SetActive(false);
            marketingSeparator.SetActive(false);

            marketingTitle.font = Localize.GetFont("Default");
        }
        else if (CurrentTab == ProductCreationTab.Marketing)
        {
            containerTab.SetActive(false);
            containerSeparator.SetActive(false);

            containerTitle.font = Localize.GetFont("Default");

            bottleEditor.SetEnabled(false);

            marketingTab.SetActive(true);
            marketingSeparator.SetActive(true);

            marketingTitle.font = Localize.GetFont("Default Bold");

            // Update success chance
            marketingPanel.UpdateSuccessChance();

            // Signal opening the marketing strategy tab
            GameManager.Tutorial.SetBarkGraphicState("TB_11B.4", 1);
        }

        // Re-run after any tab switch because clearing the marketing choices above changes the
        // cost.
        CheckPointsAndCredits();

        // make sure there are no borked tooltips
        foreach (TextMeshProUGUI priceCategoryLabel in priceCategoryLabels)
            priceCategoryLabel.ForceMeshUpdate();
    }

    //
    // UI EVENT HANDLERS
    //

    public void OnTabSelected(int tab)
    {
        // The UI passes the tab as an int, which is cast to the enum; the page-flip sound plays
        // only on a real change.
        if (CurrentTab != (ProductCreationTab) tab)
            AudioManager.PlayAudio("ui_flip_bookmark", gameObject);

        // Signal a change to the active tab.
        if (tab == (int) ProductCreationTab.Marketing)
        {
            // The bark graphic state is 2 when the success chance text is visible, 1 when it is
            // not, and 0 on the container tab.
            GameManager.Tutorial.SetBarkGraphicState("CB_22", marketingPanel.successChanceText.gameObject.activeSelf ? 2 : 1);
        }
        else
        {
            GameManager.Tutorial.SetBarkGraphicState("CB_22", 0);
        }

        SelectTab((ProductCreationTab) tab);
    }

    /// <summary>
    /// Central recompute run by Show, bottle changes and price changes. updateSlider is true only
    /// when the grade may have moved, so a price change alone keeps _basePriceSlot fixed.
    /// </summary>
    public void UpdateValues(bool updateSlider)
    {
        UpdateGrade();

        if (updateSlider)
        {
            float barScale = UpdateGradeValue(_recipe.Potency, _bottle.Quality);

            // Grade rounded down and clamped to slot 1..9; a grade of 4.6 gives slot 4 and 0.5
            // gives slot 1.
            _basePriceSlot = (int)Mathf.Floor(Mathf.Clamp(barScale, 1, 9)) ;

            // Set price scale and get the default price mode
           priceSlider.SetPotionGrade(_basePriceSlot);
        }

        // The displayed price comes from the scenario's price table at the selected slot, so the
        // slider range must fit that table.
        _bottlePrice = GameManager.Config.scenario.potionPricePoints[_selectedPriceSlot];
        var textPrice = $"{_bottlePrice}¢";

        sellPriceLabel.text = Localize.FormatText("UI/ProductCreation/SellPrice", textPrice);

        _attributes.Clear();

        // Price tag by distance from the base slot. With base 4: slot 4 is Neutral, slot 3 Fair, 2
        // Bargain, 1 or 0 Blowout, 5 Pricey, 6 Unfair, 7 and up Absurd. Cheaper tags carry weight
        // 1 and dearer tags weight −1.
        if (_selectedPriceSlot == _basePriceSlot)
        {
            _attributes.Add(new PotionAttribute(PotionTag.Price_Neutral, 0));
        }
        else if (_selectedPriceSlot < _basePriceSlot - 2)
        {
            _attributes.Add(new PotionAttribute(PotionTag.Price_Blowout, 1));
        }
        else if (_selectedPriceSlot < _basePriceSlot - 1)
        {
            _attributes.Add(new PotionAttribute(PotionTag.Price_Bargain, 1));
        }
        else if (_selectedPriceSlot < _basePriceSlot)
        {
            _attributes.Add(new PotionAttribute(PotionTag.Price_Fair, 1));
        }
        else if (_selectedPriceSlot > _basePriceSlot + 2)
        {
            _attributes.Add(new PotionAttribute(PotionTag.Price_Absurd, -1));
        }
        else if (_selectedPriceSlot > _basePriceSlot + 1)
        {
            _attributes.Add(new PotionAttribute(PotionTag.Price_Unfair, -1));
        }
        else if (_selectedPriceSlot > _basePriceSlot)
        {
            _attributes.Add(new PotionAttribute(PotionTag.Price_Pricey, -1));
        }

        // _attributes now holds the price tag and fixed attributes only; the appeal below is
        // computed from this list, and CalculateTotalAppeal adds product modifiers itself.
        _attributes.AddRange(_recipe.FixedAttributes);

        // This second list adds the recipe modifiers and the product-modifier and branding tags,
        // and is used only for display.
        List<PotionAttribute> combinedAttributes = new List<PotionAttribute>(_attributes);
        combinedAttributes.AddRange(_recipe.Modifiers);
        AddProductModifierAttributes(combinedAttributes);


        var total = CalculateTotalAppeal(_recipe, _bottle, _attributes, out var stats);

        var attributes = new List<PotionAttribute>(combinedAttributes);
        // The alchemy view appends superiority attributes to the display copy and returns the
        // rival shown by the attribute layout.
        _potionAttributes.Rival = _alchemyView.AddSuperiorityAttributes(attributes, _recipe.Category, _recipe.RecipeId, total);
        _potionAttributes.RecipeId = _recipe.RecipeId;
        _potionAttributes.SetAttributes(attributes, _recipe, _recipeCategory);
        // The recipe gets the same list object, so the next UpdateValues clearing _attributes also
        // empties the recipe's list before refilling it. OnConfirmProductUpdate writes this list
        // to the product.
        _recipe.AllAttributes = _attributes;

        float fraction = total / 100.0f;
        // total is in percentage points and the percent format multiplies by 100, so 25 shows
        // "+25%", −10 shows "-10%" and 0 shows "0%".
        var appealText = $"{fraction:+#%;-#%;0%}";

        appealLabel.text = Localize.FormatText("UI/ProductCreation/Appeal", appealText);
        appealLabel.GetComponent<Tooltip>().SetText(GetAppealTooltipText(stats, fraction));

        // Mode and crate count are refreshed before costs and the marketing panel, which both read
        // them.
        UpdateCreationMode();
        UpdateProductionCosts();

        marketingPanel.Initialize(_recipe);
        marketingPanel.UpdateMarketing(_creationMode, _numExistingCrates);
    }

    // What finishing makes: a new product, or, for the loaded product under its own name, an update of it,
    // a relaunch of it and its crates in stock (when its price segment changes) or a blocked change of its recipe.
    private void UpdateCreationMode()
    {
        _numExistingCrates = 0;

        // Any name different from the base product's name, or no base product at all, makes a new
        // product. For example renaming a loaded "Elixir" to "Elixir II" leaves the original
        // untouched.
        if (_recipe.BaseProduct == Entity.Null || potionNameInput.text != _recipe.BaseProductName)
        {
            _creationMode = CreationMode.NewPotion;
            return;
        }

        var entityManager = World.DefaultGameObjectInjectionWorld.EntityManager;
        var potion = entityManager.GetComponentData<Potion>(_recipe.BaseProduct);

        if (potion.BaseRecipeId != _recipe.RecipeId)
        {
            _creationMode = CreationMode.RecipeChanged;
            return;
        }

        var crateUnit = InventoryUnit.MakeItem(potion.Id, 1, InventoryItemType.None);
        crateUnit.IsCrate = true;
        _numExistingCrates = Inventory.GetNumUnitsInStock(crateUnit);

        // A relaunch happens only when the new slot falls in a different segment from the stored
        // one; moving from slot 4 to 5 stays Regular and is a plain update.
        _creationMode = GetPriceRange() != potion.PriceRange ? CreationMode.Relaunch : CreationMode.UpdateExisting;
    }

    /// <summary>
    /// Builds the appeal tooltip: the entries sorted from highest to lowest value, then a total
    /// line and a fixed explanation. Keys are localized when a translation exists and are shown raw
    /// otherwise.
    /// </summary>
    public string GetAppealTooltipText(Dictionary<string, StatBreakdownTextEntry> entries, float total, bool alchemyView = false)
    {
        var sb = new StringBuilder();
        var keys = new List<string>(entries.Keys);

        // sort list by value from highest to lowest
        keys.Sort((a, b) => entries[b].value.CompareTo(entries[a].value));

        foreach (var key in keys)
        {
            var entry = entries[key];
            var name = Localize.ContainsKey(key) ? Localize.GetText(key) : key;

            if (entry.isMultiplier)
            {
                // Multiplier entries are listed as "x<value>" and are not summed into the total
                // line.
                sb.Append($"<color=#6f7849>x{entry.value} ({name})</color>\n");
            }
            else
            {
                // In the alchemy view a Branding line is dropped when the shop branding matches
                // the current segment for any category, matching the skip in CalculateTotalAppeal.
                if (key.Contains("Branding") &  (alchemyView))
                {
                    var shopbranding = GameManager.Instance.GetGameState().Branding;

                    if (shopbranding.Matches(GetPriceSegment(_selectedPriceSlot), PotionCategory.None))
                        continue;
                }

                string color = entry.value < 0.0f ? "<color=#7a2b24>" : "<color=#6f7849>";
                // Values are rounded to whole points before formatting, so 12.4 shows "+12%" and
                // −3.6 shows "-4%".
                sb.Append($"{color}{Utils.RoundToInt(entry.value):+0.##;-0.##;0}% ({name})</color>\n");
            }
        }

        sb.Append($"{Localize.GetText("Ledger/Ingredients/Total")}{Localize.GetColon()} {total:+#%;-#%;0%}\n\n");

        sb.Append(Utils.ExpandLocalizedText(Localize.GetText("UI/ProductCreation/Appeal/Tooltip")));

        return sb.ToString();
    }


    /// <summary>
    /// Returns appeal in percentage points as a plain sum of four parts: the given attributes, the
    /// Acclaimed worker trait's additive value, product modifiers and matching global Appeal
    /// modifiers. For example +10 and −5 from tags, 3 from the trait, 4 from modifiers and 2 from
    /// an event give 14. Each nonzero part also becomes a tooltip entry keyed by tag or source;
    /// Dictionary.Add throws if a key arrives twice.
    /// </summary>
    public float CalculateTotalAppeal(RecipeDraft recipe, Bottle bottle, List<PotionAttribute> attributes, out Dictionary<string, StatBreakdownTextEntry> textEntries, bool alchemyView = false)
    {
        textEntries = new Dictionary<string, StatBreakdownTextEntry>();
        float total = 0.0f;

        // Simple additions
        foreach (var attribute in attributes)
        {
            // Per-tag appeal depends on potency and weight through the config, so the same tag can
            // be worth more on a stronger potion.
            var tagAppeal = GameManager.Config.GetPotionAppeal(attribute.Tag, recipe.Potency, attribute.Weight);

            total += tagAppeal;

            if (tagAppeal != 0)
            {
                textEntries.Add($"PotionAttribute/{attribute.Tag}", new StatBreakdownTextEntry
                {
                    value = Utils.RoundToInt(tagAppeal),
                    isMultiplier = false,
                    externalFactor = false,
                });
            }
        }

        // Acclaimed trait
        WorkerTraits.GetTotalValues(WorkerTrait.Acclaimed, out var acclaimedAdditive, out var acclaimedMultiplier);

        total += acclaimedAdditive;

        if (acclaimedAdditive > 0)
        {
            textEntries.Add("Trait/Acclaimed/Name", new StatBreakdownTextEntry
            {
                value = acclaimedAdditive,
                isMultiplier = false,
                externalFactor = true,
            });
        }

        // Product modifiers
        Potion p = new Potion();
        p.Id = Guid.Empty;
        p.BaseRecipeId = recipe.RecipeId;
        p.Category = recipe.Category;
        p.PriceRange = GetPriceSegment(_selectedPriceSlot);

        float bonus = 0f;
        float hotBonus = 0f;
        var potionModifiers = ProductModifiers.GetPotionModifiers(p, bottle, attributes);
        foreach (var attribute in potionModifiers)
        {
            // Branding counts here unless, in the alchemy view, the shop branding already matches
            // the segment for any category.
            if (attribute.Tag == PotionTag.Branding & (alchemyView) )
            {
                var shopbranding = GameManager.Instance.GetGameState().Branding;

                if (shopbranding.Matches(p.PriceRange, PotionCategory.None))
                    continue;
            }

            var tagAppeal = GameManager.Config.GetPotionAppeal(attribute.Tag, recipe.Potency, attribute.Weight);

            bonus += tagAppeal;

            if (tagAppeal != 0)
            {
                textEntries.Add($"PotionAttribute/{attribute.Tag}", new StatBreakdownTextEntry
                {
                    value = Utils.RoundToInt(tagAppeal),
                    isMultiplier = false,
                    externalFactor = false,
                });
            }

            if (attribute.Tag.IsHot())
            {
                hotBonus += tagAppeal;
            }
        }

        total += bonus;

        // Event modifiers
        var entityManager = World.DefaultGameObjectInjectionWorld.EntityManager;
        var stateEntity = GameManager.Instance.GetGameStateEntity();
        DynamicBuffer<Stats.GlobalModifier> globalModifiers = entityManager.GetBuffer<Stats.GlobalModifier>(stateEntity);

        foreach (var modifier in globalModifiers)
        {
            // Global modifiers act as filters where an empty recipe id, category None or segment
            // None matches anything; a modifier passes only when all three match.
            if (modifier.Type == GlobalModifierType.Appeal && modifier.Value != 0)
            {
                if (modifier.BaseRecipeId == Guid.Empty || modifier.BaseRecipeId == _recipe.RecipeId)
                {
                    if (modifier.Category == PotionCategory.None || modifier.Category == _recipe.Category)
                    {
                        if (modifier.PriceRange == PriceSegment.None || modifier.PriceRange == p.PriceRange)
                        {
                            total += modifier.Value;
                            textEntries.Add(Localize.GetText(modifier.SourceName.ToString()), new StatBreakdownTextEntry
                            {
                                value = modifier.Value,
                                isMultiplier = false,
                                externalFactor = false,
                            });
                        }
                    }
                }
            }
        }

        return total;
    }

    /// <summary>
    /// Slots below 3 are Bulk, 3 to 5 Regular and the rest Premium. The value is read from
    /// _selectedPriceSlot, which each caller here also passes in.
    /// </summary>
    private PriceSegment GetPriceSegment(int priceSlot)
    {
        if (_selectedPriceSlot < 3)
            return PriceSegment.Bulk;

        if (_selectedPriceSlot < 6)
            return PriceSegment.Regular;

        return PriceSegment.Premium;
    }

    /// <summary>
    /// Appends the product modifiers stored on the ProductModifiers singleton, then shop branding,
    /// to the list. A tag already in the list is never added twice, so the price tag and fixed
    /// attributes take precedence.
    /// </summary>
    private void AddProductModifierAttributes(List<PotionAttribute> attributes)
    {
        var entityManager = World.DefaultGameObjectInjectionWorld.EntityManager;
        var entity = GameManager.Singletons.GetEntity<ProductModifiers>();

        Guid oldProductId = Guid.Empty;

        // Only an update keeps modifiers tied to the old product's id. _creationMode here is the
        // value from the last UpdateCreationMode run, which UpdateValues calls after this method.
        if (_creationMode == CreationMode.UpdateExisting && _recipe.BaseProduct != Entity.Null)
        {
            oldProductId = entityManager.GetComponentData<Potion>(_recipe.BaseProduct).Id;
        }

        var modifiers = entityManager.GetBuffer<ProductAttributeModifier>(entity);

        foreach (var modifier in modifiers)
        {
            // Don't apply duplicate of the same type
            if (attributes.FindIndex(a => a.Tag == modifier.Attribute.Tag) != -1)
                continue;

            bool matchesProduct = modifier.ProductId != Guid.Empty && modifier.ProductId == oldProductId;

            // A modifier applies when it targets the old product, this recipe or this category;
            // otherwise it applies only when its non-empty bottle body name appears in the
            // bottle's body sprite name.
            if (!matchesProduct && modifier.BaseRecipeId != _recipe.RecipeId && modifier.Category != _recipe.Category)
            {
                if (modifier.BottleBodyName.IsEmpty)
                    continue;

                if (!_bottle.BodySprite.ToString().Contains(modifier.BottleBodyName.ToString()))
                    continue;
            }

            attributes.Add(modifier.Attribute);
        }

        // Apply shop branding here because it is not in ProductModifiers
        PriceSegment priceRange;

        // Same slot-to-segment thresholds as GetPriceSegment.
        if (_selectedPriceSlot < 3)
            priceRange = PriceSegment.Bulk;
        else if (_selectedPriceSlot < 6)
            priceRange = PriceSegment.Regular;
        else
            priceRange = PriceSegment.Premium;

        if (attributes.FindIndex(a => a.Tag == PotionTag.Branding) == -1)
        {
            var shopbranding = GameManager.Instance.GetGameState().Branding;

            if (shopbranding.Matches(priceRange, _recipe.Category))
            {
                // Branding is added with weight 1 only when no Branding tag came from the
                // modifiers and the shop branding matches both the segment and the recipe
                // category.
                attributes.Add(new PotionAttribute {Tag = PotionTag.Branding, Weight = 1});
            }
        }
    }

    /// <summary>
    /// Bottle editor callback: stores the bottle, rebases the price slider on the new grade and
    /// rebuilds the quality tooltip.
    /// </summary>
    public void OnBottleUpdated(Bottle bottle)
    {
        _bottle = bottle;
        UpdateValues(true);
        UpdateQualityTooltip();
    }

    /// <summary>
    /// Shows container quality, the balance icon and the grade. The icon compares rounded potency
    /// and quality: potency 7.4 and quality 4.6 give 7−5=2, the two-step tilt. Potency 3 and
    /// quality 6 give −3, clamped to −2 and drawn mirrored.
    /// </summary>
    void UpdateGrade()
    {
        containerQualityLabel.text = $"{_bottle.Quality:F1}";

        int potencyRound = Utils.RoundToInt(_recipe.Potency);
        int bottleQualityRound = Utils.RoundToInt(_bottle.Quality);
        int scaleTiltAmount = Mathf.Clamp(potencyRound - bottleQualityRound, -2, 2);

        if (scaleTiltAmount == 0)
        {
            gradeScaleIcon.sprite = gradeTiltLevelSprite;
        }
        else if (Mathf.Abs(scaleTiltAmount) == 1)
        {
            gradeScaleIcon.sprite = gradeTilt1Sprite;
        }
        else if (Mathf.Abs(scaleTiltAmount) == 2)
        {
            gradeScaleIcon.sprite = gradeTilt2Sprite;
        }

        // Tilt icon to give away difference between potency and container quality
        gradeScaleIcon.transform.localScale = new Vector3(scaleTiltAmount < 0 ? -1 : 1, 1, 1);


        // Calculate the grade
        float barScale = UpdateGradeValue(_recipe.Potency, _bottle.Quality);

        gradeLabel.text = $"{barScale:F1}";
    }


    // Bottle Quality enhanced with recipe base quality,
    // excessive potency leads to "waste", excessive Quality towards potency gives nothing
    private float UpdateGradeValue(float potency, float quality)
    {
        if (potency >= quality)
        {
            potency = Mathf.Min(potency, quality * GameManager.Config.alchemy.gradeRestrictionMultiplier);
        }
        else
        {
            quality = Mathf.Min(quality, potency * GameManager.Config.alchemy.gradeRestrictionMultiplier);
        }

        return (float)System.Math.Round((potency + quality) / 2, 1, System.MidpointRounding.AwayFromZero);
    }

    /// <summary>
    /// Lists the bottle editor's quality breakdown, each style key localized under the BottleStyle
    /// prefix, with multipliers as "x" and additions as signed numbers.
    /// </summary>
    private void UpdateQualityTooltip()
    {
        var sb = new StringBuilder();

        foreach (var line in bottleEditor.QualityBreakdownText)
        {
            var name = Localize.GetText("BottleStyle/" + line.Key);

            if (line.Value.isMultiplier)
            {
                sb.Append($"x{line.Value.value} ({name})\n");
            }
            else
            {
                sb.Append($"{line.Value.value:+0.##;-0.##;0} ({name})\n");
            }
        }

        sb.Append("\n");
        sb.Append(Localize.GetText("IM_04/Quality"));
        containerQualityLabel.GetComponent<Tooltip>().SetText(sb.ToString());
    }

    /// <summary>
    /// Costs are per bottle: the bottle's crate-level costs divided by the crate size. With a crate
    /// of 20 and a bottle cost of 40 that gives 2¢ a bottle. Profit is the selected price minus
    /// bottles, caps and trinkets; wages show as "?" and are not subtracted.
    /// </summary>
    private void UpdateProductionCosts()
    {
        _totalCosts = 0f;

        // Add container crate costs
        float crateSize = GameManager.Config.alchemy.potionCrateSize;
        float bottleCost = _bottle.BottleCost / crateSize;
        float capCost = _bottle.CapCost / crateSize;
        float trinketCost = _bottle.TrinketCost / crateSize;

        _totalCosts = trinketCost + capCost + bottleCost;
        _totalProfit = _bottlePrice - _totalCosts;

        // Update prod cost lines
        foreach (Transform child in productionCostsLayout)
        {
            Destroy(child.gameObject);
        }

        AddProductionCostLine(Localize.GetText("UI/ProductCreation/Bottles"), FormatPrice(bottleCost));
        AddProductionCostLine(Localize.GetText("UI/ProductCreation/Caps"), FormatPrice(capCost));
        AddProductionCostLine(Localize.GetText("UI/ProductCreation/Trinkets"), FormatPrice(trinketCost));
        AddProductionCostLine(Localize.GetText("UI/ProductCreation/EstimatedWages"), "?");
        AddSeparationLine();
        AddProductionCostLine(Localize.GetText("UI/ProductCreation/TotalCosts"), FormatPrice(_totalCosts));

        productionCostLabel.text = Localize.FormatText("UI/ProductCreation/ProductionCosts", Localize.Pluralize(GameManager.Config.alchemy.potionCrateSize, "bottle"));
        var profit = Localize.GetText("UI/ProductCreation/Profit");

        profitLabel.text = string.Format(profit, _totalProfit);
    }

    /// <summary>
    /// Prints up to two decimals without trailing zeros: 2 shows "2¢", 2.5 shows "2.5¢", 1.333
    /// shows "1.33¢".
    /// </summary>
    private string FormatPrice(float p)
    {
        return string.Format("{0:0.##}¢", p);
    }

    /// <summary>
    /// The prefab's first child is the label and its second the amount. worldPositionStays false
    /// keeps the prefab's local layout under the layout group.
    /// </summary>
    private void AddProductionCostLine(string text, string cost)
    {
        GameObject line = Instantiate(productionCostLinePrefab);
        line.transform.SetParent(productionCostsLayout, false);

        line.transform.GetChild(0).GetComponent<TextMeshProUGUI>().text =
            text + " ..............................................................";

        line.transform.GetChild(1).GetComponent<TextMeshProUGUI>().text = cost;
    }

    private void AddSeparationLine()
    {
        GameObject line = Instantiate(productionCostLinePrefab);
        line.transform.SetParent(productionCostsLayout, false);

        line.transform.GetChild(0).GetComponent<TextMeshProUGUI>().text = "__________________________________________________________________";

        line.transform.GetChild(1).GetComponent<TextMeshProUGUI>().text = " ";
    }

    /// <summary>
    /// An empty name only flashes the placeholder red: four yoyo loops of 0.25 s go to red and back
    /// twice, and nothing is created.
    /// </summary>
    public void OnFinishButton()
    {
        if (string.IsNullOrEmpty(potionNameInput.text))
        {
            potionNamePlaceholder.DOColor(Color.red, 0.25f).SetLoops(4, LoopType.Yoyo);
            return;
        }

        var total = CalculateTotalAppeal(_recipe, _bottle, _attributes, out var stats);

        // Appeal of 9 points or less, e.g. a total of 9, asks for confirmation before going on to
        // Finish.
        if (total <= 9.0f)
        {
            ShowConfirmDialog(
                Localize.GetText("Notification/ProductCreationWarning"),
                Localize.GetText("Notification/LowAppealProduct"),
                true,
                OnConfirmDialogAppeal);
            return;
        }

        Finish();
    }

    // Result of the warning about a product with low appeal
    private void OnConfirmDialogAppeal(ConfirmDialogResult result)
    {
        if (result == ConfirmDialogResult.Cancel)
        {
            confirmCanvas.SetActive(false);
        }
        else if (result == ConfirmDialogResult.Ok)
        {
            Finish();
        }
    }

    /// <summary>
    /// Joins the names with ", " (["A","B"] gives "A, B") and places them in the notification
    /// template's IngredientName variable.
    /// </summary>
    private string GetUnavailableIngredients()
    {
        Dictionary<string, string> variables = new Dictionary<string, string>();
        string list = "";

        for (int i = 0; i < _ingredientsUnavailable.Count; i++)
        {
            if (i > 0)
                list += ", ";

            list += _ingredientsUnavailable[i];
        }

        variables.Add("IngredientName", list);

        var rawTemplate = Localize.GetText("Notification/UnattainableProduct");

        return Utils.ExpandVariables(rawTemplate, variables);
    }

    // Process continue flow if for instance it's about approved ingredient issue warning
    private void OnConfirmDialogIngredients(ConfirmDialogResult result)
    {
        if (result == ConfirmDialogResult.Cancel)
        {
            confirmCanvas.SetActive(false);
        }
        else if (result == ConfirmDialogResult.Ok)
        {
            Finish();
        }
    }

    /// <summary>
    /// Dispatches on the creation mode after the rival-name check, which applies in every mode. A
    /// recipe change of a named product only asks for a new name and writes nothing. The
    /// duplicate-recipe check is reached only for new products.
    /// </summary>
    private void Finish()
    {
        // A rival product already uses this name
        if (_rivalPotionNames.Contains(potionNameInput.text))
        {
            ShowConfirmDialog(potionNameInput.text, Localize.GetText("UI/ProductCreation/ChangeName"), false);
            return;
        }

        if (_creationMode == CreationMode.UpdateExisting)
        {
            UpdateProduct();
        }
        else if (_creationMode == CreationMode.Relaunch)
        {
            RelaunchProduct();
        }
        else if (_creationMode == CreationMode.RecipeChanged)
        {
            ShowConfirmDialog(potionNameInput.text, Localize.GetText("UI/ProductCreation/ChangeName"), false);
        }
        else if (CheckDuplicateBaseRecipe(_recipe.RecipeId))
        {
            ShowConfirmDialog(
                Localize.GetText("UI/ProductCreation/Confirm/Title"),
                Localize.GetText("Notification/DuplicateRecipe"),
                true,
                OnConfirmDuplicate);
        }
        else
        {
            CheckMarketingCostAndFinish();
        }
    }

    /// <summary>
    /// Opens the shared confirm dialog; showCancel false passes null as the cancel text. Without a
    /// callback, any result just closes the canvas.
    /// </summary>
    private void ShowConfirmDialog(string title, string details, bool showCancel, Action<ConfirmDialogResult> callback = null)
    {
        confirmCanvas.SetActive(true);
        confirmDialog.Title = title;
        confirmDialog.Details = details;
        confirmDialog.CancelButtonText = showCancel ? Localize.GetText("UI/Cancel") : null;
        if (callback == null)
        {
            confirmDialog.Show(result =>
            {
                confirmCanvas.SetActive(false);
            });
        }
        else
        {
            confirmDialog.Show(callback);
        }
    }

    private void OnConfirmDuplicate(ConfirmDialogResult result)
    {
        // The canvas closes first; CheckMarketingCostAndFinish may open it again for the cost
        // prompt.
        confirmCanvas.SetActive(false);
        if (result != ConfirmDialogResult.Ok)
        {
            return;
        }

        CheckMarketingCostAndFinish();
    }

    private void CheckMarketingCostAndFinish()
    {
        // New product cost is the finalize points plus marketing points, e.g. 5 + 3 = 8. When both
        // points and credits are zero the confirm step is skipped and OnConfirmFinish runs with
        // Ok.
        int tpCost = GameManager.Config.alchemy.finalizeProductTPCost + marketingPanel.GetMarketingTPCost();
        int creditsCost = marketingPanel.GetMarketingCreditCost();

        if (tpCost == 0 && creditsCost == 0)
        {
            OnConfirmFinish(ConfirmDialogResult.Ok);
        }
        else
        {
            ShowConfirmDialog(
                Localize.GetText("UI/ProductCreation/Confirm/Title"),
                Localize.FormatText("UI/ProductCreation/Confirm/Details", tpCost, creditsCost),
                true,
                OnConfirmFinish);
        }
    }

    /// <summary>
    /// Asks to confirm an update. The points shown are the update cost only; OnConfirmProductUpdate
    /// also charges marketing points.
    /// </summary>
    public void UpdateProduct()
    {
        int tpCost = GameManager.Config.alchemy.productUpdateTPCost;

        ShowConfirmDialog(
            Localize.GetText("UI/ProductCreation/Confirm/Title"),
            Localize.FormatText("UI/ProductCreation/Confirm/UpdateProduct", tpCost),
            true,
            OnConfirmProductUpdate);
    }

    public void RelaunchProduct()
    {
        // Relaunch cost is per crate in stock: 2 points per crate with 5 crates gives 10.
        int tpCost = Utils.RoundToInt(GameManager.Config.alchemy.productRelaunchTPCostPerCrate * _numExistingCrates);

        ShowConfirmDialog(
            Localize.GetText("UI/ProductCreation/Confirm/Title"),
            Localize.FormatText("UI/ProductCreation/Confirm/RelaunchProduct",
                GameManager.Config.alchemy.productRelaunchTPCostPerCrate,  tpCost),
            true,
            OnConfirmProductUpdate);
    }

    //called when button pressed
    public void OnConfirmProductUpdate(ConfirmDialogResult result)
    {
        // Writes an update or relaunch onto the existing product and its recipe entity, charges
        // through FinalizeProduct, then rebuilds production schematics and lab orders that make
        // this product.
        confirmCanvas.SetActive(false);
        if (result != ConfirmDialogResult.Ok)
        {
            return;
        }

        var entityManager = World.DefaultGameObjectInjectionWorld.EntityManager;

        // Update product with new values
        Potion potion = entityManager.GetComponentData<Potion>(_recipe.BaseProduct);

        // The product's recipe entity is found through the inventory database so its potency,
        // toxicity and ingredients can be replaced.
        Entity recipeEntity = Inventory.Database.GetUnit(potion.RecipeId).entity;
        Recipe recipe = entityManager.GetComponentData<Recipe>(recipeEntity);

        recipe.Potency = _recipe.Potency;
        recipe.Toxicity = _recipe.Toxicity;
        potion.Potency = recipe.Potency;
        potion.Toxicity = recipe.Toxicity;
        // The stored grade is the rounded average of potency and bottle quality, without the
        // restriction cap that UpdateGradeValue applies to the displayed grade.
        potion.Grade = (float)System.Math.Round((recipe.Potency + _bottle.Quality) / 2, 1, System.MidpointRounding.AwayFromZero);
        int price = GameManager.Config.scenario.potionPricePoints[_selectedPriceSlot];

        PriceSegment priceSegment;
        if (_selectedPriceSlot < 3) priceSegment = PriceSegment.Bulk;
        else if (_selectedPriceSlot < 6) priceSegment = PriceSegment.Regular;
        else priceSegment = PriceSegment.Premium;

        potion.PriceRange = priceSegment;

        entityManager.SetComponentData(_recipe.BaseProduct, new Shop.PriceTag
        {
            Price = price,
            PricePoint = _selectedPriceSlot
        });

        // The old attributes are copied before the buffer is cleared, because the copy is what an
        // update keeps.
        var oldAttributes = new NativeList<PotionAttribute>(Allocator.Temp);
        {
            var oldAttributesBuffer = entityManager.GetBuffer<PotionAttribute>(_recipe.BaseProduct);
            oldAttributes.AddRange(oldAttributesBuffer.AsNativeArray());

            // Ignore unaddable tags
            Potion.ClearRecipeAttributes(oldAttributes);

            // Using updated attributes
            var attrBuffer = entityManager.GetBuffer<PotionAttribute>(_recipe.BaseProduct);
            attrBuffer.Clear();

            // The new attribute set is the draft's price tag and fixed attributes, minus any tag
            // whose name starts with "Trend_".
            foreach (var att in _recipe.AllAttributes)
            {
                // Exclude trend points here
                if (!att.Tag.ToString().StartsWith("Trend_"))
                    attrBuffer.Add(att);
            }

            // An update re-adds the filtered old attributes after the new ones; a relaunch drops
            // them.
            if (_creationMode == CreationMode.UpdateExisting)
            {
                foreach (var att in oldAttributes)
                    attrBuffer.Add(att);

                potion.ProductUpdateType = Potion.UpdateType.UpdatedProduct;
            }
            else if (_creationMode == CreationMode.Relaunch)
            {
                potion.ProductUpdateType = Potion.UpdateType.Relaunch;
            }

            oldAttributes.Dispose();

            // Using new ingredients
            var inventory = entityManager.GetBuffer<InventoryUnit>(recipeEntity);
            // The recipe's ingredient list is replaced wholesale by the draft's ingredients.
            inventory.Clear();

            foreach (var ingredient in _recipe.Ingredients)
            {
                inventory.Add(ingredient);
            }

            entityManager.SetComponentData(_recipe.BaseProduct, potion);
            entityManager.SetComponentData(recipeEntity, recipe);

            entityManager.SetComponentData(_recipe.BaseProduct, _bottle);

            var tpCost = marketingPanel.GetMarketingTPCost();

            if (_creationMode == CreationMode.UpdateExisting)
            {
                tpCost +=  GameManager.Config.alchemy.productUpdateTPCost;
            }
            else if (_creationMode == CreationMode.Relaunch)
            {
                tpCost += Utils.RoundToInt(GameManager.Config.alchemy.productRelaunchTPCostPerCrate * _numExistingCrates);
            }

            // Update schematics
            var potionEntity = _recipe.BaseProduct;

            FinalizeProduct(potion.Id, _recipe.BaseProduct, tpCost);

            var query = entityManager.CreateEntityQuery(new EntityQueryDesc
            {
                All = new[]
                {
                    ComponentType.ReadOnly<Equipment.Cooker>(),
                },

                None = new[]
                {
                    ComponentType.ReadOnly<PlannedForConstruction>(),
                    ComponentType.ReadOnly<UnderConstruction>(),
                }
            });

            var cookers = query.ToEntityArray(Allocator.TempJob);

            var queueMachines = new List<Entity>();

            var schematicLookup = World.DefaultGameObjectInjectionWorld.GetExistingSystem<CycleProductionOrder>().GetSchematicLookup();

            // For each schematic producing this potion, it restarts the cooker's order if that
            // order is active, clears the old machine orders, refills the processing entries and
            // sends new orders.
            for (var i = 0; i < schematicLookup.SchematicEntities.Length; i++)
            {
                ProductionSchematic schematic = schematicLookup.Schematics[i];

                bool logQueuMachines = false;

                if (schematic.Product != potionEntity)
                {
                    continue;
                }

                Entity schematicEntity = schematicLookup.SchematicEntities[i];

                // Start the product's production on schematic's cooker
                var orderBuffer = entityManager.GetBuffer<ProductionOrder>(schematic.Cooker);
                // The first enabled order for this schematic marks the cooker for the warning list
                // and for logging in SendOrders.
                for (int j = 0; j < orderBuffer.Length; j++)
                {
                    if (orderBuffer[j].Schematic == schematicEntity && orderBuffer[j].Enabled)
                    {
                        logQueuMachines = true;
                        queueMachines.Add(schematic.Cooker);

                        // Restart production if the recipe is active
                        if (entityManager.GetComponentData<Equipment.ProductionStatus>(schematic.Cooker).ActiveOrderIndex == j)
                        {
                            ProductionOrder.RestartOrder(schematic.Cooker);
                        }
                        break;
                    }
                }

                // Clear processing entries before re-filling the schematic,
                // in order to remove entries of automatically-created type if they are not needed anymore
                var entries = entityManager.GetBuffer<ProductionSchematic.ProcessingEntry>(schematicEntity);
                for (int j = 0; j < entries.Length; j++)
                {
                    if (entries[j].Machine != Entity.Null)
                    {
                        ProductionOrder.DeleteSchematicOrder(entries[j].Machine, schematicEntity, entries[j].Ingredient, new EntityCommandBuffer());
                        // The buffer is fetched again after each deletion, since the call can
                        // change entity data and a held DynamicBuffer would then be invalid.
                        entries = entityManager.GetBuffer<ProductionSchematic.ProcessingEntry>(schematicEntity);
                    }
                }

                // Refill schematic entries
                ProductionSchematic.FillSchematic(schematicEntity);

                // Update machine assignments
                // Store NULL machine assignments temporarily to avoid SendOrders messing things up
                entries = entityManager.GetBuffer<ProductionSchematic.ProcessingEntry>(schematicEntity);
                // This copy, with every machine set to null, is passed to SendOrders as the
                // previous state, so all processing entries are treated as newly assigned.
                var schematicEntries = new NativeArray<ProductionSchematic.ProcessingEntry>(entries.AsNativeArray(), Allocator.Temp);
                for (int j = 0; j < schematicEntries.Length; j++)
                {
                    var entry = schematicEntries[j];
                    entry.Machine = Entity.Null;
                    schematicEntries[j] = entry;
                }

                orderBuffer = entityManager.GetBuffer<ProductionOrder>(schematic.Cooker);
                // Fills unassigned entries in the live buffer with the closest processors; the
                // second copy below is the new assignment state.
                FillMissingMachines(entries, schematic.Cooker);
                var machineEntries =
                    new NativeArray<ProductionSchematic.ProcessingEntry>(entries.AsNativeArray(), Allocator.Temp);

                ProductionSchematic.SendOrders(new EntityCommandBuffer(), schematicEntity, schematicEntries,
                    machineEntries, false, logQueuMachines);
            }

            cookers.Dispose();
            query.Dispose();

            //cauldronApply
            var labQuery = entityManager.CreateEntityQuery(new EntityQueryDesc
            {
                All = new[]
                {
                    ComponentType.ReadOnly<AlchemyLab>(),
                },

                None = new[]
                {
                    ComponentType.ReadOnly<PlannedForConstruction>(),
                    ComponentType.ReadOnly<UnderConstruction>(),
                }
            });



            var alchemyLabs = labQuery.ToEntityArray(Allocator.TempJob);

            foreach (var lab in alchemyLabs)
            {
                var orders = entityManager.GetBuffer<ProductionOrder>(lab);
                // In each lab only the first order for this product that now breaks the lab's
                // restrictions is deleted, and the loop stops because the deletion changes the
                // buffer. The lab is then added to the warning list.
                for (int j = 0; j < orders.Length; j++)
                {
                    // remove if wrong size
                    if (orders[j].Product == potionEntity && AlchemyLab.CheckLabRestrictions(lab, potionEntity) != 0)
                    {
                        ProductionOrder.DeleteOrder(lab, orders, j);
                        queueMachines.Add(lab);
                        break;
                    }
                }
            }

            alchemyLabs.Dispose();
            labQuery.Dispose();

            // A cooker can appear once per schematic, so the warning may list the same machine
            // more than once.
            if (queueMachines.Count > 0)
            {
                ShowSchematicWarning(queueMachines);
            }

            _alchemyView.ResetRecipe(true);
        }
    }

    /// <summary>
    /// Gives each ingredient of the draft a default storage target.
    /// </summary>
    public void EnsureDefaultIngredientTargets()
    {
        foreach (var ingredient in _recipe.Ingredients)
        {
            StorageTarget.EnsureDefaultTarget(ingredient);
        }
    }

    /// <summary>
    /// Assigns a processor to each processing entry that needs one and has no valid machine.
    /// Entries whose ingredient has a zero processes value are skipped, and an entry keeps its
    /// machine while that entity still has a Machine component. The rest get the processor closest
    /// to the cooker's position.
    /// </summary>
    public static void FillMissingMachines(DynamicBuffer<ProductionSchematic.ProcessingEntry> entries, Entity cooker)
    {
        var entityManager = World.DefaultGameObjectInjectionWorld.EntityManager;

        var cookerPosition = entityManager.GetComponentData<Translation>(cooker);

        var machineQuery = World.DefaultGameObjectInjectionWorld.GetExistingSystem<CycleProductionOrder>().machineQuery;
        var machineEntities = machineQuery.ToEntityArray(Allocator.TempJob);
        var machineComponents = machineQuery.ToComponentDataArray<Equipment.Machine>(Allocator.TempJob);

        var machineEntries = new List<ProductionSchematicPanel.MachineEntry>(machineEntities.Length + 1)
        {
            new ProductionSchematicPanel.MachineEntry
            {
                Index = 0,
                Entity = Entity.Null,
            },
        };

        for (int i = 0; i < machineEntities.Length; i++)
        {
            machineEntries.Add(new ProductionSchematicPanel.MachineEntry
            {
                Index = i + 1,
                Entity = machineEntities[i],
                Machine = machineComponents[i],
            });
        }

        machineEntities.Dispose();
        machineComponents.Dispose();

        // Try to fill machines
        for (int e = 0; e < entries.Length; e++)
        {
            var entry = entries[e];

            if (entry.Ingredient.Processes.Value == 0u)
            {
                continue;
            }

            if (entry.Machine != Entity.Null && entityManager.HasComponent<Equipment.Machine>(entry.Machine))
            {
                continue;
            }

            entry.Machine = ProductionSchematic.FindClosestProcessor(cookerPosition, entry.Ingredient, Entity.Null);

            // The entry is a struct copy, so it must be written back for the change to stick.
            entries[e] = entry;
        }
    }

    /// <summary>
    /// Informs the player, in a dialog with a single OK button, which machines had their orders
    /// changed, one instance name per line.
    /// </summary>
    private void ShowSchematicWarning(List<Entity> machines)
    {
        var entityManager = World.DefaultGameObjectInjectionWorld.EntityManager;
        var sb = new StringBuilder();

        sb.Append(Localize.GetText("UI/ProductCreation/SchematicsChanged"));
        sb.Append("\n");

        foreach (var machine in machines)
        {
            sb.Append(EntityPrefabManager.GetInstanceName(machine));
            sb.Append("\n");
        }

        sb.Append("\n");

        GameManager.UIManager.ShowConfirmDialog(
            Localize.GetText("UI/ProductUpdated"),
            sb.ToString(),
            Localize.GetText("UI/Ok"), null, null);
    }

    /// <summary>
    /// Creates the new product on Ok; Cancel only closes the dialog with a sound. The entity is
    /// marked as a player product owned by player 0, then FinalizeProduct charges the finalize and
    /// marketing cost.
    /// </summary>
    public void OnConfirmFinish(ConfirmDialogResult result)
    {
        confirmCanvas.SetActive(false);
        if (result != ConfirmDialogResult.Ok)
        {
            AudioManager.PlayAudio("ui_ledger_close", gameObject);
            return;
        }

        int price = GameManager.Config.scenario.potionPricePoints[_selectedPriceSlot];
        PriceSegment priceSegment;
        if (_selectedPriceSlot < 3) priceSegment = PriceSegment.Bulk;
        else if (_selectedPriceSlot < 6) priceSegment = PriceSegment.Regular;
        else priceSegment = PriceSegment.Premium;

        var productInfo = Potion.CreateProduct(potionNameInput.text, _bottle, price, _selectedPriceSlot, priceSegment, _recipe);
        var potionEntity = productInfo.Item1;
        var potion = productInfo.Item2;
        var entityManager = World.DefaultGameObjectInjectionWorld.EntityManager;

        entityManager.AddComponent<PlayerProduct>(potionEntity);
        entityManager.AddComponentData(potionEntity, new Owner
        {
            Player = PlayerInfo.GetPlayerEntity(0),
        });

        var cost = GameManager.Config.alchemy.finalizeProductTPCost + marketingPanel.GetMarketingTPCost();

        FinalizeProduct(potion.Id, potionEntity, cost);

        CustomerKeyPotions.UpdatePotionUnlocks(false);

        // Grades at or above the configured minimum unlock the high-grade achievement.
        if (potion.Grade >= GameManager.Config.achievements.minimumPotionGrade)
        {
            GameManager.Instance.Achievements.UnlockAchievement("ACH_HIGH_GRADE_POTION");
        }

        // Unlocking branding
        Database.Goal brandGoal = Database.GetItem<Database.Goal>("BranchOut");
        // The branding goal's first subgoal is completed only while that goal is in the Unlocked
        // state.
        if (GameManager.Goals.GetGoalStatus(brandGoal.Id) == Database.Goal.Status.Unlocked)
        {
            GameManager.Goals.SetSubgoalStatus(brandGoal.Id, 0, Database.Goal.Status.Done);
        }

        GameManager.Input.Actions.BottleProduction.Exit.performed -= OnExitKey;
        // FinalizeProduct has already run Hide and switched to Alchemy controls; this switch
        // leaves MainView active, and removing the Exit handler again has no effect on a C# event.
        GameManager.Input.ChangeControls(GameManager.Input.Actions.MainView);
    }

    /// <summary>
    /// Common end of creating, updating or relaunching. It starts launch marketing when needed,
    /// charges points and credits, refreshes the bottle icon, sets default storage targets for the
    /// ingredients and a crate of the product, resets the draft and closes both views.
    /// </summary>
    private void FinalizeProduct(System.Guid potionId, Entity potionEntity, int tpCost)
    {
        var baguetteId = marketingPanel.SelectedStrategy;
        var db = Database.GetItem<Database.LaunchMarketingStrategy>(marketingPanel.SelectedStrategy);

        // A strategy whose name is empty or "NoMarketing" counts as no marketing.
        if(string.IsNullOrEmpty(db.Name) ||  db.Name == "NoMarketing")
            baguetteId = Guid.Empty;

        // Launch marketing starts for every new product, for any product with a real strategy, and
        // for every relaunch even without one.
        if (_recipe.BaseProduct == Entity.Null || baguetteId != Guid.Empty || _creationMode == CreationMode.Relaunch)
        {
            LaunchMarketingAction.CreateLaunchMarketing(
                potionId,
                marketingPanel.SelectedStrategy,
                marketingPanel.SelectedCampaign,
                marketingPanel.SelectedEndorsement,
                _recipe,
                GetPriceRange());

            // Unlocking goals
            Database.Goal ventureGoal = Database.GetItem<Database.Goal>("Limelight");
            if (GameManager.Goals.GetGoalStatus(ventureGoal.Id) == Database.Goal.Status.Unlocked)
            {
                GameManager.Goals.SetSubgoalStatus(ventureGoal.Id, 0, Database.Goal.Status.Done);
            }
        }

        // The ingredient-count achievement compares the draft's ingredient count with the
        // configured number.
        if (_recipe.Ingredients.Count >= GameManager.Config.achievements.numberOfIngredientsInOnePotion)
        {
            GameManager.Instance.Achievements.UnlockAchievement("ACH_NUM_POTION_INGREDIENTS");
        }

        // Update bottle atlas icon
        GameManager.UIManager.bottleIconManager.StartBatch();
        GameManager.UIManager.bottleIconManager.AddBottle(potionEntity, _bottle);
        GameManager.UIManager.bottleIconManager.EndBatch();

        // Reset product creation
        _isFinishing = true;
        potionNameInput.text = "";
        _isFinishing = false;

        var gameState = GameManager.Instance.GetGameState();
        // Points and credits are taken from a game state copy and written back with SetGameState.
        gameState.ChangeTycoonPoints(-tpCost);
        gameState.ChangeCredits(-marketingPanel.GetMarketingCreditCost());
        GameManager.Instance.SetGameState(gameState);
        AudioManager.PlayAudio("ui_potion_completed", gameObject);
        _alchemyView.noExitSound = true;

        // Set default target
        EnsureDefaultIngredientTargets();

        // Automatically create a crate with the new product
        var crateUnit = InventoryUnit.MakeItem(potionId, 1, InventoryItemType.None);
        crateUnit.IsCrate = true;

        // Setup default target so that cauldron creates a box automatically
        StorageTarget.EnsureDefaultTarget(crateUnit);

        _alchemyView.ResetRecipe(false);
        Hide();
        _alchemyView.Hide();
    }

    /// <summary>
    /// Closes an open confirm dialog and its canvas before hiding, so no dialog remains on screen.
    /// </summary>
    public void OnCancelButton()
    {
        AudioManager.PlayAudio("ui_pot_alchemy_transition_back", gameObject);

        if (confirmDialog.gameObject.activeSelf)
        {
            confirmDialog.Hide();
        }
        confirmCanvas.SetActive(false);
        Hide();
    }

    /// <summary>
    /// Slider listener. An equal value plays the falling sound. It recomputes without rebasing the
    /// slider, since the grade is unchanged and only the price tag, segment, appeal and costs move.
    /// </summary>
    public void OnPriceChanged(float slot)
    {
        if (_oldPrice < (int)slot)
        {
            AudioManager.PlayAudio("ui_price_going_up", gameObject);
        }
        else
        {
            AudioManager.PlayAudio("ui_price_going_down", gameObject);
        }

        _oldPrice = (int)slot;

        _selectedPriceSlot = (int)slot;
        UpdateValues(false);

        // update marketing to point values
        marketingPanel.Initialize(_recipe);
        marketingPanel.UpdateMarketing(_creationMode, _numExistingCrates);
    }

    /// <summary>
    /// Plays a typing or deleting sound by comparing the field length with the last seen length,
    /// then stores the editing flag that IsEditing reports.
    /// </summary>
    public void OnEditing(bool value)
    {
        if (_isFinishing)
            return;

        if (potionNameInput.text.Length > _textLength)
        {
            AudioManager.PlayAudio("ui_type_letter", gameObject);
        }
        else if(potionNameInput.text.Length < _textLength)
        {
            AudioManager.PlayAudio("ui_delete_letter", gameObject);
        }

        _textLength = potionNameInput.text.Length;

        _isEditing = value;
    }

    /// <summary>
    /// Lets other code check whether the name field is being edited.
    /// </summary>
    public bool IsEditing()
    {
        return _isEditing;
    }

    /// <summary>
    /// Clears the editing flag without touching the field text.
    /// </summary>
    public void RemoveEditing()
    {
        _isEditing = false;
    }
}
