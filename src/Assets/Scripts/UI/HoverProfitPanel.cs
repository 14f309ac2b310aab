/*
 * Builds a tooltip that lists revenue or profit lines. Each Show destroys the rows from earlier
 * calls and creates one row per content item, or one localized "nothing" row for an empty list. It
 * then rebuilds the layout and places the panel beside the anchor, offset by the popup margin.
 * Show never activates the game object, and Hide releases the instance through Addressables.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.UI;
using TMPro;

public class HoverProfitPanel : MonoBehaviour, IHideable
{
    public TextMeshProUGUI titleText;
    public GameObject profitListElementPrefab;

    /// <summary>
    /// Rows that Show created, kept so that the next Show can destroy them.
    /// </summary>
    List<GameObject> _elements = new List<GameObject>();
    
    public bool IsVisible { get; set; }

    public void Show(string title, List<RevenuesProfitListContent> content, RectTransform anchorRT)
    {
        IsVisible = true;
        
        titleText.SetText(title);

        foreach (var item in _elements)
        {
            Destroy(item);
        }

        // An empty list still gets one row, so the tooltip never shows only its title.
        if (content.Count == 0)
        {
            RevenuesProfitListElement element = Instantiate(profitListElementPrefab, Vector3.zero, Quaternion.identity, transform).GetComponent<RevenuesProfitListElement>();
            element.Initialize(Localize.GetText("Ledger/Nothing"), false);
            _elements.Add(element.gameObject);
        }
        else
        {
            for (int i = 0; i < content.Count; i++)
            {
                RevenuesProfitListElement element = Instantiate(profitListElementPrefab, Vector3.zero, Quaternion.identity, transform).GetComponent<RevenuesProfitListElement>();
                // isTitle is passed through so that each row can style heading lines differently
                // from value lines.
                element.Initialize(content[i].text, content[i].isTitle);
                _elements.Add(element.gameObject);
            }
        }
        
        RectTransform rt = (RectTransform)transform;
        // The layout is rebuilt after the rows are added so that the size used for positioning
        // includes them.
        LayoutRebuilder.ForceRebuildLayoutImmediate((RectTransform)transform);
        
        if (anchorRT != null)
            rt.anchoredPosition = UIHelpers.CalculateTooltipPosition(anchorRT, rt) + new Vector2(GameManager.UIManager.ledgerPanel.popupManager.popupMargin, 0f);
    }
    
    public void Hide()
    {
        Addressables.ReleaseInstance(gameObject);
    }
}
