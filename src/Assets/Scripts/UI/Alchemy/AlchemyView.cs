/*
 * Runs the alchemy screen, where the player drags ingredient icons into a cauldron to build a
 * recipe. Show pauses game time, turns off saving and switches input to the alchemy actions; Hide
 * undoes each of these. A drag begins in OnDragStarted. Update then moves a floating icon each
 * frame and tests whether it may drop, and on mouse release it calls AcceptDrag or CancelDrag,
 * both of which end in EndDrag. The AlchemyCauldron holds the recipe model and _cauldronIcons
 * holds the matching on-screen icons, so every add, move or removal must update both. Most changes
 * end in UpdateRecipe, which rebuilds the modifiers and refreshes the recipe panel, highlights,
 * finish button, arcane power and status text.
 */
using System;
using System.Collections.Generic;
using DG.Tweening;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.InputSystem;
using UnityEngine.UI;
using Unity.Entities;
using Unity.Mathematics;
using PixelCrushers.DialogueSystem;
using Unity.Collections;

/// <summary>
/// Scene references are assigned in the inspector. The runtime state is created lazily by
/// Initialize on the first Show or ResetRecipe.
/// </summary>
public class AlchemyView : MonoBehaviour
{
    /// <summary>
    /// None means no drag is in progress. Move relocates an icon already in the cauldron, and that
    /// ingredient is taken out of the cauldron while it is dragged. Copy brings in a new ingredient
    /// from the list.
    /// </summary>
    public enum DragType
    {
        None, Move, Copy
    }

    /// <summary>
    /// Picks the cue EndDrag plays. Pot plays the put-in-pot sound and a tutorial step. Book and
    /// None both fall through to the rejected or put-in-book sound.
    /// </summary>
    public enum DragSound
    {
        None, Book, Pot
    }

    /// <summary>
    /// One record per placed icon. It is a struct, so entries in _cauldronIcons and in
    /// DragStarter.UserData must be read, changed and written back, or the change is lost.
    /// </summary>
    public struct DragData
    {
        public Ingredient ingredient;
        public GameObject icon;
        /// <summary>
        /// Anchored position under cauldronOrigin. CancelDrag restores a cancelled Move to this
        /// position.
        /// </summary>
        public Vector2 position;
        /// <summary>
        /// True while the floating drag icon touched this icon during the last position update, so
        /// the push impulse is applied only when contact begins.
        /// </summary>
        public bool isInContact;
    }

    public AlchemyBackground background;
    public RectTransform vipPortraitLayout;
    public ProductCreationView productView;
    public AlchemyIngredientList ingredientList;
    public AssetReference recipeCollectionPrefab;
    public GameObject potionPickerPrefab;
    public Vector2 potionPickerPosition;
    
    public IngredientIcon dragIcon;

    /// <summary>
    /// Placed cauldron icons also take this size, so they match the floating drag icon.
    /// </summary>
    public Vector2 dragIconSize;

    public Color dragAcceptColor;
    public Color dragRejectColor;

    public GameObject ingredientIconPrefab;
    public RectTransform cauldronOrigin;
    public float cauldronRadius;
    public GameObject statusTextFrame;
    public TMPro.TextMeshProUGUI statusText;
    
    public RecipePanel recipePanel;
    public TMPro.TMP_InputField potionNameInput;
    public Transform arcanePowerLayout;
    public Sprite arcanePowerUsedSprite;
    public Sprite arcanePowerFreeSprite;
    public Button finishButton;
    
    /// <summary>
    /// The collider's anchored position and Radius define the drop area. Its GameObject is ignored
    /// when looking for blocking contacts.
    /// </summary>
    public CircleEdgeCollider2D cauldronCollider;
    
    private bool _isInitialized;
    private Canvas _canvas;
    /// <summary>
    /// Icons currently in the cauldron. During a Move, the dragged icon is removed from this list
    /// and added back on accept or put-back.
    /// </summary>
    private List<DragData> _cauldronIcons = new List<DragData>();
    private RectTransform _dragIconRT;
    private Collider2D _dragIconCollider;
    /// <summary>
    /// Preallocated buffer for Collider2D.GetContacts, which fills at most the array length, so any
    /// contacts past 50 are not seen.
    /// </summary>
    private ContactPoint2D[] _contacts = new ContactPoint2D[50];

    private AlchemyCauldron _cauldron;
    private GameObject _dragObject;
    /// <summary>
    /// The pause state found at Show, so Hide only unpauses time that Show itself paused.
    /// </summary>
    private bool _gameWasPaused;
    private Guid _loadedProductId;
    private Vector2 _cauldronOrigin;
    /// <summary>
    /// Recomputed on each drag position update and read by Update when the mouse button is
    /// released.
    /// </summary>
    private bool _acceptDrop;
    /// <summary>
    /// Written at the end of every Update, so during a drag it holds the previous frame's mouse
    /// position.
    /// </summary>
    private Vector2 _previousMousePosition;
    /// <summary>
    /// The ingredient as it was when its processing page opened. OnCauldronProcessingComplete
    /// restores it when processing ends unfinished.
    /// </summary>
    private Ingredient _processingIngredient;
    private AlchemyRecipeCollectionPanel _recipeCollectionPanel;

    public bool IsVisible
    {
        get; private set;
    }
    
    public DragType DragMode
    {
        get; private set;
    }

    public DragData DraggedObject
    {
        get; private set;
    }

    public AlchemyCauldron Cauldron
    {
        get
        {
            return _cauldron;
        }
    }

    public GameObject DragObject
    {
        get
        {
            return _dragObject;
        }
    }

    /// <summary>
    /// True from OnDragStarted until EndDrag, because only those two set and clear _dragObject.
    /// </summary>
    public bool IsDragging
    {
        get
        {
            return _dragObject != null;
        }
    }

