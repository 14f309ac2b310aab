// The House scene, which no scene file holds here: its objects made in code when the game loads "Scenes/House",
// bare objects with the game's components under one inactive root, their serialized references filled by the
// stand-in's generic routine (SerializedFields.WireReferences). The order is the order they wake in: UIManager,
// RoomManager and ExteriorWallManager reach GameManager.AssetManager in Awake; EffectsManager reads its SaveManager.
using System;
using System.Linq;
using PixelCrushers.DialogueSystem;
using TMPro;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.EventSystems;
using UnityEngine.UI;

public static class HouseScene
{
    public static GameObject Build()
    {
        var root = Add(null, "House");
        foreach (var name in new[] { "Main Camera", "Background Camera", "Sky Camera" })
            Add(root, name, typeof(Camera)).tag = name == "Main Camera" ? "MainCamera" : "Untagged";
        foreach (var name in new[] { "TopUIPanelCanvas", "InfoModeCanvas", "TimePanelCanvas", "ConstructionUICanvas" })
            Add(root, name, typeof(RectTransform), typeof(Canvas));
        Add(root.transform.Find("TimePanelCanvas").gameObject, "TimePanel", typeof(RectTransform), typeof(TimePanel));
        Add(root.transform.Find("TopUIPanelCanvas").gameObject, "TycoonPointsPanel", typeof(RectTransform), typeof(TycoonPointsPanel));
        foreach (var category in GameConfiguration.TrackedPotionCategories) // the HUD's fame trackers
        {
            var tracker = Add(root.transform.Find("TopUIPanelCanvas").gameObject, category + "FameTracker", typeof(RectTransform), typeof(FameTracker)).GetComponent<FameTracker>();
            (tracker.potionCategory, tracker.prestigeIcons) = (category, Enumerable.Repeat(Asset<Sprite>("Blank"), 5).ToArray()); // department sizes 0..4
        }

        var ui = Add(root, "UIManager", typeof(UIManager), typeof(IconRegistry), typeof(RoomPopupManager));
        Add(ui, "MainMenuPanel", typeof(RectTransform), typeof(MainMenuPanel));
        Add(ui, "LoadGamePanel", typeof(RectTransform), typeof(LoadGamePanel)); // the main menu's and the pause menu's
        Add(Add(root, "RoomManager", typeof(RoomManager), typeof(ExteriorWallManager), typeof(Grid)), "Backgrounds"); // its Tilemaps lie under its Grid
        var gameManager = Add(root, "GameManager", typeof(GameManager), typeof(QuestManager), typeof(SaveManager), typeof(AutosaveManager), typeof(DatabaseConverter)).GetComponent<GameManager>();
        gameManager.normalConfig = Asset<GameConfiguration>("Configuration/Normal");
        gameManager.easyConfig = Asset<GameConfiguration>("Configuration/Easy");
        gameManager.veteranConfig = Asset<GameConfiguration>("Configuration/Veteran");
        foreach (var type in new[] { typeof(HouseSceneManager), typeof(ConstructionManager), typeof(WorkerAssignmentManager), typeof(GameSettings),
                     typeof(TutorialManager), typeof(InfoModeManager), typeof(InputManager), typeof(DayCycleManager), typeof(ObjectSelector),
                     typeof(PlatformManager), typeof(LuaCommands), typeof(LuaConsole), typeof(EventSystem) })
            Add(root, type.Name, type);
        root.transform.Find("DayCycleManager").GetComponent<DayCycleManager>().data = Asset<DayCycleData>("Configuration/DayCycle");
        root.transform.Find("TutorialManager").gameObject.AddComponent<TutorialGraphicManager>();
        root.transform.Find("TutorialManager").GetComponent<TutorialManager>().tutorialEnabled = true;
        var dialogue = Add(root, "Dialogue Manager", typeof(DialogueSystemController), typeof(DialogueSystemEvents), typeof(NotificationDialogue));
        Add(dialogue, "EventDialogueUI", typeof(RectTransform), typeof(EventDialogueUI));
        Add(root, "EffectsManager", typeof(EffectsManager));

        SerializedFields.WireReferences(root);

        // What the scene holds beyond its references and the components its code asks for: children found by name, the
        // prefabs whose children or components the code reaches, the lists that the code indexes (wired in turn), the
        // dialogues' button templates (a button with its label, copied for each button; the hidden response button has a
        // tooltip), and the panels that start hidden (each one activates itself when shown).
        var alchemyBackground = root.GetComponentInChildren<AlchemyBackground>(true);
        Add(alchemyBackground.gameObject, "AlchemyCamera", typeof(Camera));
        alchemyBackground.cauldronBgSprite = Asset<Sprite>("Blank");
        alchemyBackground.elementColors.AddRange(new[] { PotionEffect.None, PotionEffect.Fire, PotionEffect.Water, PotionEffect.Aether, PotionEffect.Earth }
            .Select(element => new AlchemyBackground.ElementColor
                { element = element, bubbleParticles = Add(alchemyBackground.gameObject, element + "Bubbles", typeof(ParticleSystem)).GetComponent<ParticleSystem>() }));
        root.GetComponentInChildren<LedgerWorkersPanel>(true).elementPrefab = Asset<GameObject>("UI/LedgerWorkersListElement");
        root.GetComponentInChildren<AssignWorkerPanel>(true).elementPrefab = Asset<GameObject>("UI/LedgerWorkersListElement");
        Add(root.GetComponentInChildren<UIManager>(true).loadingOverlayCanvas.gameObject, "Overlay", typeof(RectTransform), typeof(Image));
        var segments = root.GetComponentInChildren<LedgerSegmentsPanel>(true);
        segments.prestigeSprites.AddRange(new[] { Asset<Sprite>("Blank"), Asset<Sprite>("Blank"), Asset<Sprite>("Blank"), Asset<Sprite>("Blank"), Asset<Sprite>("Blank") }); // department sizes 0..4
        foreach (PotionCategory category in Enum.GetValues(typeof(PotionCategory))) // a blank icon a category
            segments.segmentSprites.Add(new SegmentSprites { category = category, sprite = Asset<Sprite>("Blank") });
        var productionPage = root.GetComponentInChildren<LedgerProductionPanel>(true);
        productionPage.dividerPrefab = Asset<GameObject>("UI/LedgerProductionDivider");
        productionPage.productionPrefab = productionPage.productionIngredientPrefab = Asset<GameObject>("UI/ProductionListElement"); // a machine's orders, as its production panel lists them
        root.GetComponentInChildren<ResearchTree>(true).itemBoxPrefab = Asset<GameObject>("UI/ResearchItemBox");
        var settings = root.GetComponentInChildren<GameSettingsPanel>(true);
        settings.settingsSlider = Asset<GameObject>("UI/SettingsSlider");
        settings.settingsToggle = Asset<GameObject>("UI/SettingsToggle");
        settings.settingsDLCToggle = Asset<GameObject>("UI/SettingsDLCToggle");
        settings.settingsDropdown = Asset<GameObject>("UI/SettingsDropdown");
        (settings.masterVolume.Name, settings.musicVolume.Name, settings.effectsVolume.Name) = ("Master_volume", "Music_volume", "Effects_volume"); // named as AudioManager's Time_speed and Zoom_distance
        root.GetComponentInChildren<MainMenuPanel>(true).creditsPrefab = Asset<GameObject>("UI/GameCredits");
        var picker = root.GetComponentInChildren<RoomContentPicker>(true); // its element is a prefab, not a blank entry of the menu
        UnityEngine.Object.Destroy(picker.contentPrefab);
        picker.contentPrefab = Asset<GameObject>("UI/RoomContentPickerElement");
        var book = root.GetComponentInChildren<AlchemyIngredientList>(true);
        (book.ingredientIconSizes, book.ingredientIconFontSizes) = (new[] { new Vector2(96, 96), new Vector2(80, 80), new Vector2(64, 64) }, new[] { 18, 16, 14 });
        book.elementPrefab = Asset<GameObject>("UI/AlchemyIngredientListElement");
        for (int i = 0; i < 8; i++) // the book's page dots, one a page
            Add(book.pager.pageDots.gameObject, "Dot" + i, typeof(RectTransform), typeof(Image));
        // the bottle editor is in the alchemy view, which initializes it while the product view is hidden
        root.GetComponentInChildren<BottleEditor>(true).transform.SetParent(root.GetComponentInChildren<AlchemyView>(true).transform, false);
        foreach (var (owner, fields) in SeparateObjects)
            foreach (var field in fields.Select(owner.GetField))
                field.SetValue(root.GetComponentInChildren(owner, true), Add(root.GetComponentInChildren(owner, true).gameObject, field.Name, typeof(RectTransform), field.FieldType).GetComponent(field.FieldType));
        foreach (var button in root.GetComponentsInChildren<IngredientProcessButton>(true))
            button.gameObject.AddComponent<Tooltip>();
        // the processed ingredient's layout and one animation a process, by the process's name
        var processedIcon = root.GetComponentInChildren<IngredientProcessingPage>(true).ingredientIcon.gameObject;
        Add(processedIcon, "Layout", typeof(RectTransform));
        foreach (var name in new[] { "Purified", "TopHalf", "BottomHalf", "LeftHalf", "RightHalf", "Refined", "Infused", "Fermented", "Extracted" })
            Add(processedIcon, name, typeof(RectTransform), typeof(BrunoMikoski.AnimationSequencer.AnimationSequencerController));
        var wholesale = root.GetComponentInChildren<WholesalePanel>(true);
        (wholesale.ingredientGroupButtonPrefab, wholesale.categoryPrefab, wholesale._wholesalerIconsAtlas) =
            (Asset<GameObject>("UI/WholesaleGroupButton"), Asset<GameObject>("UI/WholesaleCategory"), Asset<UnityEngine.U2D.SpriteAtlas>("WholesalerIcons"));
        wholesale.elementPrefab.GetComponent<WholesaleListElement>().priceTierIcons = Enumerable.Repeat(Asset<Sprite>("Blank"), 5).ToArray(); // one a price tier (VeryLow..VeryHigh)

        root.GetComponentInChildren<ProductCreationView>(true).productionCostLinePrefab = Asset<GameObject>("UI/ProductionCostLine");
        for (int i = 0; i < 9; i++)
            Add(root.GetComponentInChildren<PriceSlider>(true).fillerLayout.gameObject, "Filler" + i, typeof(RectTransform), typeof(Image));
        var priceSlots = root.GetComponentInChildren<PriceSlider>(true).GetComponent<Slider>(); // one whole step a filler
        (priceSlots.maxValue, priceSlots.wholeNumbers) = (8, true);
        foreach (var layout in root.GetComponentsInChildren<PotionAttributeLayout>(true))
            (layout.rowPrefab, layout.bubblePrefab) = (Asset<GameObject>("UI/PotionAttributeRow"), Asset<GameObject>("UI/PotionAttributeBubble"));
        root.GetComponentInChildren<RoomManager>(true).roomBeingBuiltBackgroundSprite = "RoomBeingBuilt";
        foreach (var (owner, field, type) in PrefabComponents)
            ((GameObject)owner.GetField(field).GetValue(root.GetComponentInChildren(owner, true))).AddComponent(type);
        Add(root.GetComponentInChildren<RoomContentsBuilder>(true).previewPrefab, "Overlay", typeof(SpriteRenderer)); // the content preview's overlay
        root.GetComponentInChildren<ConstructionStatusPanel>(true).elementPrefab = new AssetReference("UI/ConstructionStatusElement");
        root.GetComponentInChildren<AlchemyView>(true).recipeCollectionPrefab = new AssetReference("UI/AlchemyRecipeCollectionPanel");
        root.GetComponentInChildren<WorkerPromotionPanel>(true).skillPrefab = Asset<GameObject>("UI/WorkerPromotionSkill");
        var assignment = root.GetComponentInChildren<WorkerAssignmentManager>(true);
        (assignment.tooltipPrefab, assignment.panelPrefab) = (new AssetReference("UI/WorkerAssignmentTooltip"), new AssetReference("UI/WorkerAssignmentPanel"));
        var ledger = root.GetComponentInChildren<LedgerPanel>(true);
        ledger.hideOnOutsideClick = ledger.gameObject.AddComponent<HideOnOutsideClick>();
        ledger.ingredientsPanel.elementPrefab.GetComponent<LedgerIngredientsListElement>().storageTargetButton.gameObject.AddComponent<Image>(); // its button's sprite
        root.GetComponentInChildren<WorkerCustomizationPanel>(true).skeletonGraphic.skeletonDataAsset = Asset<Spine.Unity.SkeletonDataAsset>("Spine/Worker");
        foreach (var (owner, field, count) in ListedChildren)
            foreach (var component in root.GetComponentsInChildren<Component>(true).Where(owner.IsInstanceOfType))
                FillList(component, field, count);
        root.GetComponentInChildren<QuestManager>(true).deadlineChoicePrefab.AddComponent<QuestDeadlineChoice>();
        var responseButton = root.GetComponentInChildren<EventDialogueUI>(true).conversationUIElements.defaultMenuPanel.buttonTemplate.gameObject;
        responseButton.AddComponent<Tooltip>();
        var buttonTemplates = new[] { responseButton, root.GetComponentInChildren<NotificationDialogue>(true).buttonTemplate };
        foreach (var button in buttonTemplates)
        {
            button.AddComponent<Button>();
            Add(button, "Text", typeof(RectTransform), typeof(TextMeshProUGUI));
        }
        SerializedFields.WireReferences(root);
        responseButton.SetActive(false);
        foreach (var page in new Component[] { ledger.revenuesPanel, ledger.workersPanel, ledger.ingredientsPanel, ledger.segmentsPanel,
                     ledger.productsPanel, ledger.goalsPanel, ledger.factionsPanel, ledger.productionPanel })
            ledger.ledgerPanels.Add(page.gameObject);
        foreach (var type in new[] { typeof(ConstructionStatusPanel), typeof(RoomContentPicker), typeof(LedgerPanel), typeof(LoadGamePanel), typeof(AlchemyView), typeof(ProductCreationView) })
            root.GetComponentInChildren(type, true).gameObject.SetActive(false);
        foreach (var popup in root.GetComponentsInChildren<WorkerPopupPanel>(true))
            popup.gameObject.SetActive(false); // a worker's popup is shown when a worker is clicked; hidden, it hides nothing each frame
        root.GetComponentInChildren<TutorialManager>(true).tutorialList.SetActive(false); // the module list, opened by ToggleList
        return root;
    }

