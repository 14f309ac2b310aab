/*
 * Shows an on/off state through a Button's image and sprite states, and switches an assigned text
 * between bold and regular fonts. It registers no click handler itself, so callers must use Toggle
 * or SetState.
 */
using UnityEngine;
using UnityEngine.UI;
using TMPro;

public class ToggleSwapButton : MonoBehaviour
{
    public bool IsOn { get; private set; }
    public Sprite offSprite;
    public Sprite onSprite;
    public bool useHoverSprites;
    public Sprite offHoverSprite;
    public Sprite onHoverSprite;
    public TextMeshProUGUI text;

    public void Toggle()
    {
        SetState(!IsOn);
    }

    public void SetState(bool isOn)
    {
        IsOn = isOn;
        var button = GetComponent<Button>();
        if (button != null)
        {
            // Skipped when both sprites are null. If only one sprite is set, the other state
            // assigns null to the image.
            if (onSprite != null || offSprite != null)
            {
                button.image.sprite = isOn ? onSprite : offSprite;
                SpriteState spriteState = button.spriteState;
                spriteState.selectedSprite = isOn ? onSprite : offSprite;
                if(useHoverSprites)
                {
                    spriteState.highlightedSprite = isOn ? onHoverSprite : offHoverSprite;
                }
                button.spriteState = spriteState;
            }

        }
        if (text != null)
        {
            text.font = isOn ? Localize.GetFont("Default Bold") : Localize.GetFont("Default");
        }
    }
}
