/*
 * Swaps a TextMeshPro label's font while the pointer hovers over this object and restores it on
 * exit.
 */
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;

public class ChangeFontOnHover : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler
{
    public TextMeshProUGUI textObject;
    /// <summary>
    /// A non-empty style name takes precedence: the font then comes from Localize.GetFont, and
    /// otherwise newFont is used.
    /// </summary>
    public string newFontStyle;
    public TMP_FontAsset newFont;
    private TMP_FontAsset oldFont;

    private void OnEnable()
    {
        // Falls back to a label on this GameObject when none is assigned.
        if (textObject == null)
        {
            textObject = GetComponent<TextMeshProUGUI>();
        }
    }
    
    public void OnPointerEnter(PointerEventData eventData)
    {
        if (textObject != null)
        {
            // Saved on every enter, so exit restores whatever font was shown before the hover.
            oldFont = textObject.font;
            if (!string.IsNullOrEmpty(newFontStyle) )
            {
                textObject.font = Localize.GetFont(newFontStyle);
            }
            else
            {
                textObject.font = newFont;
            }
            
        }
        
    }
    
    public void OnPointerExit(PointerEventData eventData)
    {
        if (textObject != null)
        {
            textObject.font = oldFont;
        }
    }
}
