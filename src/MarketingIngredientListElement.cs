/*
 * Renders one ingredient row in a selection list, with backgrounds that alternate by row index.
 * While the pointer is over a row that has ingredient data, it spawns an addressable ingredient
 * popup on the popup canvas. That popup is released on pointer exit or on click. Initialize must
 * run before any pointer event, because the hover handlers read the data it stores.
 */
using System;
using TMPro;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.EventSystems;
using UnityEngine.UI;

public class MarketingIngredientListElement : MonoBehaviour, ISelectionElement, IPointerEnterHandler, IPointerExitHandler
{
    /// <summary>
    /// Payload passed as selectionData to Initialize: index picks the row background, and a null
    /// ingredientData makes a "None" row with no hover popup.
    /// </summary>
    public class Data
    {
        public int index;
        public LedgerIngredientData ingredientData;

        public Data(int index_, LedgerIngredientData data_)
        {
            index = index_;
            ingredientData = data_;
        }
    }

    public TextMeshProUGUI ingredient;
    public TextMeshProUGUI amount;
    public Image background;
    public Sprite backgroundOdd;
    public Sprite backgroundEven;
    public AssetReference ingredientPopupPrefab;
    public float popupMargin;

    private Data _data;
    private GameObject _popup;

    public bool Initialized { get; set; }
    public Action<ISelectionElement> OnSelected { get; set; }

    public GameObject GetGameObject() => gameObject;
    public void Initialize(SelectionPanel panel, object selectionData)
    {
        Initialized = true;

        _data = (Data)selectionData;

        // Odd indices get backgroundOdd: index 3 gives 3 & 1 = 1 (odd sprite), while index 4 gives
        // 0 (even sprite).
        background.sprite = ((_data.index & 1) != 0) ? backgroundOdd : backgroundEven;

        if (_data.ingredientData != null)
        {
            ingredient.text = _data.ingredientData.ingredientName;
            // A zero or negative amount leaves the amount text empty instead of showing a barrel
            // count.
            amount.text = (_data.ingredientData.amount > 0) ? $"{_data.ingredientData.amount} <sprite name=\"Barrel\">" : null;
        }
        else
        {
            ingredient.text = Localize.GetText("CabinetPanel/None");
            amount.text = null;
        }
    }

    public void OnClick()
    {
        // The popup is released before listeners are notified, so a selection does not leave a
        // tooltip behind.
        HideHoverPopup();

        OnSelected?.Invoke(this);
    }

    public void OnPointerEnter(PointerEventData eventData)
    {
        if (_data.ingredientData != null)
        {
            ShowHoverPopup();
        }
    }

    public void OnPointerExit(PointerEventData eventData)
    {
        HideHoverPopup();
    }

    private void ShowHoverPopup()
    {
        // WaitForCompletion blocks until the instance exists, so it can be reparented and
        // positioned in the same call.
        _popup = Addressables.InstantiateAsync(ingredientPopupPrefab, null).WaitForCompletion();
        RectTransform tooltipTransform = (RectTransform)_popup.transform;
        tooltipTransform.SetParent(GameManager.UIManager.popupCanvas, false);

        // The computed tooltip position is pushed sideways by popupMargin along x only.
        Vector2 tooltipOffset = UIHelpers.CalculateTooltipPosition((RectTransform)transform, tooltipTransform, false) + new Vector2(popupMargin, 0);

        IngredientPopup popup = _popup.GetComponent<IngredientPopup>();
        popup.Show(_data.ingredientData, tooltipOffset);
    }

    private void HideHoverPopup()
    {
        if (_popup != null)
        {
            // The popup came from Addressables, so it is released through Addressables. Nulling
            // the field makes later hide calls no-ops.
            Addressables.ReleaseInstance(_popup);
            _popup = null;
        }
    }
}