    public void Show()
    {
        // This guard keeps a repeated Show from subscribing the processing events and the exit key
        // handler a second time.
        if (IsVisible) return;
        
        AudioManager.SetGameState("AlchemyMenu");
        AudioManager.PlayAudio("UI_pot_menu_enter", gameObject);

        // Pause the game
        GameTimeSystem timeSystem = World.DefaultGameObjectInjectionWorld.GetExistingSystem<GameTimeSystem>();
        // Records whether time was already paused so Hide can leave it that way.
        _gameWasPaused = timeSystem.IsPaused;
        if (!_gameWasPaused)
        {
            timeSystem.PauseGame(true);
        }
        
        GameManager.UIManager.BlockTimeControl = true;

        IsVisible = true;
        GetComponent<PanelFader>().Show(true);

        // Hide popup canvas to prevent interactions
        GameManager.UIManager.popupCanvas.gameObject.SetActive(false);

        background.Show();

        if (!_isInitialized)
        {
            // Initialize must run first, because the cauldron it creates is used just below.
            Initialize();
        }
        
        ingredientList.Initialize(_cauldron);
        UpdateQuestReminders();

        UpdateArcanePower();
        // Clears only the link to a previously loaded potion. Ingredients already in the cauldron
        // are not removed here.
        _cauldron.Recipe.BaseProduct = Entity.Null;
        _cauldron.Recipe.BaseProductName = null;
        _cauldron.UpdateRecipe();
        UpdateRecipe();

        // Removed again in Hide; the IsVisible guards on both methods keep these subscriptions
        // paired.
        ingredientList.processPage.OnComplete += this.OnCauldronProcessingComplete;
        ingredientList.processPage.OnProcessingUpdated += this.OnCauldronProcessUpdate;
        // Plain assignment rather than +=, so repeated Show calls replace the handler instead of
        // stacking it.
        ingredientList.processPage.ingredientIcon.GetComponent<DragStarter>().OnDragStarted = OnDragStarted;

        // Cached for the distance test in UpdateDragIconPosition.
        _cauldronOrigin = ((RectTransform)cauldronCollider.transform).anchoredPosition;
        
        productView.bottleEditor.Initialize(GameManager.UIManager.bottleIconManager.BottleLibrary);
        productView.potionNameInput.text = "";
        
        // Saving and loading stay off while the screen is open. Hide turns them back on only when
        // the dialogue UI is not minimized.
        GameManager.SaveManager.EnableSaveLoad = false;

        // While a tutorial runs, any module other than the listed ids is stopped and two of the
        // listed ones are advanced. Without a tutorial, TM_02D is activated without forcing.
        if (GameManager.Tutorial.IsTutorialEnabled())
        {
            if (GameManager.Tutorial.CurrentModule.module.id != "TM_01" &&
                GameManager.Tutorial.CurrentModule.module.id != "TM_02A" &&
                GameManager.Tutorial.CurrentModule.module.id != "TM_02B" &&
                GameManager.Tutorial.CurrentModule.module.id != "TM_02C" &&
                GameManager.Tutorial.CurrentModule.module.id != "TM_02F" &&
                GameManager.Tutorial.CurrentModule.module.id != "TM_11B")
            {
                GameManager.Tutorial.StopTutorial();
            }
            else
            {
                if (GameManager.Tutorial.CurrentModule.module.id == "TM_01") {
                    if (GameManager.Tutorial.CurrentBark.bark.id == "TB_01.15") {
                        GameManager.Tutorial.tm01Paused = true;
                        GameManager.Tutorial.ForceActivateModule("TM_02D");
                    }
                }
                else if (GameManager.Tutorial.CurrentModule.module.id == "TM_02A")
                {
                    GameManager.Tutorial.ForceActivateModule("TM_02B");
                }
                GameManager.Tutorial.SetBarkGraphicState("TB_11B.3", 1);
            }
        }
        else
        {
            GameManager.Tutorial.ActivateModule("TM_02D", force: false);
        }

        GameManager.Tutorial.SetBarkGraphicState("TB_02F.1", 1);
        // Paired with the unsubscription in Hide.
        GameManager.Input.Actions.Alchemy.Exit.performed += OnExitKey;
        GameManager.Input.ChangeControls(GameManager.Input.Actions.Alchemy);
    }

    /// <summary>
    /// When the recipe collection panel is open, one press closes only that panel; a later press
    /// closes the whole screen.
    /// </summary>
    public void OnExitKey(InputAction.CallbackContext ctx)
    {
        if (_recipeCollectionPanel != null && _recipeCollectionPanel.IsVisible)
        {
            _recipeCollectionPanel.Hide();
            _recipeCollectionPanel = null;
            return;
        }
        Hide();
    }

    public void Hide()
    {
        if (!IsVisible) return;

        AudioManager.SetGameState("MainSession");
        
        // noExitSound suppresses the exit sound for a single Hide and is then reset.
        if (!noExitSound)
            AudioManager.PlayAudio("UI_pot_menu_exit", gameObject);
        else
            noExitSound = false;
        
        // Any drag in progress ends before the screen hides. EndDrag does nothing when no drag is
        // active.
        EndDrag();
        IsVisible = false;
        GetComponent<PanelFader>().Show(false);

        GameManager.UIManager.popupCanvas.gameObject.SetActive(true);

        background.Hide();
        ingredientList.Hide(false);

        ingredientList.processPage.OnComplete -= this.OnCauldronProcessingComplete;
        ingredientList.processPage.OnProcessingUpdated -= this.OnCauldronProcessUpdate;

        // When the dialogue UI reports it was minimized, time control, saving and the pause state
        // are all left unchanged.
        if (!((EventDialogueUI)DialogueManager.DialogueUI).WasMinimized)
        {
            GameManager.UIManager.BlockTimeControl = false;
            GameManager.SaveManager.EnableSaveLoad = true;

            // UnPause game
            if (!_gameWasPaused)
                World.DefaultGameObjectInjectionWorld.GetExistingSystem<GameTimeSystem>().PauseGame(false);   
        }
        GameManager.UIManager.ledgerPanel.UpdateProducts();
        GameManager.InfoMode.UpdatePanels();

        if (GameManager.Tutorial.IsTutorialEnabled())
        {
            GameManager.Tutorial.StopTutorial();
        }
        GameManager.Input.Actions.Alchemy.Exit.performed -= OnExitKey;
        GameManager.Input.ChangeControls(GameManager.Input.Actions.MainView);
    }

