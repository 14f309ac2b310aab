/*
 * Sets up one colour swatch toggle in the house banner palette. It joins the given toggle group,
 * tints both images and the pressed state with the colour, uses a darker shade for highlight, and
 * points the tooltip at the "Colors/" entry for the name in the "Strings" table.
 */
using UnityEngine;
using UnityEngine.Localization;
using UnityEngine.Localization.Tables;
using UnityEngine.UI;

public class HouseBannerToggle : MonoBehaviour
{
    public Toggle toggle;
    public Image normal;
    public Image active;
    public Tooltip tooltip;

    public void Initialize(Color color, string tooltipName, ToggleGroup group)
    {
        toggle.group = group;
        ColorBlock colorBlock = toggle.colors;
        colorBlock.highlightedColor = DarkenColor(color, 0.25f);
        colorBlock.pressedColor = color;
        normal.color = color;
        active.color = color;
        toggle.colors = colorBlock;
        LocalizedString tooltipText = new LocalizedString();
        tooltipText.TableReference = "Strings";
        tooltipText.TableEntryReference = "Colors/" + tooltipName;
        tooltip.localizedString = tooltipText;
    }

    Color DarkenColor(Color color, float value)
    {
        // Subtracts the value from each of r, g and b, and the new colour gets full alpha; for
        // example, (0.8, 0.6, 0.4) with 0.25 becomes (0.55, 0.35, 0.15, 1).
        return new Color(color.r - value, color.g - value, color.b - value);
    }
}
