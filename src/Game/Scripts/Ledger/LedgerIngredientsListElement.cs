/*
 * One reusable row of the ingredients ledger list, filled by its owning LedgerIngredientsPanel. It
 * shows either a stock amount with a barrel sprite and a delete button, or planted versus seeds,
 * and stripes its background by parity. Hover, click and delete are passed to the owner, which
 * shows the shared hover popup. Clear blanks a row and makes it ignore hover, press and click
 * until the next Initialize. Selection, focus and parity are tracked separately so that hover
 * styling can be undone to the right look.
 */
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using TMPro;

public class LedgerIngredientsListElement : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler, IPointerDownHandler, IPointerUpHandler, IPointerClickHandler
{
    /// <summary>
    /// Null until Initialize; the pointer handlers check it so a row that was never initialized
    /// ignores input.
    /// </summary>
    private LedgerIngredientsPanel _owner;

    public GameObject content;
    public LedgerIngredientData data;
    public TextMeshProUGUI ingredient;
    public TextMeshProUGUI amount;
    public GameObject deleteButton;
    public StorageTargetButton storageTargetButton;
    public Image background;
    public Sprite backgroundOdd;
    public Sprite backgroundEven;
    public Sprite backgroundSelected;
    public Sprite statusRedCross;
    public Sprite statusYellowWarning;
    public Sprite statusCheckmark;
    public GameObject arrow;
    public GameObject diamond;
    public Image statusIndicator;

    private bool _isOdd;
    /// <summary>
    /// Set by Clear and reset by Initialize; while set, hover, press and click are ignored, but
    /// pointer exit still hides the popup.
    /// </summary>
    private bool _isCleared;
    private bool _isSelected;
    private bool _hasFocus;

    public enum ProductionStatus
    {
        None,
        NotProduced,
        OutOfStock,
        InStock
    }

    public void Initialize(LedgerIngredientsPanel owner_, LedgerIngredientData data_, bool odd, bool stock)
    {
        _isCleared = false;
        _owner = owner_;
        data = data_;

        content.SetActive(true);
        ingredient.SetText(data.ingredientName);
        ingredient.color = StockColors.CharcoalBlack;

        // In stock mode, amount 12 shows "12 <sprite name=Barrel>" with the delete button visible.
        if (stock)
        {
            if (data.amount > 0)
            {
                amount.SetText(NumberConversion(data.amount) + " <sprite name=Barrel>");
                deleteButton.SetActive(true);
            }
            else
            {
                // With zero stock, a produced ingredient shows "0 <sprite name=Barrel>" and an
                // unproduced one shows "-"; the delete button is hidden either way.
                amount.SetText(data.isProduced ? (data.amount.ToString() + " <sprite name=Barrel>") : "-");
                deleteButton.SetActive(false);
            }
        }
        else
        {
            // Planted 3 with seeds 10 shows "3 / 10"; planted 0 shows "- / 10".
            amount.SetText(NumberConversion(data.planted) + " / " + NumberConversion(data.seeds));
            deleteButton.SetActive(false);
        }

        _isOdd = odd;
        background.sprite = odd ? backgroundOdd : backgroundEven;

        // The blocker child is optional; stock mode refreshes it and the other mode disables it.
        var blocker = GetComponentInChildren<LedgerConstructionButtonBlocker>();
        if (blocker != null)
        {
            if (stock)
            {
                blocker.UpdateState();
            }
            else
            {
                blocker.Disable();
            }
        }

        // If the pointer is already over the row, re-initializing shows the popup again with the
        // new data.
        if (_hasFocus)
        {
            ShowHoverPopup();
        }
    }