    /// <summary>
    /// Runs once thanks to _isInitialized. It registers the post-load callback, so OnAfterLoad is
    /// hooked only after this view has been initialized.
    /// </summary>
    private void Initialize()
    {
        _isInitialized = true;
        _cauldron = new AlchemyCauldron();
        _canvas = transform.root.GetComponent<Canvas>();
        _dragIconRT = (RectTransform)dragIcon.transform;
        GameManager.SaveManager.AddPostLoadCallback(OnAfterLoad);

        ingredientList.OnDragStarted = this.OnDragStarted;
    }
    
    /// <summary>
    /// Clears the list filters and processing state but keeps the cauldron contents; ResetRecipe is
    /// what empties the cauldron.
    /// </summary>
    public void Reset()
    {
        ingredientList.ActiveFilters.Clear();
        ingredientList.ResetProcessing();
    }
    
    /// <summary>
    /// After a save is loaded, empties the cauldron, its icons and the bottle editor so nothing
    /// from before the load remains.
    /// </summary>
    private void OnAfterLoad(EntityManager manager)
    {
        ingredientList.ResetFilters();
        ResetRecipe(false);
        productView.bottleEditor.Clear();
    }

    private void UpdateQuestReminders()
    {
        // Clear existing trackers
        foreach (Transform child in vipPortraitLayout)
        {
            // Releases each reminder instance that was created through Addressables by an earlier
            // call.
            Addressables.ReleaseInstance(child.gameObject);
        }

        List<string> quests = new List<string>();
        quests.AddRange(QuestLog.GetAllQuests(QuestState.Active | QuestState.ReturnToNPC));
        foreach (string quest in quests)
        {
            // Quests flagged as TimedRequest get no reminder.
            if (DialogueLua.GetQuestField(quest, "TimedRequest").AsBool) continue;
            
            // WaitForCompletion blocks until the instance exists, so reminders are added in quest
            // order within this call.
            GameObject instance = Addressables.InstantiateAsync("UI/SmallQuestReminder", null, false, true).WaitForCompletion();
            QuestReminder tracker = instance.GetComponent<QuestReminder>();
            tracker.transform.SetParent(vipPortraitLayout, false);
            tracker.SetQuest(quest);
        }
    }

    /// <summary>
    /// Each ingredient in the recipe uses one power point. For example, with ArcanePower 5, 3
    /// ingredients and 8 child icons, icons 0–2 get SetState(true), icons 3–4 get SetState(false)
    /// and icons 5–7 are hidden. Power beyond the child count has no icon.
    /// </summary>
    private void UpdateArcanePower()
    {
        int arcanePower = GameManager.Instance.GetGameState().ArcanePower;
        int usedPower = _cauldron.Recipe.Ingredients.Count;
        
        arcanePowerLayout.GetComponent<Tooltip>().SetText(Localize.FormatText("UI/Alchemy/ArcanePower/Tooltip", usedPower, arcanePower));
        
        for (int i = 0; i < arcanePowerLayout.childCount; i++)
        {
            Transform powerIcon = arcanePowerLayout.GetChild(i);            
            if (i >= arcanePower)
            {
                powerIcon.gameObject.SetActive(false);
            }
            else
            {
                powerIcon.gameObject.SetActive(true);
                powerIcon.GetComponent<ArcanePowerIcon>().SetState(i < usedPower);
            }
        }
    }

    public void OnBackButton()
    {
        Hide();
    }
    
    public void OnLoadButton()
    {
        AudioManager.PlayAudio("ui_ledger_open", gameObject);
        
        // A new picker is created on each press. Its anchors are set to the top-left corner, so
        // potionPickerPosition is measured from that corner of this view. Picking a potion calls
        // LoadPotion.
        CabinetPotionPicker picker = Instantiate(potionPickerPrefab).GetComponent<CabinetPotionPicker>();
        picker.transform.SetParent(transform, false);
        picker.OnPotionSelected = this.LoadPotion;
        picker.title.text = Localize.GetText("CabinetPanel/ChoosePotion");
        RectTransform rt = (RectTransform)picker.transform;
        rt.anchorMin = new Vector2(0, 1);
        rt.anchorMax = new Vector2(0, 1);
        picker.ShowPotionHover = true;
        picker.Show(potionPickerPosition, false, false);
    }

    /// <summary>
    /// Rebuilds the cauldron from an existing potion. It finds the potion's entity and then its
    /// recipe entity, whose InventoryUnit buffer lists each ingredient with its cauldron position.
    /// After clearing the current recipe, it re-adds every ingredient both to the cauldron and as
    /// an icon. It also copies the name, price point and bottle into the product view.
    /// </summary>
    public void LoadPotion(Guid productId)
    {
        EntityManager manager = World.DefaultGameObjectInjectionWorld.EntityManager;
        Entity potionEntity = Inventory.Database.GetUnit(productId).entity;
        Potion potion = manager.GetComponentData<Potion>(potionEntity);
        Entity recipeEntity = Inventory.Database.GetUnit(potion.RecipeId).entity;
        DynamicBuffer<InventoryUnit> ingredientBuffer = manager.GetBuffer<InventoryUnit>(recipeEntity);
        
        ingredientList.ResetFilters();
        ResetRecipe(false);
        ingredientList.ShowIngredients();
        // BaseProduct is also read by AddSuperiorityAttributes, which skips the base product when
        // choosing a rival so the potion is not compared with itself.
        _cauldron.Recipe.BaseProduct = potionEntity;
        _cauldron.Recipe.BaseProductName = potion.Name.ToString();
        foreach (InventoryUnit ingredientUnit in ingredientBuffer)
        {
            Ingredient ingredient = ingredientUnit.ToIngredient();
            _cauldron.AddIngredient(ingredient, ingredientUnit.CauldronPosition);
            PlaceIngredientIcon(ingredient, ingredientUnit.CauldronPosition);
        }
        // One sound plays for the whole batch, not one per ingredient.
        AudioManager.PlayAudio("ui_put_in_pot_ingridient", gameObject);
        
        productView.SetName(potion.Name.ToString());
        productView.RemoveEditing();
        
        var priceTag = manager.GetComponentData<Shop.PriceTag>(potionEntity);
        productView.SetPricePoint(priceTag.PricePoint);

        var bottle = manager.GetComponentData<Bottle>(potionEntity);
        productView.bottleEditor.SetBottle(bottle);

        UpdateRecipe();
    }

