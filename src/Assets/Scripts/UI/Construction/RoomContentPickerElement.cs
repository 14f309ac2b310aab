/*
 * One entry in the construction content picker. It shows an icon, a title, an optional price and
 * warning, and arrows for cycling variants, and it reports clicks, variant changes and hover
 * through callbacks that all carry its index. The owner calls SetContent to fill it, which loads
 * sprite-swap icons from the construction icon atlas. SetIcon instead shows a given sprite over a
 * background tinted with a colour block. When the tutorial is running, a click whose displayed
 * title matches the name a step expects also advances that step before the click is reported.
 */
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.U2D;
using System;
using TMPro;
using UnityEngine.EventSystems;
using PixelCrushers;

public class RoomContentPickerElement : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler
{
    public Image iconBg;
    public Image icon;
    public TextMeshProUGUI title;
    public TextMeshProUGUI price;

    public GameObject warningIcon;
    public Tooltip warningIconTooltip;

    public Button previousVariantButton;
    public Button nextVariantButton;

    // Used when a room style is selected (e.g. a cool iconBg sprite is used or whatever)
    [Header("Room style transition")] public ColorBlock iconBgColorBlock;
    /// <summary>
    /// Callbacks receive the element's index. OnVariantChanged also gets the new variant index, and
    /// OnTooltipHover gets true on enter and false on exit.
    /// </summary>
    public System.Action<int> OnClick;
    public System.Action<int, int> OnVariantChanged;
    public System.Action<int, bool> OnTooltipHover;

    int _index;
    int _variantIndex;
    /// <summary>
    /// Number of variants. OnChangeVariant wraps within it, and OnPointerEnter shows the arrows
    /// only when it is above zero.
    /// </summary>
    int _numVariants;
    /// <summary>
    /// Sprites loaded by LoadIcons; UnloadIcons destroys them when the element is destroyed.
    /// </summary>
    Sprite _normalIcon;
    Sprite _hoverIcon;
    Sprite _onclickIcon;

    // index is a unique id for the construction to build when selected
    // previewIconPath = the component's "Icon Path" field in the inspector
    public void SetContent(int index, int variantIndex, int numVariants, string previewIconPath, string _title, string _price, string tooltipText)
    {
        _index = index;
        _variantIndex = variantIndex;
        _numVariants = numVariants;

        // An empty icon path skips icon loading. A path with none of its three sprites in the
        // atlas only logs an error, and the element is still filled.
        if (!string.IsNullOrEmpty(previewIconPath) && !LoadIcons(previewIconPath))
        {
            Debug.LogError("Missing construction icons, base name: " + previewIconPath);
        }

        title.text = _title;
        // An empty price hides the price label.
        if (string.IsNullOrEmpty(_price))
        {
            price.gameObject.SetActive(false);
        }
        else
        {
            price.text = _price;
        }

        GetComponent<Tooltip>().SetText(tooltipText, null, TMPro.TextAlignmentOptions.Center);
    }

    public bool LoadIcons(string iconPath)
    {
        SpriteAtlas atlas = GameManager.AssetManager.GetAsset<SpriteAtlas>("_ConstructionIconAtlas");
        // Each state has its own sprite, named by the path plus -normal, -hover or -onclick. If
        // the atlas asset is missing, the ?. calls leave all three null.
        _normalIcon = atlas?.GetSprite(iconPath + "-normal");
        _hoverIcon = atlas?.GetSprite(iconPath + "-hover");
        _onclickIcon = atlas?.GetSprite(iconPath + "-onclick");

        Button self = GetComponent<Button>();
        // The button switches to sprite swap on the icon: selected uses the normal sprite,
        // highlighted uses the hover one, and pressed uses the onclick one.
        self.transition = Selectable.Transition.SpriteSwap;
        self.targetGraphic = icon;
        SpriteState spriteState = self.spriteState;
        spriteState.selectedSprite = _normalIcon;
        spriteState.highlightedSprite = _hoverIcon;
        spriteState.pressedSprite = _onclickIcon;
        self.spriteState = spriteState;

        // The background is hidden in this mode; SetIcon shows it again.
        iconBg.gameObject.SetActive(false);

        icon.enabled = false;
        icon.sprite = _normalIcon;
        icon.enabled = true;

        // True when at least one of the three sprites was found.
        return _normalIcon != null || _hoverIcon != null || _onclickIcon != null;
    }

    void OnDestroy()
    {
        UnloadIcons();
    }

    /// <summary>
    /// SpriteAtlas.GetSprite returns a copy, so the sprites loaded by LoadIcons are destroyed along
    /// with the element.
    /// </summary>
    void UnloadIcons()
    {
        if (_normalIcon != null)
        {
            Destroy(_normalIcon);
        }

        if (_hoverIcon != null)
        {
            Destroy(_hoverIcon);
        }

        if (_onclickIcon != null)
        {
            Destroy(_onclickIcon);
        }
    }

    public void SetIcon(Sprite icon_)
    {
        icon.enabled = false;
        icon.sprite = icon_;
        icon.enabled = true;
        // Sprites given here are not kept in the icon fields, so UnloadIcons leaves them alone.
        // The button now tints the background with iconBgColorBlock instead of swapping icon
        // sprites.
        iconBg.gameObject.SetActive(true);
        Button self = GetComponent<Button>();
        self.transition = Selectable.Transition.ColorTint;
        self.targetGraphic = iconBg;
        self.colors = iconBgColorBlock;
    }

