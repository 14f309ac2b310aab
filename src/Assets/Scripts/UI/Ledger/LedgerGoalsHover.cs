/*
 * Hover text box for ledger goals: Initialize sets the text and activates the object, and Hide
 * releases the object through Addressables.
 */
using Galaxy;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.Localization.Settings;
using TMPro;
using DG.Tweening;

public class LedgerGoalsHover : MonoBehaviour, IHideable
{
    public TextMeshProUGUI content;
    public bool IsVisible { get; set; }
    public void Initialize(string content_)
    {
        // An empty string clears the text without activating the object.
        if (content_ == "")
        {
            this.content.SetText("");
            return;
        }
        
        this.content.SetText(content_);
        this.gameObject.SetActive(true);
    }

    public void Hide()
    {
        Addressables.ReleaseInstance(gameObject);
    }
}
