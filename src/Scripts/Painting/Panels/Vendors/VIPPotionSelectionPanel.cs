using System;
using System.Collections.Generic;
using Unity.Entities;
using Unity.Entities.UniversalDelegates;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.EventSystems;
using TMPro;
using static Inventory;

/// The code for the VIP customers pulling the trigger to throw a rather large party at the plot
/// House.
/// Just the picking potions panel UI.
public class VIPPotionSelectionPanel : MonoUIPanel, IHideable
{
    #region Fields

    /// Potion filtering
    private List<VIPPotionSelectionElement> elements = new List<VIPPotionSelectionElement>();
    public List<Toggle> FilterToggles = new List<Toggle>();
    /// <summary>
    /// -1 means no filter. Any other value is a FilterToggles index, which is matched against the
    /// potion category minus one.
    /// </summary>
    private int _potionFilter = -1;

    /// Visual
    public TextMeshProUGUI titleText;
    public ScrollRect scrollRect;
    public RectTransform layoutContent;
    public Button finishButton;
    public Button buttonUp;
    public Button buttonDown;
    public Scrollbar scrollbarRight;
    private bool _updatingScrollbars = false;
    private bool _updatingScrollrect = false;
    public bool IsVisible { get; private set; }
    /// <summary>
    /// While this is set, Hide, OnOutsideClick and OnAmountChanged do nothing, so the panel neither
    /// closes nor recounts under the confirm dialog.
    /// </summary>
    private bool _confirmDialogVisible;
    /// Elements selecting potions
    public GameObject elementPrefab;
    private int _amountNeeded;
    private int _amountSelected;
    /// <summary>
    /// When this is true, the panel cannot be closed by Hide or an outside click until Ok in the
    /// confirm dialog clears it.
    /// </summary>
    private bool _forceSelection;

    // Callback
    public Action<List<InventoryUnit>> OnPotionsSelected;

    /// Ledger-like hover effect; repurposed from the production panel
    public LedgerProductsHover productsHover;

    /// Tooltip for the arrow buttons
    public RectTransform tooltipRect;
    public TextMeshProUGUI tooltipText;
    #endregion

    #region Basic visibility related things

    /// Show the panel
    public override void Show()
    {
        // Don't show again if it's already triggered
        if (IsVisible)
        {
            return;
        }

        AudioManager.PlayAudio("ui_construction_menu_open", gameObject);
        base.Show();
        IsVisible = true;
        gameObject.SetActive(true);

        // AddFiltering removes listeners before adding them, so showing the panel again does not
        // stack filter handlers.
        AddFiltering(); // Also includes lambda expressions to update the buttons as well
    }

    /// Hide the panel
    public override void Hide()
    {
        if (IsVisible && !_forceSelection && !_confirmDialogVisible)
        {
            AudioManager.PlayAudio("ui_construction_menu_close", gameObject);
            base.Hide();
            IsVisible = false;
            if (gameObject != null)
            {
                gameObject.SetActive(false);
            }
        }
    }

    public void OnOutsideClick()
    {
        if (IsVisible && !_forceSelection && !_confirmDialogVisible)
        {
            // Callback with null as potions param for cancel
            OnPotionsSelected?.Invoke(null);
            Hide();
        }
    }

    #endregion

    #region Elements & Main updating

    /// Setup
    public void Initialize(List<InventoryUnit> data, int amount, bool forceSelection, Action<List<InventoryUnit>> onPotionsSelected)
    {
        // Setup title
        _amountNeeded = amount;
        _forceSelection = forceSelection;
        OnPotionsSelected = onPotionsSelected;
        SetTitle();

        // Destroy old elements
        if (elements.Count > 0)
        {
            // Destroy takes effect at the end of the frame, so the old children stay in
            // layoutContent until then.
            foreach (Transform child in layoutContent)
            {
                Destroy(child.gameObject);
            }
            elements.Clear();
        }

        // Create the elements
        for (int i = 0; i < data.Count; i++)
        {
            VIPPotionSelectionElement element = Instantiate(elementPrefab, layoutContent).GetComponent<VIPPotionSelectionElement>();
            if (element != null)
            {
                elements.Add(element);
                element.Initialize(this, data[i]);
                // Every click recounts the whole list instead of tracking deltas, so the total
                // stays right whichever button changed a count.
                element.buttonMain?.onClick.AddListener(() => OnAmountChanged());
                element.buttonUp?.onClick.AddListener(() => OnAmountChanged());
                element.buttonDown?.onClick.AddListener(() => OnAmountChanged());
            }
        }

        // Initialize the arrow buttons
        buttonUp?.onClick.RemoveAllListeners();
        buttonDown?.onClick.RemoveAllListeners();
        buttonUp?.onClick.AddListener(() => OnScrollRectButton(1f));
        buttonDown?.onClick.AddListener(() => OnScrollRectButton(-1f));
    }