    public void SetWarningTooltip(string text)
    {
        // Null or empty text hides the warning icon.
        if (!string.IsNullOrEmpty(text))
        {
            warningIcon.SetActive(true);
            warningIconTooltip.SetText(text, null, TMPro.TextAlignmentOptions.Left);
        }
        else
        {
            warningIcon.SetActive(false);
        }
    }

    public void OnButtonClick()
    {
        #region Tutorial
        // Each tutorial step is matched by module and bark id, then by comparing this element's
        // displayed title with a localized name, so it relies on SetContent having set the
        // localized title. A match sets the bark's graphic state to 3 and unpauses the tutorial.
        if (GameManager.Tutorial.IsTutorialEnabled(true, true))
        {
            if (GameManager.Tutorial.CurrentModule.module.id == "TM_03A")
            {
                if (GameManager.Tutorial.CurrentBark.bark.id == "TB_03A.1")
                {
                    string title = Localize.GetText("Equipment_Cooker/Name");
                    if (this.title.text == title)
                    {
                        GameManager.Tutorial.SetBarkGraphicState("TB_03A.1", 3, -1, -1);
                        GameManager.Tutorial.Unpause();
                    }
                }
            }
            else if (GameManager.Tutorial.CurrentModule.module.id == "TM_04A")
            {
                if (GameManager.Tutorial.CurrentBark.bark.id == "TB_04A.1")
                {
                    string title = Localize.GetText("Storage_Pallet_Size_4/Name");
                    if (this.title.text == title)
                    {
                        GameManager.Tutorial.SetBarkGraphicState("TB_04A.1", 3, -1, -1);
                        GameManager.Tutorial.Unpause();
                    }
                }
            }
            else if (GameManager.Tutorial.CurrentModule.module.id == "TM_04B")
            {
                if (GameManager.Tutorial.CurrentBark.bark.id == "TB_04B.4")
                {
                    string title = Localize.GetText("Equipment_PlantBox/Name");
                    if (this.title.text == title)
                    {
                        GameManager.Tutorial.SetBarkGraphicState("TB_04B.4", 3, -1, -1);
                        GameManager.Tutorial.Unpause();
                    }
                    else
                    {
                        // In this step, either the plant box name or the mushroom box name passes.
                        title = Localize.GetText("Equipment_MushroomBox/Name");
                        if (this.title.text == title)
                        {
                            GameManager.Tutorial.SetBarkGraphicState("TB_04B.4", 3, -1, -1);
                            GameManager.Tutorial.Unpause();
                        }
                    }
                }
            }
            else if (GameManager.Tutorial.CurrentModule.module.id == "TM_05A")
            {
                if (GameManager.Tutorial.CurrentBark.bark.id == "TB_05A.1")
                {
                    // Here, as in TM_10A, the graphic state is set on any click during the bark,
                    // but only the matching title unpauses.
                    GameManager.Tutorial.SetBarkGraphicState("TB_05A.1", 3, -1, -1);
                    string title = Localize.GetText("RoomStyle/Chamber");
                    if (this.title.text == title)
                    {
                        GameManager.Tutorial.Unpause();
                    }
                }
            }
            else if (GameManager.Tutorial.CurrentModule.module.id == "TM_10A")
            {
                if (GameManager.Tutorial.CurrentBark.bark.id == "TB_10A.1")
                {
                    GameManager.Tutorial.SetBarkGraphicState("TB_10A.1", 3, -1, -1);
                    string title = Localize.GetText("Alchemy_LaboratoryKit/Name");
                    if (this.title.text == title)
                    {
                        GameManager.Tutorial.Unpause();
                    }
                }
            }

            // This check is a separate if rather than part of the chain. Because it needs a
            // different module id, it cannot match together with the branches above.
            if (GameManager.Tutorial.CurrentModule.module.id == "TM_11A")
            {
                if (GameManager.Tutorial.CurrentBark.bark.id == "TB_11A.1")
                {
                    string title = Localize.GetText("Marketing_Desk/Name");
                    if (this.title.text == title)
                    {
                        GameManager.Tutorial.SetBarkGraphicState("TB_11A.1", 3, -1, -1);
                        GameManager.Tutorial.Unpause();
                    }
                }
            }
        }
        #endregion
        // The sound and OnClick run on every click, whether or not the tutorial reacted.
        AudioManager.PlayAudio("ui_construction_menu_select_for_construction", gameObject);
        OnClick?.Invoke(_index);
    }

    public void OnChangeVariant(int direction)
    {
        // A step past either end jumps to the opposite end rather than wrapping by modulo: with 3
        // variants, 2 + 1 gives 0 and 0 - 1 gives 2.
        _variantIndex += direction;
        if (_variantIndex < 0)
        {
            _variantIndex = _numVariants - 1;
        }
        else if (_variantIndex >= _numVariants)
        {
            _variantIndex = 0;
        }

        OnVariantChanged?.Invoke(_index, _variantIndex);
    }

    public void OnPointerEnter(PointerEventData data)
    {
        AudioManager.PlayAudio("ui_construction_menu_hover_inside", gameObject);

        // The arrows appear on hover only when there are variants; exit always hides them.
        if (_numVariants > 0)
        {
            previousVariantButton.gameObject.SetActive(true);
            nextVariantButton.gameObject.SetActive(true);
        }

        OnTooltipHover?.Invoke(_index, true);
    }

    public void OnPointerExit(PointerEventData data)
    {
        previousVariantButton.gameObject.SetActive(false);
        nextVariantButton.gameObject.SetActive(false);

        OnTooltipHover?.Invoke(_index, false);
    }
}
