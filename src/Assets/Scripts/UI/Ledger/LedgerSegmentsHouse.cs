/*
 * Displays one house's column in the segments hover: its rank, name, sigil and the text of its
 * potion list. Hide resets the slot to Id -1 and empty text. AddPotions only appends, so Hide must
 * run before a slot is filled again. IsEmpty tells whether anything was written after the last
 * reset.
 */
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class LedgerSegmentsHouse : MonoBehaviour
{
    public int Id;
    public TextMeshProUGUI titleText;
    public TextMeshProUGUI indexText;
    public TextMeshProUGUI potionsText;
    public Image houseSigil;

    /// <summary>
    /// True when neither a title nor any potion text has been written since the last reset.
    /// </summary>
    public bool IsEmpty()
    {
        return titleText.text == "" && potionsText.text == "";
    }

    public string GetTitle()
    {
        return titleText.text;
    }

    public void SetTitle(string index, string title)
    {
        indexText.SetText(index + ".");
        titleText.SetText(title);
    }

    public void AddPotions(string potions)
    {
        potionsText.text += potions;
    }

    public void SetSigil(Sprite sigil, Color color)
    {
        // Slots holding Id -1 keep their sigil hidden even when a sprite is assigned.
        houseSigil.gameObject.SetActive(Id != -1);
        // A missing sigil falls back to the configured default sprite and color.
        if(sigil == null)
        {
            houseSigil.sprite = GameManager.Config.sigils.defaultSprite;
            houseSigil.color = GameManager.Config.sigils.defaultColor;
            return;
        }

        houseSigil.sprite = sigil;
        houseSigil.color = color;
    }

    public void Hide()
    {
        Id = -1;
        indexText.SetText("");
        titleText.SetText("");
        potionsText.SetText("");
        houseSigil.gameObject.SetActive(false);
    }
}
