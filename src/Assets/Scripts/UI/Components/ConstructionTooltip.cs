/*
 * Shows a construction control hint holding one to three tips. Each tip is rendered as a
 * TextMeshPro sprite icon followed by localized text. SetTooltip picks the background sprite and
 * height from the number of tips and lays them out with rich text tags. Awake fills the icon map,
 * so it must run before GetTipText is used.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using TMPro;

public class ConstructionTooltip : MonoBehaviour
{
    public enum TooltipType
    {
        None,
        Move,
        Place,
        CantPlace,
        Rotate,
        Cancel,
        BrowseStyles
    }

    public TextMeshProUGUI tooltipText;
    public Sprite smallSprite;
    public Sprite bigSprite;

    /// <summary>
    /// Maps each tip type to a sprite name in the TextMeshPro sprite asset. GetTipText builds the
    /// BrowseStyles icons itself and doesn't read that entry.
    /// </summary>
    private Dictionary<TooltipType, string> _tooltipIcons;

    private Image _image;

    void Awake()
    {
        _image = GetComponent<Image>();

        _tooltipIcons = new Dictionary<TooltipType, string>()
        {
            { TooltipType.None, "" },
            { TooltipType.Move, "LMB" },
            { TooltipType.Place, "LMB" },
            { TooltipType.CantPlace, "No" },
            { TooltipType.Rotate, "Rotate" },
            { TooltipType.Cancel, "RMB" },
            { TooltipType.BrowseStyles, "" },
        };
    }

    public void SetTooltip(params TooltipType[] tips)
    {
        // An empty call hides the tooltip. Four or more tips show it but leave the previous text
        // and size in place.
        if(tips.Length == 0)
        {
            gameObject.SetActive(false);
            return;
        }

        var rect = (RectTransform)transform;

        gameObject.SetActive(true);

        if(tips.Length == 1)
        {
            _image.sprite = smallSprite;
            rect.sizeDelta = new Vector2(rect.sizeDelta.x, 64);
            tooltipText.text = $"<align=center>{GetTipText(tips[0])}";
        }
        else if(tips.Length == 2)
        {
            _image.sprite = smallSprite;
            rect.sizeDelta = new Vector2(rect.sizeDelta.x, 64);
            var left = GetTipText(tips[0]);
            var right = GetTipText(tips[1]);
            // line-height 0 keeps the next line on the same row, so the left tip fills the left
            // half and the right tip aligns right.
            tooltipText.text = $"<line-height=0><width=50%>{left}</width>\n<align=right>{right}";
        }
        else if(tips.Length == 3)
        {
            _image.sprite = bigSprite;
            rect.sizeDelta = new Vector2(rect.sizeDelta.x, 128);
            var left = GetTipText(tips[0]);
            var right = GetTipText(tips[1]);
            var middle = GetTipText(tips[2]);
            // tips[2] goes on the top row and the first two share the second row, which is why the
            // taller 128 sprite is used.
            tooltipText.text = $"<align=center>{middle}</align>\n<line-height=0><width=50%>{left}</width>\n<align=right>{right}";
        }
    }

    private string GetTipText(TooltipType tip)
    {
        // Cancel uses the shared "UI/Cancel" key. Every other tip uses "UI/Construction/" plus its
        // enum name, for example "UI/Construction/Rotate".
        var text = Localize.GetText(tip == TooltipType.Cancel ? "UI/Cancel" : "UI/Construction/" + tip.ToString());

        if(tip == TooltipType.BrowseStyles)
        {
            return $"<sprite name=\"Key_Z\"><sprite name=\"Key_X\">{text}";
        }
        else
        {
            var icon = _tooltipIcons[tip];
            return $"<sprite name=\"{icon}\">{text}";
        }
    }
}
