/*
 * Drives one reusable row of the products ledger list. Initialize fills the row's sprite, texts,
 * background and buttons from a LedgerProductsData, and Clear blanks the row and fades it out so
 * the same object can be filled again later. The _isCleared flag, set by those two calls, decides
 * whether a pointer entering the row shows this product's hover popup or hides whatever popup is
 * open. Popups go through the ledger panel's shared popup manager. The buttons toggle stockpiling,
 * hide the product after a confirm dialog, or switch to the alchemy view.
 */
using System.Linq;
using DG.Tweening;
using Unity.Entities;
using Unity.Collections;
using UnityEngine;
using System.Text;
using UnityEngine.Playables;
using TMPro;
using UnityEngine.AddressableAssets;
using UnityEngine.EventSystems;

using Button = UnityEngine.UI.Button;
using Image = UnityEngine.UI.Image;
using Toggle = UnityEngine.UI.Toggle;

public class LedgerProductsElement : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler {
    /// <summary>
    /// Panel that filled this row; the popup's update callback forwards to its UpdatePopup with
    /// this row's product id.
    /// </summary>
    LedgerProductsPanel owner;

    public GameObject content;
    public Image bottle;
    public TextMeshProUGUI title;
    public TextMeshProUGUI type;
    public TextMeshProUGUI production; 
    public GameObject highlight;
    /// <summary>
    /// Product shown by the row; set to null by Clear.
    /// </summary>
    LedgerProductsData data;
    LedgerProductsHover _potionPopup;

    public GameObject buttonContainer;
    public ToggleSpriteStateButton stockpileButton;
    public GameObject deleteButton;

    /// <summary>
    /// When true, ShowPopup returns at once and OnDisable leaves the shared popup alone.
    /// </summary>
    public bool DisablePopups {
        get;
        set;
    }

    public AssetReference potionPopupPrefab;
    
    public Image background;
    public Sprite backgroundOdd;
    public Sprite backgroundEven;

    public CanvasGroup group;

    public StorageTargetButton storageTargetButton;

    /// <summary>
    /// The odd flag picks between the two background sprites so adjacent rows alternate; _isCleared
    /// is reset first so pointer events show popups again.
    /// </summary>
    public void Initialize(LedgerProductsPanel owner_, LedgerProductsData data_, bool odd) {
        _isCleared = false;
        
        content.SetActive(true);
        owner = owner_;
        data = data_;
        bottle.sprite = data.bottle;
        title.SetText(data.title);
        // Spanish tables put the description before the price range; all other languages put the
        // price range first.
        if (Localize.GetLoadedTableCode() == "es-ES" || Localize.GetLoadedTableCode() == "es-US") {
            type.SetText(data.description + " " + data.priceRange);
        } else {
            type.SetText(data.priceRange + " " + data.description);
        }
        string inProduction;
        // Status icon: producing with stock gives a check, producing with no stock gives a
        // warning, and not producing gives a cross. For example, 3 in production and 0 in stock
        // shows the warning.
        if (data.unitsInProduction > 0) {
            inProduction = data.unitsInStock > 0 ? "<sprite name=\"GreenCheckmark\">" : "<sprite name=\"YellowWarning\">";
        } else {
            inProduction = "<sprite name=\"RedCross\">";
        }
        string prodText = (data.unitsInProduction > 0
            ? string.Format("{0} {1}{2} {3} <sprite name=\"Crate\">", inProduction, Localize.GetText("Ledger/Products/InProduction"), Localize.GetColon(), data.unitsInProduction)
            : string.Format("{0} <color=#626160>{1}</color>", inProduction, Localize.GetText("Ledger/Products/OutOfProduction")));
        // The InStock text is a format string whose {0} receives the unit count.
        string stockText = (data.unitsInStock > 0
            ? string.Format(Localize.GetText("Ledger/Products/InStock"), data.unitsInStock)
            : string.Format("<color=#626160>{0}</color>", Localize.GetText("Ledger/Products/OutOfStock")));
        production.text = prodText + " / " + stockText;

        background.sprite = odd ? backgroundOdd : backgroundEven;
        group.alpha = 1;

        // Delete is offered only while nothing is in production.
        deleteButton.SetActive(data.unitsInProduction == 0);

        var _entityManager = World.DefaultGameObjectInjectionWorld.EntityManager;
        Entity entity = Inventory.Database.GetUnit(data.id).entity;
        // The toggle's state mirrors whether the product's entity carries a StockpileProduct
        // component.
        stockpileButton.SetState(_entityManager.HasComponent<StockpileProduct>(entity));
        UpdateStockpileTooltip();

        // If the pointer is already over this row when it is refilled, the popup is shown again so
        // it matches the new data.
        if (_hasFocus) {
            ShowPopup();
        }
    }

    private bool _hasFocus;
    private bool _isCleared;

    /// <summary>
    /// The object stays active and only its content is hidden with alpha 0, so a later Initialize
    /// can reuse it.
    /// </summary>
    public void Clear() {
        _isCleared = true;
        
        content.SetActive(false);
        title.SetText("");
        type.SetText("");
        highlight.SetActive(false);
        data = null;
        background.sprite = null;
        group.alpha = 0;
    }