    // The lists (or arrays) of components that the code indexes: (the list's owner, the list, how many bare children it holds).
    static readonly (Type, string, int)[] ListedChildren =
    {
        (typeof(LedgerWorkersPanel), "Toggles", 2),
        (typeof(GameSettingsPanel), "tabs", 4),
        (typeof(IngredientIcon), "effectIcons", 4),
        (typeof(LedgerPanel), "Toggles", 8),
        (typeof(LedgerRevenuesPanel), "Toggles", 3),
        (typeof(WorkerCustomizationPanel), "skills", 6),
        (typeof(WorkerCustomizationPanel), "colors", 8),
        (typeof(WorkerCustomizationPanel), "disableOptions", 1),
    };

    // The fields of one type that the scene gives objects of their own (the wiring would reference the first one of a game type).
    static readonly (Type, string[])[] SeparateObjects =
    {
        (typeof(BottleEditor), new[] { "capStylesList", "decalStylesList" }),
        (typeof(LaunchMarketingPanel), new[] { "campaignList", "endorsementList" }),
        (typeof(IngredientProcessingPage), new[] { "splitRightButton", "splitTopButton", "splitBottomButton", "rotateButton", "fermentButton", "infuseButton", "refineButton", "extractButton" }),
    };

    // The components that prefabs referenced by the scene hold beyond what the code visibly asks of them: (the prefab's
    // owner, its field, the component).
    static readonly (Type, string, Type)[] PrefabComponents =
    {
        (typeof(RoomResizeHandle), "removeButtonPrefab", typeof(SpriteButton)),
        (typeof(RoomPopupManager), "buttonPrefab", typeof(SpriteButton)),
        (typeof(RoomContentConstructionOverlay), "removeButtonPrefab", typeof(SpriteButton)),
        (typeof(RoomContentConstructionOverlay), "variantButtonPrefab", typeof(BoxCollider2D)),
        (typeof(RoomContentsBuilder), "previewPrefab", typeof(SpriteRenderer)),
    };

    static void FillList(Component owner, string field, int count)
    {
        var info = owner.GetType().GetField(field);
        var type = info.FieldType.IsArray ? info.FieldType.GetElementType() : info.FieldType.GetGenericArguments()[0];
        var list = info.FieldType.IsArray ? Array.CreateInstance(type, count) : (System.Collections.IList)info.GetValue(owner);
        for (int i = 0; i < count; i++)
            if (info.FieldType.IsArray)
                list[i] = Add(owner.gameObject, field + i, typeof(RectTransform), type).GetComponent(type);
            else
                list.Add(Add(owner.gameObject, field + i, typeof(RectTransform), type).GetComponent(type));
        info.SetValue(owner, list);
    }

    // An asset that the scene refers to.
    static T Asset<T>(string key) => Addressables.LoadAssetAsync<T>(key).WaitForCompletion();

    // A bare object holding the given components; a root is made inactive, so that nothing under it wakes before its scene is activated.
    public static GameObject Add(GameObject parent, string name, params Type[] components)
    {
        var go = new GameObject(name);
        if (parent == null)
            go.SetActive(false);
        else
            go.transform.SetParent(parent.transform, false);
        foreach (var type in components)
            go.AddComponent(type);
        return go;
    }
}