    /// <summary>
    /// Public and able to run before Show, so it initializes on demand. Callers pass skipUpdate =
    /// true when they will call UpdateRecipe themselves later.
    /// </summary>
    public void ResetRecipe(bool skipUpdate = false)
    {
        if (!_isInitialized)
        {
            Initialize();
        }
        
        _cauldron.Reset();

        foreach (var drag in _cauldronIcons)
        {
            Destroy(drag.icon);
        }
        // The list is cleared after the loop, because a List cannot be changed while foreach is
        // enumerating it.
        _cauldronIcons.Clear();

        if (!skipUpdate)
        {
            UpdateRecipe();
        }
    }

    public void OnResetButton()
    {
        ResetRecipe(false);
        ingredientList.ResetProcessing();
        ingredientList.ShowIngredients();
        AudioManager.PlayAudio("ui_put_in_book_ingridient", gameObject);
    }

    /// <summary>
    /// Creates a new panel on each press and parents it to the modal canvas. It is stored so
    /// OnExitKey can close it before closing the screen.
    /// </summary>
    public void OnRecipeCollectionButton()
    {
        _recipeCollectionPanel = Addressables.InstantiateAsync(recipeCollectionPrefab, null, false, true)
            .WaitForCompletion().GetComponent<AlchemyRecipeCollectionPanel>();
        _recipeCollectionPanel.transform.SetParent(GameManager.UIManager.modalDialogCanvas, false);
        _recipeCollectionPanel.Show();
    }

    private void OnDragStarted(DragStarter starter, object data)
    {
        // data is the DragData in the starter's UserData, either a placed icon's own record or a
        // record supplied by the ingredient list.
        DraggedObject = (DragData)data;

        if (ingredientList.processPopup.IsVisible)
        {
            ingredientList.processPopup.Hide();
        }
        
        // Hide the cauldron icon if we are moving an existing icon
        _dragObject = starter.gameObject;
        // For a Move, the original icon is hidden and removed from both the list and the cauldron
        // right away, so the recipe and highlights show it as gone during the drag. AcceptDrag or
        // CancelDrag either restores it, or it is destroyed when dropped on the list.
        if (starter.IsMove)
        {
            AudioManager.PlayAudio("ui_pick_from_pot_ingridient", gameObject);
            _dragObject.SetActive(false);
            _cauldronIcons.RemoveAll(a => a.icon == _dragObject);
            _cauldron.RemoveIngredient(DraggedObject.ingredient);
            UpdateRecipe();
        }
        else
        {
            AudioManager.PlayAudio("ui_pick_from_book_ingridient", gameObject);
        }
        
        dragIcon.SetIngredient(DraggedObject.ingredient, IngredientGroupIconState.OnClick);
        dragIcon.enableHoverState = false;
        // This collider supplies the contacts used for the push and blocking checks while
        // dragging.
        _dragIconCollider = dragIcon.GetComponent<AlchemyIngredientIconCollider>().Collider;
        dragIcon.gameObject.SetActive(true);
        // Sets the floating icon's position at once instead of waiting for the next Update.
        UpdateDragIconPosition();

        DragMode = starter.IsMove ? DragType.Move : DragType.Copy;
        GameManager.Tutorial.SetBarkGraphicState("TB_02B.1", 1);
    }

    /// <summary>
    /// Combines the cauldron's own status with a drag reason. For example, status "A" and reason
    /// "B" give "A\nB", and a reason alone is shown alone. When both are empty, the frame is
    /// hidden.
    /// </summary>
    public void UpdateStatusText(string reason)
    {
        if (!string.IsNullOrEmpty(_cauldron.StatusText) || !string.IsNullOrEmpty(reason))
        {
            statusTextFrame.SetActive(true);
            if (!string.IsNullOrEmpty(reason))
            {
                statusText.text = string.IsNullOrEmpty(_cauldron.StatusText) ? reason : string.Join("\n", _cauldron.StatusText, reason);
            }
            else
            {
                statusText.text = _cauldron.StatusText;
            }
        }
        else
        {
            statusTextFrame.SetActive(false);
        }
    }