    public void EnableButtons(bool enable) {
        buttonContainer.SetActive(enable);
    }
    
    public void OnPointerEnter(PointerEventData eventData) {
        // Over a cleared row, any popup left open from another row is hidden instead of showing a
        // new one.
        if (!_isCleared) {
            _hasFocus = true;
            ShowPopup();
        } else {
            GameManager.UIManager.ledgerPanel.popupManager.HidePopup();
        }
        // Entering any row, cleared or not, also updates a tutorial bark graphic state.
        GameManager.Tutorial.SetBarkGraphicState("TB_01.5", 2, -1, -1);
    }
    
    public void OnPointerExit(PointerEventData eventData) {
        _hasFocus = false;
        GameManager.UIManager.ledgerPanel.popupManager.HidePopup();
    }
    
    public void ShowPopup() {
        if (DisablePopups) {
            return;
        }

        var popupManager = GameManager.UIManager.ledgerPanel.popupManager;
        // The popup is keyed by the product id string, and setup only runs when the manager
        // returns a popup.
        var popup = popupManager.ShowPopup(potionPopupPrefab, (RectTransform)transform, data.id.ToString());
        if (popup != null) {
            RectTransform itemTransform = (RectTransform)transform;
            LedgerProductsHover hover = popup.GetComponent<LedgerProductsHover>();
            hover.Initialize(data, itemTransform, popupManager.popupMargin);
            // The lambda reads this row's data field when it is invoked, so it uses whatever
            // product the row holds at that moment.
            popup.GetComponent<PinnablePopup>().UpdateCallback = (PinnablePopup p) => owner.UpdatePopup(p, data.id);
        }
    }

    /// <summary>
    /// Hides the shared popup when the row is disabled so it does not outlive the row, unless
    /// popups are disabled.
    /// </summary>
    void OnDisable() {
        if (DisablePopups) {
            return;
        }
        GameManager.UIManager.ledgerPanel.popupManager.HidePopup();
    }
    
    /// <summary>
    /// Writes the stockpile flag for this product and then refreshes the tooltip, which reads the
    /// button's IsOn state.
    /// </summary>
    public void OnStockpileButton(bool isOn) {
        Storage.SetStockpiling(data.id, isOn);
        UpdateStockpileTooltip();
    }

    void UpdateStockpileTooltip() {
        var tooltip = stockpileButton.GetComponent<Tooltip>();
        if (stockpileButton.IsOn)
            tooltip.SetText(Localize.GetText("Inventory/StockpileHelp"), Localize.GetText("Inventory/Stockpiled"), TextAlignmentOptions.BottomRight);
        else
            tooltip.SetText(Localize.GetText("Inventory/StockpileHelp"), Localize.GetText("Inventory/NotStockpiled"), TextAlignmentOptions.BottomRight);
    }

    /// <summary>
    /// Builds a left-aligned bulleted message with the product line followed by two warning lines
    /// in a highlight colour; confirming calls OnConfirmDelete.
    /// </summary>
    public void OnDeleteButton() {
        var builder = new StringBuilder();
        string itemText = Localize.FormatText("UI/DeleteProduct/Text", data.title);
        builder.Append("<align=left>");
        builder.Append($"<style=\"Bullet\">{itemText}</style>\n");
        builder.AppendFormat("<style=\"Bullet\"><color=#7a2b24>{0}</color></style>\n", Localize.GetText("UI/RemainingStockDestroyed"));
        builder.AppendFormat("<style=\"Bullet\"><color=#7a2b24>{0}</color></style>\n", Localize.GetText("UI/NoUndo"));
        builder.Append("</align>");

        GameManager.UIManager.ShowConfirmDialog(
            Localize.GetText("UI/DeleteProduct/Title"),
            builder.ToString(),
            Localize.GetText("UI/Yes"),
            Localize.GetText("UI/No"),
            OnConfirmDelete,
            false
        );
    }

    /// <summary>
    /// Only an Ok result hides the product's entity and flags the ledger to refresh; any other
    /// result does nothing.
    /// </summary>
    void OnConfirmDelete(ConfirmDialogResult result) {
        if (result == ConfirmDialogResult.Ok) {
            Entity entity = Inventory.Database.GetUnit(data.id).entity;
            Potion.HideProduct(entity);
            GameManager.UIManager.ledgerPanel.ShouldUpdate = true;
        }
    }

    /// <summary>
    /// Ignored while the tutorial is enabled. Otherwise it closes the popup, opens the alchemy view
    /// with this potion loaded, and hides the ledger.
    /// </summary>
    public void OnAlchemyButton() {
        if (GameManager.Tutorial.IsTutorialEnabled()) {
            return;
        }

        GameManager.UIManager.ledgerPanel.popupManager.HidePopup();
        GameManager.UIManager.alchemyView.Show();
        GameManager.UIManager.alchemyView.LoadPotion(data.id);
        GameManager.UIManager.ledgerPanel.Hide();
    }

    public void ToggleStorageTarget(bool toggle) {
        storageTargetButton.gameObject.SetActive(toggle);
    }

    public void SetStorageTargetReached(bool reached) {
        if (reached) {
            storageTargetButton.SetTargetReached(true);
        } else {
            storageTargetButton.SetTargetReached(false);
        }
    }
}