    /// <summary>
    /// None hides the indicator; every other status shows it with its own sprite.
    /// </summary>
    public void SetStatus(ProductionStatus status)
    {
        switch (status)
        {
            case ProductionStatus.None:
            {
                statusIndicator.gameObject.SetActive(false);
                break;
            }
            case ProductionStatus.NotProduced:
            {
                statusIndicator.gameObject.SetActive(true);
                statusIndicator.sprite = statusRedCross;
                break;
            }
            case ProductionStatus.OutOfStock:
            {
                statusIndicator.gameObject.SetActive(true);
                statusIndicator.sprite = statusYellowWarning;
                break;
            }
            case ProductionStatus.InStock:
            {
                statusIndicator.gameObject.SetActive(true);
                statusIndicator.sprite = statusCheckmark;
                break;
            }
        }
    }

    public void Clear()
    {
        _isCleared = true;
        _isSelected = false;

        content.SetActive(false);
        ingredient.SetText("");
        amount.SetText("");
        background.sprite = null;
        diamond.SetActive(false);
    }

    /// <summary>
    /// Zero is shown as a dash; every other value, negatives included, is shown as its plain
    /// number.
    /// </summary>
    private string NumberConversion(int number)
    {
        if (number == 0)
        {
            return "-";
        }

        return number.ToString();
    }

    public void OnDeleteButton()
    {
        _owner.OnElementDeleteButton(this);
    }

    public void OnPointerEnter(PointerEventData eventData)
    {
        if (_owner != null && !_isCleared)
        {
            _hasFocus = true;
            ShowHoverPopup();
        }
    }

    public void OnPointerExit(PointerEventData eventData)
    {
        if (_owner != null)
        {
            _hasFocus = false;
            HideHoverPopup();
        }
    }

    public void OnPointerDown(PointerEventData eventData)
    {
        // Press, release and click only react while the storage target button is active.
        if (storageTargetButton.gameObject.activeSelf && _owner != null && !_isCleared)
        {
            ingredient.color = StockColors.DeepPurple;
        }
    }

    public void OnPointerUp(PointerEventData eventData)
    {
        if (storageTargetButton.gameObject.activeSelf && _owner != null && !_isCleared)
        {
            // After release, the text returns to hover purple if the pointer is still over the
            // row, and to black otherwise.
            ingredient.color = _hasFocus ? StockColors.HoverPurple : StockColors.CharcoalBlack;
        }
    }

    public void OnPointerClick(PointerEventData eventData)
    {
        if (storageTargetButton.gameObject.activeSelf && _owner != null && !_isCleared)
        {
            _owner.OnElementClick(this);
        }
    }

    private void ShowHoverPopup()
    {
        arrow.SetActive(true);
        ingredient.font = Localize.GetFont("Default Bold");
        ingredient.color = StockColors.HoverPurple;
        _owner.ShowPopup(this);
    }

    private void HideHoverPopup()
    {
        arrow.SetActive(false);
        // Stays bold if the row is selected, so leaving the hover does not undo the selection
        // look.
        ingredient.font = Localize.GetFont(_isSelected ? "Default Bold" : "Default");
        ingredient.color = StockColors.CharcoalBlack;
        _owner.HidePopup();
    }

    public void SetSelected(bool selected)
    {
        _isSelected = selected;

        if (selected)
        {
            ingredient.font = Localize.GetFont("Default Bold");
            // The selected sprite replaces the stripe; deselecting restores the stripe from
            // _isOdd.
            background.sprite = backgroundSelected;
            diamond.SetActive(true);
        }
        else
        {
            ingredient.font = Localize.GetFont("Default");
            background.sprite = _isOdd ? backgroundOdd : backgroundEven;
            diamond.SetActive(false);
        }
    }

    public void ToggleStorageTarget(bool toggle)
    {
        storageTargetButton.gameObject.SetActive(toggle);
    }

    /// <summary>
    /// Passes the flag straight to the storage target button.
    /// </summary>
    public void SetStorageTargetReached(bool reached)
    {
        if (reached)
        {
            storageTargetButton.SetTargetReached(true);
        }
        else
        {
            storageTargetButton.SetTargetReached(false);
        }
    }
}