    private void UpdateDragIconPosition()
    {
        Vector2 mousePosition = Mouse.current.position.ReadValue();
        // No camera is passed, which matches a screen-space overlay canvas. When the conversion
        // fails, nothing is updated and _acceptDrop keeps its last value.
        if (RectTransformUtility.ScreenPointToLocalPointInRectangle(
            _canvas.transform as RectTransform, mousePosition, null, out Vector2 canvasPoint))
        {
            _dragIconRT.anchoredPosition = canvasPoint;

            // The vector points from the current mouse position back toward the previous frame's
            // position. With no movement, Normalize leaves a zero vector, so no push is applied.
            Vector2 dragDirection = _previousMousePosition - mousePosition;
            dragDirection.Normalize();

            int contactCount = _dragIconCollider.GetContacts(_contacts);
            bool dragCollision = false;

            // Any contact that is neither the cauldron collider nor another ingredient icon blocks
            // the drop.
            for (int i = 0; i < contactCount; i++)
            {
                var contact = _contacts[i].collider.gameObject;
                if (contact != cauldronCollider.gameObject && contact.GetComponent<AlchemyIngredientIconCollider>() == null)
                {
                    dragCollision = true;
                    break;
                }
            }

            // A placed icon gets a single impulse of 100 along dragDirection when contact with it
            // begins. The flag is cleared once contact ends, so the next touch pushes it again.
            // The struct is written back so the flag persists.
            for (int i = 0; i < _cauldronIcons.Count; i++)
            {
                var data = _cauldronIcons[i];
                bool touching = false;
                for (int j = 0; j < contactCount; j++)
                {
                    var contact = _contacts[j];
                    if (data.icon == contact.collider.gameObject)
                    {
                        touching = true;
                        if (!data.isInContact)
                        {
                            contact.rigidbody.AddForce(dragDirection * 100, ForceMode2D.Impulse);
                            data.isInContact = true;
                        }
                    }
                }

                data.isInContact = touching;
                _cauldronIcons[i] = data;
            }
            
            
            // A drop is accepted only when all three hold: the cauldron allows the ingredient, the
            // point is within Radius of the origin, and nothing blocks. For example, with radius
            // 200 the point (150, 100) is about 180 away and passes. The reason is shown even when
            // the drop is accepted.
            if (_cauldron.CheckDragDrop(DraggedObject.ingredient, out string reason) &&
                (_cauldronOrigin - canvasPoint).magnitude < cauldronCollider.Radius && !dragCollision)
            {
                _acceptDrop = true;
            } else {
                _acceptDrop = false;
            }

            UpdateStatusText(reason);
        }
    }

    /// <summary>
    /// Creates an icon with a dynamic Rigidbody2D under cauldronOrigin and a short punch-scale
    /// animation. It does not add the ingredient to the cauldron; each caller does that. IsMove
    /// makes a later drag of this icon take the Move path.
    /// </summary>
    public void PlaceIngredientIcon(Ingredient ingredient, Vector2 position)
    {
        GameObject iconGameObject = Instantiate(ingredientIconPrefab);
        IngredientIcon icon = iconGameObject.GetComponent<IngredientIcon>();
        icon.transform.SetParent(cauldronOrigin, false);
        icon.Size = dragIconSize;
        icon.EnableIngredientTooltips(true);
        icon.SetIngredient(ingredient, IngredientGroupIconState.Normal);
        RectTransform iconRT = (RectTransform)icon.transform;
        iconRT.anchoredPosition = position;
        iconRT.pivot = new Vector2(0.5f, 0.5f);
        icon.GetComponent<Rigidbody2D>().bodyType = RigidbodyType2D.Dynamic;
        icon.transform.DOPunchScale(new Vector3(-0.15f, -0.15f), 0.5f, 6, 0.5f);

        DragStarter dragStarter = icon.gameObject.AddComponent<DragStarter>();
        DragData dragData = new DragData()
        {
            ingredient = ingredient,
            icon = iconGameObject,
            position = position,
        };
        dragStarter.UserData = dragData;
        dragStarter.OnDragStarted = OnDragStarted;
        dragStarter.IsMove = true;
        // The lambda captures dragData as it was at creation. UpdateProcessedCauldronIngredient
        // replaces OnClick once an ingredient is processed.
        dragStarter.OnClick = (drag, data) => {
            OnClickCauldronIngredient(dragData, ingredient.Id);
        };

        // The UpdateRecipe that callers run afterwards repeats this refresh after the cauldron has
        // changed.
        ingredientList.UpdateUsedIngredients();

        _cauldronIcons.Add(dragData);
    }

    private void AcceptDrag()
    {
        if (DragMode == DragType.Copy)
        {
            PlaceIngredientIcon(DraggedObject.ingredient, _dragIconRT.anchoredPosition);
            // While the processing page is active, the page's finish action is called in place of
            // adding the ingredient to the cauldron here.
            if (ingredientList.processPage.gameObject.activeInHierarchy)
            {
                ingredientList.processPage.OnFinishButton();
            }
            else
            {
                _cauldron.AddIngredient(DraggedObject.ingredient, _dragIconRT.anchoredPosition);
            }
        }
        else if (DragMode == DragType.Move)
        {
            // The original icon moves to the drop point. Its stored position is updated in
            // UserData, which must be written back because DragData is a struct. RemoveIngredient
            // runs before AddIngredient so the ingredient is re-added at its new position.
            RectTransform dragRT = (RectTransform)_dragObject.transform;
            dragRT.anchoredPosition = _dragIconRT.anchoredPosition;
            DragStarter dragStarter = _dragObject.GetComponent<DragStarter>();
            DragData dragData = (DragData) dragStarter.UserData;
            dragData.position = dragRT.anchoredPosition;
            dragStarter.UserData = dragData;
            _dragObject.SetActive(true);
            _cauldronIcons.Add(dragData);
            
            _cauldron.RemoveIngredient(DraggedObject.ingredient);
            _cauldron.AddIngredient(DraggedObject.ingredient, _dragIconRT.anchoredPosition);
        }
        UpdateRecipe();
        UpdateStatusText(null);
        EndDrag(DragSound.Pot);
    }