    /// When a selection amount is changed
    public void OnAmountChanged()
    {
        if (_confirmDialogVisible)
        {
            return;
        }

        // Recount the total amount selected
        _amountSelected = 0;
        for (int i = 0; i < elements.Count; i++)
        {
            _amountSelected += elements[i].GetCount();
        }

        SetTitle();
        CheckFinishButton();
    }

    /// Set the panel title
    private void SetTitle()
    {
        if (_amountNeeded > 0)
        {
            // For example, "(3/5)" when 5 are needed, and "(3/?)" when the needed amount is zero
            // or negative.
            titleText.SetText(Localize.GetText("VIP_Request/ChoosePotions") + "(" + _amountSelected.ToString() + "/" + _amountNeeded.ToString() + ")");
        }
        else
        {
            titleText.SetText(Localize.GetText("VIP_Request/ChoosePotions") + "(" + _amountSelected.ToString() + "/" + "?" + ")");
        }
    }

    /// When one of the top left/right buttons is called
    public void OnScrollRectButton(float direction)
    {
        if (elements.Count < 1)
        {
            // Return if no elements exist to divide by
            return;
        }

        // Calculate the center of each element.
        float elementHeight = layoutContent.rect.size.y / elements.Count;

        // Figure out how many elements are visible at one time.
        // (Could do this just once in Start, if the ScrollRect and elements are always the same size.)
        int elementsPerView = Mathf.FloorToInt(scrollRect.viewport.rect.size.y / elementHeight);

        // If all elements are visible, don't scroll.
        if (elements.Count <= elementsPerView)
        {
            return;
        }

        // Set the scroll bar value to a fraction of the distance between scroll bar values.
        // (If you have 4 elements, the possible scroll bar values are 0, 1/3, 2/3 and 1)
        scrollRect.verticalNormalizedPosition += direction / (elements.Count - elementsPerView);
    }

    /// Adds dynamic filter function on state updates
    private void AddFiltering()
    {
        // Add dynamic tag functions
        for (int i = 0; i < FilterToggles.Count; i++)
        {
            // The index is copied so that each delegate keeps its own tag instead of the final
            // loop value.
            int tag = i;
            FilterToggles[i].onValueChanged.RemoveAllListeners();
            FilterToggles[i].onValueChanged.AddListener(delegate (bool value)
            {
                OnFilterPotions(value, tag);
            });
        }
    }

    /// When a filter tag is switched
    public void OnFilterPotions(bool isOn, int filter)
    {
        if (isOn)
        {
            // Set filter if it's actually different
            if (_potionFilter == filter)
            {
                _potionFilter = -1;
            }
            else
            {
                _potionFilter = filter;
            }
        }
        else
        {
            // Count if any toggles are on still
            int tagToggleActiveCount = 0;
            // The loop counts toggles that are off, despite the variable name, so the filter is
            // cleared only when every toggle is off.
            for (int i = 0; i < FilterToggles.Count; i++)
            {
                if (!FilterToggles[i].isOn)
                {
                    tagToggleActiveCount += 1;
                }
            }

            // No tags active, set to none
            if (tagToggleActiveCount >= FilterToggles.Count)
            {
                _potionFilter = -1;
            }
        }

        // Update game objects based on filter
        for (int i = 0; i < elements.Count; i++)
        {
            if (_potionFilter > -1)
            {
                EntityManager entityManager = World.DefaultGameObjectInjectionWorld.EntityManager;
                Entity item = Inventory.Database.GetUnit(elements[i].GetUnit().ItemId).entity;
                Potion potionRef = entityManager.GetComponentData<Potion>(item);

                // Note: Potion category enum is offset by 1 to account for -1 as None, but not for the PotionCategory enum!
                elements[i].gameObject.SetActive(_potionFilter == ((int)potionRef.Category - 1));
                continue;
            }

            // No filters set
            elements[i].gameObject.SetActive(true);
        }
    }

