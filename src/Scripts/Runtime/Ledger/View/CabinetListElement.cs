/*
 * A ledger cabinet list row that switches its button on or off, sets its tooltip, and on hover
 * shows a potion detail popup for PotionId. The popup is created on pointer enter and kept in
 * _hover. It is destroyed on pointer exit or when the row is disabled, so each row shows at most
 * one popup.
 */
using System;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

public class CabinetListElement : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler
{
    public Guid PotionId { get; set; }

    private LedgerProductsHover _hover;
    
    public Button button;
    public Image image;
    public TextMeshProUGUI productName;
    public TextMeshProUGUI detailsText;
    public GameObject hoverPrefab;
    public bool showPotionHover;
    
    private void OnDisable()
    {
        if (_hover != null)
        {
            Destroy(_hover.gameObject);
            _hover = null;
        }
    }

    public void SetEnabled(bool enabled)
    {
        button.interactable = enabled;
    }

    public void SetTooltip(string text)
    {
        // Needs a Tooltip component on the same GameObject.
        GetComponent<Tooltip>().SetText(text);
    }

    public void OnPointerEnter(PointerEventData data)
    {
        // The _hover check stops a second enter from stacking popups. An empty PotionId means
        // there is no potion to look up.
        if (showPotionHover && PotionId != Guid.Empty && _hover == null)
        {
            _hover = Instantiate(hoverPrefab).GetComponent<LedgerProductsHover>();
            var entry = GameManager.UIManager.ledgerPanel.productsPanel.GetPotion(PotionId);

            var hoverRT = (RectTransform)_hover.transform;
            var canvas = transform.root.GetComponentInChildren<Canvas>();
            hoverRT.SetParent(canvas.transform, false);

            _hover.Initialize(entry, (RectTransform)transform, -4f);
        }
    }

    public void OnPointerExit(PointerEventData data)
    {
        if (_hover != null)
        {
            Destroy(_hover.gameObject);
            _hover = null;
        }
    }

}