    public void CancelDrag()
    {
        var sound = DragSound.None;
        if (DragMode == DragType.Move)
        {
            RectTransform ingredientRT = (RectTransform)ingredientList.transform;
            // Converts the mouse screen position into the ingredient list's local space to test
            // whether the icon was released over the list.
            Vector3 point = ingredientRT.InverseTransformPoint(Mouse.current.position.ReadValue());
            if (ingredientRT.rect.Contains(point))
            {
                // Return Ingredient
                sound = DragSound.Book;
                // The ingredient was already taken out of the cauldron in OnDragStarted, so
                // destroying the icon leaves it out for good.
                Destroy(_dragObject);
            }
            else
            {
                // Put back
                sound = DragSound.Pot;
                RectTransform dragRT = (RectTransform)_dragObject.transform;
                DragData dragData = (DragData)_dragObject.GetComponent<DragStarter>().UserData;
                // Puts the icon back at its stored position and re-adds the ingredient there.
                dragRT.anchoredPosition = dragData.position;
                _dragObject.SetActive(true);
                _cauldronIcons.Add(dragData);
            
                _cauldron.AddIngredient(DraggedObject.ingredient, dragRT.anchoredPosition);
                UpdateRecipe();
            }
        }

        UpdateStatusText(null);
        EndDrag(sound);
    }

    public void EndDrag(DragSound sound = DragSound.None)
    {
        // Returns early when no drag is active, so Hide can call this in either case.
        if (DragMode == DragType.None) return;
        DragMode = DragType.None;
        // After CancelDrag destroys the object this still works, because Object.Destroy takes
        // effect only at the end of the frame.
        _dragObject.GetComponent<DragStarter>().EndDrag();
        _dragObject = null;
        dragIcon.gameObject.SetActive(false);
        if (sound == DragSound.Pot) {
            AudioManager.PlayAudio("ui_put_in_pot_ingridient", gameObject);
            GameManager.Tutorial.ActivateTutorial("TB_02B.2");
        } else {
            // rejectedSound is set outside this class's shown methods. It is used once here and
            // reset whichever branch runs.
            if (rejectedSound)
            {
                AudioManager.PlayAudio("ui_put_in_pot_denied", gameObject);
            } else {
                AudioManager.PlayAudio("ui_put_in_book_ingridient", gameObject);
            }
                
        }
        rejectedSound = false;
    }

    /// <summary>
    /// When a processing page is already open, it is completed as finished first, so the earlier
    /// ingredient is committed before the page switches to this one. The ingredient is remembered
    /// as it was at the click so it can be restored.
    /// </summary>
    private void OnClickCauldronIngredient(DragData drag, Guid ingredientId)
    {
        if (ingredientList.processPage.gameObject.activeSelf)
        {
            ingredientList.OnProcessingComplete(true);
            OnCauldronProcessingComplete(true);
        }
        
        IngredientIcon icon = drag.icon.GetComponent<IngredientIcon>();
        icon.enableHoverState = false;
        icon.SetIngredient(drag.ingredient, IngredientGroupIconState.OnClick);
        ingredientList.Hide(true);
        ingredientList.EnableFilterButtons(false);

        _processingIngredient = drag.ingredient;
        ingredientList.processPage.Show(drag.ingredient);
    }

    private void OnCauldronProcessUpdate(Ingredient ingredient)
    {
        UpdateProcessedCauldronIngredient(ingredient, IngredientGroupIconState.OnClick);
    }

    /// <summary>
    /// When finished, the page's processed ingredient is used; otherwise the ingredient saved at
    /// click time is restored, which reverts the icon.
    /// </summary>
    private void OnCauldronProcessingComplete(bool finished)
    {
        var ingredient = finished ? ingredientList.processPage.Ingredient : _processingIngredient;
        UpdateProcessedCauldronIngredient(ingredient, IngredientGroupIconState.Normal);
    }

    /// <summary>
    /// Matches by Id and updates only the first matching icon. It updates the list entry, the icon
    /// graphic, the UserData and the click handler, then replaces the ingredient in the cauldron at
    /// its stored position. Because progress updates also come here, the recipe reflects processing
    /// as it happens.
    /// </summary>
    private void UpdateProcessedCauldronIngredient(Ingredient ingredient, IngredientGroupIconState state)
    {
        for (var i = 0; i < _cauldronIcons.Count; i++)
        {
            var icon = _cauldronIcons[i];
            if (icon.ingredient.Id == ingredient.Id)
            {
                icon.ingredient = ingredient;
                IngredientIcon i1;
                (i1 = icon.icon.GetComponent<IngredientIcon>()).SetIngredient(icon.ingredient, state);
                if (state == IngredientGroupIconState.Normal) i1.enableHoverState = true;
                _cauldronIcons[i] = icon;
                DragStarter starter = icon.icon.GetComponent<DragStarter>();
                DragData data = (DragData)starter.UserData;
                data.ingredient = ingredient;
                starter.UserData = data;
                starter.OnClick = (drag, clickData) =>
                {
                    // Captures this iteration's updated copy, so a later click opens processing
                    // with the processed ingredient.
                    OnClickCauldronIngredient(icon, icon.ingredient.Id);
                };
                
                _cauldron.RemoveIngredient(icon.ingredient);
                _cauldron.AddIngredient(icon.ingredient, icon.position);

                UpdateRecipe();
                break;
            }
        }
    }

    /// <summary>
    /// Modifiers are rebuilt from scratch. A test potion carrying only the recipe id and category
    /// is passed, with a default bottle and the fixed attributes, to ProductModifiers. The
    /// NativeList is disposed once its entries are copied.
    /// </summary>
    public void UpdateRecipe()
    {
        ringSoundPlayed = false;
        _cauldron.Recipe.Modifiers.Clear();
        Potion testPotion = new Potion()
        {
            BaseRecipeId = _cauldron.Recipe.RecipeId,
            Category = _cauldron.Recipe.Category,
        };

        NativeList<PotionAttribute> attributes = ProductModifiers.GetPotionModifiers(testPotion, default(Bottle), _cauldron.Recipe.FixedAttributes);
        foreach (var attribute in attributes)
        {
            _cauldron.Recipe.Modifiers.Add(attribute);
        }
        attributes.Dispose();

        recipePanel.SetRecipe(_cauldron.Recipe);
        UpdateIngredientHighlights(_cauldron.Recipe);
        background.SetElement(_cauldron.Recipe.Element);
        
        ingredientList.UpdateUsedIngredients();
        ingredientList.UpdateFilterButtons();
        CheckFinishButton();
        UpdateArcanePower();
        UpdateStatusText(null);
        ResetTutorialProgress();
    }
    