    #endregion

    #region Hover effect

    /// Shows the ledger data, taken by VIPPotionSelection
    public void ShowPopup(LedgerProductsData data)
    {
        // Modify bottom text to instruct adding crates of that type instead
        productsHover.gameObject.SetActive(true);
        productsHover.Initialize(data);
        // This is appended after Initialize, which would otherwise overwrite it.
        productsHover.content.text += "\n\n<color=#282829>" + Localize.GetText("Request/AddCrate") + "</color>";
    }

    /// Hides the ledger data, taken by VIPPotionSelection
    public void HidePopup()
    {
        productsHover.gameObject.SetActive(false);
    }

    // For the panel within the panel
    public void ShowTooltip(string text, Vector3 position)
    {
        tooltipText.SetText(text);
        tooltipRect.position = position;
        tooltipRect.gameObject.SetActive(true);
    }

    public void HideTooltip()
    {
        tooltipRect.gameObject.SetActive(false);
    }

    #endregion

    #region Finish

    /// Checks if the amount is reached to enable finish
    private void CheckFinishButton()
    {
        // A negative needed amount accepts any positive total. Zero or more requires an exact
        // match, so a need of 0 enables finish only with nothing selected.
        if (_amountNeeded < 0)
        {
            // Allow any amount. Should also prevent 0.
            finishButton.interactable = (_amountSelected > 0);
        }
        else
        {
            // Exact amount required
            finishButton.interactable = (_amountSelected == _amountNeeded);
        }
    }

    /// The outer button
    public void OnFinishButton()
    {
        // Double check confirmation for loss of potions
        _confirmDialogVisible = true;

        // Bit silly to do this since the panel hides the button, but does the trick
        foreach (VIPPotionSelectionElement element in elements)
        {
            element.EnableButtons(false);
        }

        AudioManager.PlayAudio("ui_green_big_confirmation_checkbox");
        GameManager.UIManager.ShowConfirmDialog(Localize.GetText("QuestDeliveryPicker/Title"), Localize.FormatText("Request/ConfirmDispatch"), Localize.GetText("UI/Ok"), Localize.GetText("UI/Cancel"), (result) => OnConfirmDialog(result), true);
    }

    /// The confirmation
    private void OnConfirmDialog(ConfirmDialogResult result)
    {
        // Stop ignoring the buttons
        _confirmDialogVisible = false;

        if (result == ConfirmDialogResult.Cancel)
        {
            // Do nothing else, but re-enable all buttons
            foreach (VIPPotionSelectionElement element in elements)
            {
                element.EnableButtons(true);
            }
            return;
        }
        else if (result == ConfirmDialogResult.Ok)
        {
            // Gather the selected potions
            List<InventoryUnit> selectedPotions = new List<InventoryUnit>();
            for (int i = 0; i < elements.Count; i++)
            {
                if (elements[i].GetCount() > 0)
                {
                    // Don't use the edifice ID
                    InventoryUnit unit = new InventoryUnit();
                    unit = elements[i].GetUnit();
                    // StackCount is overwritten with the selected crate count, so the callback
                    // receives the chosen amounts, not the stock.
                    unit.StackCount = elements[i].GetCount();
                    selectedPotions.Add(unit);
                }
            }

            // Callback them and hide the panel
            OnPotionsSelected?.Invoke(selectedPotions);
            // This must be cleared before Hide, because Hide refuses to close while selection is
            // forced.
            _forceSelection = false;
            Hide();
        }
    }

    /// Hover
    public void OnHoverFinishEnter(RectTransform buttonRect)
    {
        ShowTooltip(finishButton.interactable ? Localize.GetText("VIP_Request/DispatchPossible") : Localize.GetText("VIP_Request/DispatchNotPossible"), buttonRect.position);
    }

    public void OnHoverFinishExit()
    {
        HideTooltip();
    }

    # endregion
}
