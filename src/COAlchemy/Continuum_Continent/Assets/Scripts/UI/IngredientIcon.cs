/*
 * Displays one ingredient as a group background with up to four effect icons, arranged by the
 * ingredient's split so only the quadrants it occupies are shown. SetIngredient does one-time
 * setup on its first call, then chooses the background, refreshes icon sprites and tooltips
 * through UpdateIcons, and repositions the background. Pointer enter and exit swap the hover
 * background, raise HoverOn and HoverOff for listeners, and create or remove a popup. A per-frame
 * coroutine drives that popup until HidePopup clears the pointed flag. Highlight states are stored
 * per icon index and appear only on the next UpdateIcons.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

public class IngredientIcon : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler
{
    public GridLayoutGroup layout = default!;
    public Image background = default!;
    public Image[] effectIcons = default!;
    public GameObject tooltip = default!;
    public TextMeshProUGUI tooltipText = default!;
    public int splitOffset;
    public bool enableHoverState;

    /// <summary>
    /// Guards the one-time setup in SetIngredient.
    /// </summary>
    private bool _isInitialized;
    /// <summary>
    /// Base size used to lay out the split background; it is measured on the first SetIngredient
    /// unless Size was assigned earlier.
    /// </summary>
    private Vector2 _originalSize;
    private Ingredient _ingredient;
    private bool _ingredientTipsEnabled;
    private bool _overrideSize;
    private Vector2 _previousSize;
    private IngredientSplit _split;
    /// <summary>
    /// One state per effect icon index 0–3, allocated on the first SetIngredient, so SetHighlight,
    /// ClearHighlight and UpdateIcons need that call first.
    /// </summary>
    private PotionIconState[] _highlightStates = default!;
    private Guid _groupId;
    /// <summary>
    /// State passed to the last SetIngredient, restored when the pointer leaves.
    /// </summary>
    private IngredientGroupIconState _iconState;
    public Action<IngredientIcon>? HoverOn;
    public Action<IngredientIcon>? HoverOff;

    public GameObject popupPrefab = default!;
    public GameObject unlockPopupPrefab = default!;
    private IIngredientIconPopup? _popup;
    private bool _isPointed;
    /// <summary>
    /// When set, the popup uses the unlock prefab if the ingredient has anything new to unlock.
    /// </summary>
    private bool _useUnlockTooltip;
    private bool _tooltipEnabled = true;

    public Ingredient Ingredient
    {
        get { return _ingredient; }
        set { SetIngredient(value); }
    }

    /// <summary>
    /// Setting Size also resizes the RectTransform and marks it as overridden, so the first
    /// SetIngredient keeps this value instead of measuring.
    /// </summary>
    public Vector2 Size
    {
        get { return _originalSize; }
        set
        {
            _originalSize = value;
            ((RectTransform)transform).sizeDelta = _originalSize;
            _overrideSize = true;
        }
    }

    public void SetRaycast(bool enabled)
    {
        background.raycastTarget = enabled;

        foreach (Image icon in effectIcons)
        {
            icon.raycastTarget = enabled;
        }
    }

    public void EnableTooltip(bool enable) => _tooltipEnabled = enable;

    public void EnableUnlockTooltip(bool enable)
    {
        _tooltipEnabled = enable;
        _useUnlockTooltip = enable;
    }

    public void EnableIngredientTooltips(bool enable) => _ingredientTipsEnabled = enable;

    /// <summary>
    /// Only stores the state; iconIndex must be 0–3, and the change shows after UpdateIcons.
    /// </summary>
    public void SetHighlight(int iconIndex, PotionIconState state)
    {
        _highlightStates[iconIndex] = state;
    }

    public void ClearHighlight(PotionIconState state = PotionIconState.Normal)
    {
        for(int i = 0; i < 4; i++)
        {
            _highlightStates[i] = state;
        }
    }

    /// <summary>
    /// Needs at least four effects from GetEffects and four images in effectIcons. Each icon gets
    /// the registry sprite for its effect and highlight state. Where an icon has a Tooltip, it is
    /// enabled by _ingredientTipsEnabled and reads "name: tip" with placeholders filled, or just
    /// the name.
    /// </summary>
    public void UpdateIcons()
    {
        PotionEffect[] effects = _ingredient.GetEffects(false);
        for (int i = 0; i < 4; i++)
        {
            effectIcons[i].sprite = GameManager.UIManager.IconRegistry.GetPotionEffectIcon(effects[i], _highlightStates[i]);

            //Update tooltips
            Tooltip? tooltip = effectIcons[i].GetComponent<Tooltip>();
            if (tooltip != null)
            {
                tooltip.enabled = _ingredientTipsEnabled;

                string name = effects[i].GetLocalizedName();
                string? tip = effects[i].GetLocalizedTooltip();
                if (tip != null)
                {
                    tip = SetTooltipValues(tip);

                    string colon = Localize.GetColon();
                    tooltip.SetText($"{name}{colon} {tip}", null, TextAlignmentOptions.Left);
                }
                else
                {
                    tooltip.SetText(name ?? "");
                }
            }
        }
    }

    /// <summary>
    /// Lazily yields the active icon indexes, which SetIngredient sets by split; it reads the state
    /// at enumeration time, not at call time.
    /// </summary>
    public IEnumerable<int> GetActiveIconIndexes()
    {
        for (int i = 0; i < 4; i++)
        {
            if (effectIcons[i].gameObject.activeSelf)
            {
                yield return i;
            }
        }
    }

    /// <summary>
    /// Fills numeric placeholders from the alchemy config, formatted to at most two decimals;
    /// potency adds the flat Optimizer trait modifier to the stimulant strength. Example: 1.5 plus
    /// 0.25 gives "1.75", while 2.0 alone gives "2".
    /// </summary>
    private string SetTooltipValues(string tip)
    {
        WorkerTraits.GetTotalValues(WorkerTrait.Optimizer, out float fluxModifierFlat, out float fluxModifierPercent);
        float potencyValue = GameManager.Config.alchemy.stimulantStrength + fluxModifierFlat;
        tip = tip.Replace("{PotencyValue}", potencyValue.ToString("0.##"));
        tip = tip.Replace("{ImpurityPenalty}", GameManager.Config.alchemy.impurityStrength.ToString("0.##"));
        tip = tip.Replace("{ToxinBonus}", GameManager.Config.alchemy.toxicityPotencyBonus.ToString("0.##"));
        tip = tip.Replace("{CatalystMultiplier}", GameManager.Config.alchemy.catalystMultiplier.ToString("0.##"));
        tip = tip.Replace("{CatalystValue}", GameManager.Config.alchemy.catalystStrength.ToString("0.##"));

        return tip;
    }

    /// <summary>
    /// The background layout works in local units, dividing _originalSize by localScale. Icons map
    /// to quadrants: 0 top-left, 1 top-right, 2 bottom-left, 3 bottom-right. Example for Top with a
    /// 64-unit height: the background is moved to y=16 and gets a sizeDelta.y of -32, so it covers
    /// the upper half, and only icons 0 and 1 stay active.
    /// </summary>
    public void SetIngredient(Ingredient ingredient, IngredientGroupIconState state = IngredientGroupIconState.Normal)
    {
        if (!_isInitialized)
        {
            _highlightStates = new PotionIconState[4];
            ClearHighlight();

            if (!_overrideSize)
            {
                _originalSize = UIHelpers.GetRectTransformSize((RectTransform)transform);
            }

            _isInitialized = true;
        }

        _ingredient = ingredient;

        // The record's group id is kept for every later background lookup, including the hover
        // swaps.
        Database.Ingredient itemRec = Database.GetItem<Database.Ingredient>(_ingredient.Id);
        _groupId = itemRec.GroupId;

        IngredientSplit split = _ingredient.GetSplit();
        background.sprite = GameManager.UIManager.IconRegistry.GetIngredientGroupBackground(_groupId, split, state);

        _iconState = state;

        UpdateIcons();

        RectTransform childRect = (RectTransform)background.transform;
        Vector2 size = _originalSize / ((RectTransform)transform).localScale;
        switch (split)
        {
            case IngredientSplit.Top:
                childRect.anchoredPosition = new Vector2(0f, size.y / 4);
                childRect.sizeDelta = new Vector2(0, -size.y / 2);
                effectIcons[0].gameObject.SetActive(true);
                effectIcons[1].gameObject.SetActive(true);
                effectIcons[2].gameObject.SetActive(false);
                effectIcons[3].gameObject.SetActive(false);
                break;

            case IngredientSplit.Bottom:
                childRect.anchoredPosition = new Vector2(0f, -size.y / 4);
                childRect.sizeDelta = new Vector2(0, -size.y / 2);
                effectIcons[0].gameObject.SetActive(false);
                effectIcons[1].gameObject.SetActive(false);
                effectIcons[2].gameObject.SetActive(true);
                effectIcons[3].gameObject.SetActive(true);
                break;

            case IngredientSplit.Left:
                childRect.anchoredPosition = new Vector2(-size.x / 4, 0f);
                childRect.sizeDelta = new Vector2(-size.x / 2, 0);
                effectIcons[0].gameObject.SetActive(true);
                effectIcons[1].gameObject.SetActive(false);
                effectIcons[2].gameObject.SetActive(true);
                effectIcons[3].gameObject.SetActive(false);
                break;

            case IngredientSplit.Right:
                childRect.anchoredPosition = new Vector2(size.x / 4, 0f);
                childRect.sizeDelta = new Vector2(-size.x / 2, 0);
                effectIcons[0].gameObject.SetActive(false);
                effectIcons[1].gameObject.SetActive(true);
                effectIcons[2].gameObject.SetActive(false);
                effectIcons[3].gameObject.SetActive(true);
                break;

            default: //Top-Right + None (Full)
                childRect.anchoredPosition = Vector2.zero;
                childRect.sizeDelta = Vector2.zero;
                foreach (Image icon in effectIcons)
                {
                    icon.gameObject.SetActive(true);
                }
                break;
        }

        // The optional collider component is refreshed after the layout change.
        AlchemyIngredientIconCollider? collider = GetComponent<AlchemyIngredientIconCollider>();
        if(collider != null)
        {
            collider.UpdateCollider();
        }
    }

    private void UpdateLayout(IngredientSplit split = IngredientSplit.None)
    {
        Vector2 size = UIHelpers.GetRectTransformSize((RectTransform)transform);
        _split = split;

        float borderX = size.x * 0.35f;
        float borderY = size.y * 0.35f;

        float columns = split == IngredientSplit.Left || split == IngredientSplit.Right ? 1 : 2;

        float rows = split switch
        {
            IngredientSplit.Top or IngredientSplit.Bottom => 1,
            _ => 2
        };

        layout.cellSize = new Vector2((size.x - borderX) / columns, (size.y - borderY) / rows);
        layout.spacing = new Vector2((int)(borderX / 3) - 2, (int)(borderY / 3) - 2);

        int offsetPadX = (int)((borderX - layout.spacing.x) / 2 - 1);
        int offsetPadY = (int)((borderY - layout.spacing.y) / 2 - 1);

        layout.padding = new RectOffset(offsetPadX, offsetPadX, offsetPadY, offsetPadY);
    }

    /// <summary>
    /// Entirely ignored while info mode is on. The popup starts only when tooltips are enabled and
    /// nothing is being dragged in the alchemy view.
    /// </summary>
    public void OnPointerEnter(PointerEventData data)
    {
        if (GameManager.InfoMode.InfoModeActive)
        {
            return;
        }

        HoverOn?.Invoke(this);
        if (_tooltipEnabled && !GameManager.UIManager.alchemyView.IsDragging)
        {
            StartCoroutine(ShowPopup());
        }

        if (enableHoverState)
        {
            background.sprite = GameManager.UIManager.IconRegistry.GetIngredientGroupBackground(_groupId, Ingredient.GetSplit(), IngredientGroupIconState.Hover);
        }
    }

    /// <summary>
    /// Exit runs even in info mode: it hides the tooltip object, restores the background state
    /// saved by SetIngredient and ends the popup loop.
    /// </summary>
    public void OnPointerExit(PointerEventData data)
    {
        HoverOff?.Invoke(this);
        tooltip.SetActive(false);

        if (enableHoverState)
        {
            background.sprite = GameManager.UIManager.IconRegistry.GetIngredientGroupBackground(_groupId, Ingredient.GetSplit(), _iconState);
        }

        HidePopup();
    }

    /// <summary>
    /// Disabling the icon also ends and removes any popup.
    /// </summary>
    private void OnDisable()
    {
        HidePopup();
    }

    /// <summary>
    /// Picks the unlock prefab only when unlock tooltips are on and the ingredient has new
    /// processes or effects. The popup is parented to the icon without keeping its world position,
    /// and then shown to the icon's right. Its scale is then divided by the target canvas's scale
    /// to cancel that scale.
    /// </summary>
    private IEnumerator ShowPopup()
    {
        _isPointed = true;

        GameObject popupGameObject;
        if (_useUnlockTooltip)
        {
            Ingredient.GetNewUnlocks(Database.GetItem<Database.Ingredient>(_ingredient.Id), out List<Guid> newProcesses, out List<PotionEffect> newEffects);
            if (newProcesses.Count > 0 || newEffects.Count > 0)
            {
                popupGameObject = Instantiate(unlockPopupPrefab);
            }
            else
            {
                popupGameObject = Instantiate(popupPrefab);
            }
        }
        else
        {
            popupGameObject = Instantiate(popupPrefab);
        }


        Vector3 originalScale = popupGameObject.transform.localScale;

        popupGameObject.transform.SetParent(transform, false);
        _popup = popupGameObject.GetComponent<IIngredientIconPopup>();

        if (_popup is not null)
        {
            IngredientIconFullHover hover = GetComponent<IngredientIconFullHover>();
            bool fullHoverEnabled = hover != null && hover.enabled;

            RectTransform iconRectTransform = (RectTransform)transform;
            // Starts at half the icon width plus 8 and grows by another half width unless
            // CutCopper is set and no full-hover copy is active. Example: a 64-wide icon gives 40
            // or 72.
            Vector3 offset = new Vector3(iconRectTransform.sizeDelta.x / 2 + 8f, 0f, 0f);

            if (!_ingredient.Processes.IsSet((int)IngredientProcessResult.CutCopper) || fullHoverEnabled)
            {
                offset.x += iconRectTransform.sizeDelta.x / 2;
            }

            // Uses the alchemy view while it is visible; otherwise it uses the first Canvas found
            // on or under this icon's root.
            var canvasTransform = (GameManager.UIManager.alchemyView.IsVisible ?
                GameManager.UIManager.alchemyView.transform : transform.root.GetComponentInChildren<Canvas>().transform);

            _popup.Show(Database.GetItem<Database.Ingredient>(_ingredient.Id), offset, canvasTransform);
            popupGameObject.transform.localScale = new Vector3(originalScale.x * 1f / canvasTransform.localScale.x, originalScale.y * 1f / canvasTransform.localScale.y, 1f);
        }

        // Runs once and then every frame while pointed, hiding the popup whenever any effect
        // icon's own Tooltip is pointed at, so the two do not show together; every effect icon
        // needs a Tooltip.
        do
        {
            bool hideUI = true;

            for (int i = 0; i < effectIcons.Length; i++)
            {
                if (effectIcons[i].GetComponent<Tooltip>().isPointed)
                {
                    hideUI = false;
                }
            }

            _popup?.Toggle(hideUI);

            yield return null;
        } while (_isPointed);
    }

    /// <summary>
    /// Clearing _isPointed lets the ShowPopup loop exit on its next frame; how the popup is removed
    /// is left to its own Hide.
    /// </summary>
    private void HidePopup()
    {
        _isPointed = false;

        if (_popup is not null)
        {
            _popup.Hide();
            _popup = null;
        }
    }
}