    /// <summary>
    /// Takes the first-ranked potion for this recipe in the category's market segment, or the
    /// second when the first is the cauldron's base product. With no rival, or appeal strictly
    /// above the rival's, it adds Rivals_Superior (weight 1) and returns Entity.Null. Otherwise,
    /// when the rival is not a PlayerProduct, it adds Rivals_Rivaled (weight -1) and returns the
    /// rival. For example, with entries (base, 50) and (X, 40), appeal 45 gives Superior, while
    /// appeal 40 ties and gives Rivaled.
    /// </summary>
    public Entity AddSuperiorityAttributes(List<PotionAttribute> attributes, PotionCategory category, Guid baseRecipeId, float appeal)
    {
        MarketSegment segment = new MarketSegment(category);
        List<(Entity, float)> sorted = segment.GetSortedPotionsForRecipe(baseRecipeId);
            
        Entity rival = Entity.Null;
        float rivalAppeal = 0;
        if (sorted.Count > 0)
        {
            rival = sorted[0].Item1;
            rivalAppeal = sorted[0].Item2;
            if (rival == _cauldron.Recipe.BaseProduct)
            {
                // This is the base product - get sorted[1]
                if (sorted.Count > 1)
                {
                    rival = sorted[1].Item1;
                    rivalAppeal = sorted[1].Item2;
                }
                else
                {
                    rival = Entity.Null;
                    rivalAppeal = 0;
                }
            }
        }

        Entity potionRivaled = Entity.Null;
        EntityManager manager = World.DefaultGameObjectInjectionWorld.EntityManager;
        if (rival == Entity.Null || appeal > rivalAppeal)
        {
            // Add Rival Superior modifier
            attributes.Add(new PotionAttribute() { Tag = PotionTag.Rivals_Superior, Weight = 1 });
        } else if (rival != Entity.Null && !manager.HasComponent<PlayerProduct>(rival))
        {
            // add rivaled
            attributes.Add(new PotionAttribute()
            {
                Tag = PotionTag.Rivals_Rivaled,
                Weight = -1
            });
            potionRivaled = rival;
        }
        return potionRivaled;
    }

    /// <summary>
    /// The finish button is disabled when no recipe matched or there are too few ingredients; for
    /// example, with a minimum of 3 and 2 ingredients, the tooltip names 3. Otherwise
    /// AllowFinishButton decides whether it is interactable.
    /// </summary>
    public void CheckFinishButton()
    {
        Tooltip tt = finishButton.GetComponent<Tooltip>();
        if (_cauldron.Recipe.RecipeId == Guid.Empty ||
            _cauldron.Recipe.Ingredients.Count < GameManager.Config.alchemy.minRecipeIngredients)
        {
            finishButton.interactable = false;
            tt.SetText(Localize.FormatText("UI/Alchemy/MoreIngredientsNeeded", GameManager.Config.alchemy.minRecipeIngredients), alignment: TMPro.TextAlignmentOptions.Center);
            TutorialCheck();
        }
        else
        {
            finishButton.interactable = AllowFinishButton();
            tt.SetText(Localize.GetText("UI/Alchemy/FinishRecipe"), alignment: TMPro.TextAlignmentOptions.Center);
            GameManager.Tutorial.ActivateTutorial("TB_02B.5");
            GameManager.Tutorial.SetBarkGraphicState("TB_11B.3", 2);
            GameManager.Tutorial.SetBarkGraphicState("TB_02F.1", 2);
        }
    }
    
    /// <summary>
    /// Lights effect symbols within budgets taken from the recipe. Positive Toxicity feeds the
    /// toxin budget and negative Toxicity the antitoxin budget; for example, -2 lets only two
    /// antitoxin symbols light. The sign of Taste.x chooses Bitter or Sweet and the sign of Taste.y
    /// chooses Tasty or Unsavory, each limited by its absolute value. Icons later in the list use
    /// the budgets first. With no matched recipe, every symbol is inactive.
    /// </summary>
    private void UpdateIngredientHighlights(RecipeDraft recipe)
    {
        // make a copy, because we'll be deducting from effects
        int numActiveElement = recipe.NumActiveElement;
        int toxityAmount = Mathf.Max((int)recipe.Toxicity, 0);
        int antiToxinAmount = -Mathf.Min((int)recipe.Toxicity, 0);

        int bitterAmount = Mathf.Abs(recipe.Taste.x);
        int tastyAmount = Mathf.Abs(recipe.Taste.y);
        
        for (int i = _cauldronIcons.Count - 1; i >= 0; i--)
        {
            IngredientIcon icon = _cauldronIcons[i].icon.GetComponent<IngredientIcon>();
            // activeIconIndexes index into this effect array.
            PotionEffect[] effects = icon.Ingredient.GetEffects(false);
            var activeIconIndexes = icon.GetActiveIconIndexes();
            foreach (var index in activeIconIndexes)
            {
                PotionIconState state = PotionIconState.Inactive;
                if (recipe.RecipeId != Guid.Empty)
                {
                    // The main effect is lit on every icon that has it and uses no budget.
                    if (effects[index] == recipe.MainEffect)
                    {
                        state = PotionIconState.Active;
                    }
                    else if (effects[index].IsElement())
                    {
                        if (effects[index] == recipe.Element && numActiveElement > 0)
                        {
                            state = PotionIconState.Active;
                            numActiveElement--;
                        }
                    }
                    else if (effects[index] == PotionEffect.Toxin)
                    {
                        if (toxityAmount > 0)
                        {
                            state = PotionIconState.Active;
                            toxityAmount--;
                        }
                    }
                    else if (effects[index] == PotionEffect.Antitoxin)
                    {
                        if (antiToxinAmount > 0)
                        {
                            state = PotionIconState.Active;
                            antiToxinAmount--;
                        }
                    }
                    else if (effects[index] == PotionEffect.Tasty)
                    {
                        if (recipe.Taste.y > 0 && tastyAmount > 0)
                        {
                            state = PotionIconState.Active;
                            tastyAmount--;
                        }
                    }
                    else if (effects[index] == PotionEffect.Unsavory)
                    {
                        if (recipe.Taste.y < 0 && tastyAmount > 0)
                        {
                            state = PotionIconState.Active;
                            tastyAmount--;
                        }
                    }
                    else if (effects[index] == PotionEffect.Sweet)
                    {
                        if (recipe.Taste.x < 0 && bitterAmount > 0)
                        {
                            state = PotionIconState.Active;
                            bitterAmount--;
                        }
                    }
                    else if (effects[index] == PotionEffect.Bitter)
                    {
                        if (recipe.Taste.x > 0 && bitterAmount > 0)
                        {
                            state = PotionIconState.Active;
                            bitterAmount--;
                        }
                    }
                    else if (effects[index] == PotionEffect.Stimulant || effects[index] == PotionEffect.Catalyst || effects[index] == PotionEffect.Impurity || effects[index] == PotionEffect.Void)
                    {
                        // stimulant, catalyst, impurity and void are always active
                        state = PotionIconState.Active;
                    }
                }

                icon.SetHighlight(index, state);
            }
            
            icon.UpdateIcons();
        }
    }

    /// <summary>
    /// Maps a slot 0–3 onto a split ingredient's quadrants. Left maps 1→0 and 3→2; Right maps 0→1
    /// and 2→3; Top maps 2→0 and 3→1; Bottom maps 0→2 and 1→3.
    /// </summary>
    private void SetIconHighlight(IngredientIcon icon, int slot)
    {
        // convert the slot to the ingredient icon's quadrant system
        var split = icon.Ingredient.GetSplit();
        if (split == IngredientSplit.Left)
        {
            if (slot == 1 || slot == 3) slot -= 1;
        }

        if (split == IngredientSplit.Right)
        {
            if (slot == 0 || slot == 2) slot += 1;
        }

        if (split == IngredientSplit.Top)
        {
            if (slot == 2 || slot == 3) slot -= 2;
        }

        if (split == IngredientSplit.Bottom)
        {
            if (slot == 0 || slot == 1) slot += 2;
        }
        
        icon.SetHighlight(slot, PotionIconState.Active);
    }

    /// <summary>
    /// With no matched recipe this does nothing; otherwise it hands the recipe and cauldron to the
    /// product view.
    /// </summary>
    public void OnFinishRecipe()
    {
        if (_cauldron.Recipe.RecipeId == Guid.Empty)
        {
            return;
        }
        else
        {
            AudioManager.PlayAudio("ui_pot_alchemy_transition_next", gameObject);
        }

        productView.Show(this, _cauldron.Recipe, _cauldron, GameManager.UIManager.bottleIconManager.BottleLibrary);
        GameManager.InfoMode.UpdatePanels();
    }

    private void Update()
    {
        if (DragMode != DragType.None)
        {
            // The release frame does not recompute the position, so the decision uses _acceptDrop
            // from the previous frame's check.
            if (Mouse.current.leftButton.wasReleasedThisFrame)
            {
                if (_acceptDrop)
                {
                    AcceptDrag();
                }
                else
                {
                    CancelDrag();
                }
            }
            else
            {
                UpdateDragIconPosition();
            }
        }
        
        // Recorded on every frame, dragging or not, so the first drag update has a previous
        // position to compare with.
        _previousMousePosition = Mouse.current.position.ReadValue();
    }
    
    /// <summary>
    /// Only restricts anything during tutorial module TM_02. There, the button needs appeal above
    /// zero and at least one ingredient with a non-zero Processes value.
    /// </summary>
    public bool AllowFinishButton() {
        if (GameManager.Tutorial.IsTutorialEnabled(true, true) && GameManager.Tutorial.CurrentModule.module.id == "TM_02") {
            if (PotionAttribute.CalculateAppeal(_cauldron.Recipe.FixedAttributes, _cauldron.Recipe.Potency) <= 0) {
                return false;
            }

            bool processFound = false;
            
            for (int i = 0; i < _cauldron.Recipe.Ingredients.Count; i++)
            {
                var ing = Database.GetItem<Database.Ingredient>(_cauldron.Recipe.Ingredients[i].ItemId);
                if (_cauldron.Recipe.Ingredients[i].ToIngredient().Processes.Value != 0)
                {
                    processFound = true;
                    break;
                }
            }

            if (!processFound) return false;
            
        }

        return true;
    }
    
    public void ResetTutorialProgress()
    {
    }

    /// <summary>
    /// Checks the same two conditions as AllowFinishButton without early exits, and returns true
    /// only when both hold.
    /// </summary>
    public bool TutorialCheck()
    {
        bool hasMatchingModifiers = false;
        bool processFound = false;
        // Check if any modifiers are present
        if (PotionAttribute.CalculateAppeal(_cauldron.Recipe.FixedAttributes, _cauldron.Recipe.Potency) > 0)
        {
            hasMatchingModifiers = true;
        }

        for (int i = 0; i < _cauldron.Recipe.Ingredients.Count; i++)
        {
            var ing = Database.GetItem<Database.Ingredient>(_cauldron.Recipe.Ingredients[i].ItemId);
            if (_cauldron.Recipe.Ingredients[i].ToIngredient().Processes.Value != 0)
            {
                processFound = true;
            }
        }

        return hasMatchingModifiers && processFound;
    }
    
    /// <summary>
    /// noExitSound is consumed by Hide, rejectedSound is consumed by EndDrag, and UpdateRecipe
    /// resets ringSoundPlayed.
    /// </summary>
    public bool ringSoundPlayed;
    public bool noExitSound;
    public bool rejectedSound;
}
