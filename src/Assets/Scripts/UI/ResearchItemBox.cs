/*
 * Renders one research entry in the ledger. SetItem fills the labels, picks background sprites and
 * text colors from the research state, builds the progress bar and unlock icons, and registers
 * several rects with the tutorial graphics under the "CB_01" key. The state passed to SetItem is
 * stored, and the pointer handlers later read it: they swap fonts and colors only for Available
 * boxes and restore the cost color that SetItem saved. When the state is Unavailable, a lock
 * tooltip is built from the ItemMissing flags. A click hides child tooltips and forwards the
 * stored item through OnClick.
 */
using System;
using System.Collections.Generic;
using System.Text;
using TMPro;
using Unity.Entities;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.U2D;
using UnityEngine.UI;

public class ResearchItemBox : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler
{
    public TextMeshProUGUI title;
    public TextMeshProUGUI researchCost;
    public TextMeshProUGUI level;
    public TextMeshProUGUI numPhases;
    public TMP_FontAsset normalFont;
    public TMP_FontAsset hoverFont;

    public ProgressBar progressBar;
    public GameObject iconPrefab;
    public Transform iconLayout;
    public GameObject lockIcon;

    public Sprite availableSprite;
    public Sprite availableHoverSprite;
    public Sprite completeSprite;
    public Sprite completeHoverSprite;
    public Sprite ongoingSprite;
    public Sprite ongoingHoverSprite;
    public Sprite unavailableSprite;

    /// <summary>
    /// Cost color chosen in SetItem: red when the player's points are short, black otherwise.
    /// OnPointerExit restores it after the hover color has replaced it.
    /// </summary>
    private Color _previousResearchColor;

    private Database.ResearchItem _item;
    private ResearchState _state;
    
    private bool _showLevel;
    public bool ShowLevel
    {
        get => _showLevel;
        set
        {
            // The setter also toggles the level label's GameObject, so the flag and the visibility
            // stay in step. ResearchTree sets this to false right after SetItem.
            _showLevel = value;
            level.gameObject.SetActive(value);
        }
    }
    
    /// <summary>
    /// Assigned by ResearchTree.InstantiateBox from the lab level passed to ResearchTree.Show.
    /// </summary>
    public int MaxLabLevel { get; set; }
    
    /// <summary>
    /// Invoked by OnItemClicked with the item stored in SetItem. ResearchTree assigns its own
    /// OnItemClicked here.
    /// </summary>
    public Action<Database.ResearchItem> OnClick;

    /// <summary>
    /// Expects Image, Button and CanvasGroup components on the same GameObject. CanvasGroup is
    /// fetched without a null check.
    /// </summary>
    public void SetItem(Database.ResearchItem item, ResearchState state, int phasesRemaining, ResearchTree.ItemMissing missing)
    {
        _item = item;
        _state = state;
        
        title.text = item.LocalizedName;
        // Cost followed by an inline TextMeshPro sprite; a TPCost of 40 gives "40" plus the
        // TycoonPoint sprite.
        researchCost.text = string.Format("{0}<sprite name=\"TycoonPoint\">", item.TPCost);
        level.text = item.Level.ToString();
        // A phasesRemaining of 3 shows "X3".
        numPhases.text = string.Format("X{0}", phasesRemaining);
        
        var image = GetComponent<Image>();
        var button = GetComponent<Button>();
        // Filled differently in each branch of the switch, then assigned to the button once after
        // it.
        var selectState = new SpriteState();

        // Reset on every call because only the Unavailable branch turns interactability off.
        button.interactable = true;
        
        GameState gameState = GameManager.Instance.GetGameState();

        // Only the local state is forced to Unavailable, so the switch takes the locked branch.
        // _state keeps the caller's value, and the hover handlers follow that value.
        if (item.DisabledInTree)
        {
            GetComponent<CanvasGroup>().alpha = 0.5f;
            state = ResearchState.Unavailable;
        }
        else
        {
            GetComponent<CanvasGroup>().alpha = 1;
        }
        
        switch (state)
        {
            case ResearchState.Available:
                image.sprite = availableSprite;
                title.color = StockColors.CharcoalBlack;
                // Example: 30 tycoon points against a cost of 40 shows the cost in red.
                if (gameState.GetTycoonPoints() < item.TPCost)
                {
                    researchCost.color = StockColors.CrimsonRed;
                    _previousResearchColor = researchCost.color;
                }
                else
                {
                    researchCost.color = StockColors.CharcoalBlack;
                    _previousResearchColor = researchCost.color;
                }
                selectState.highlightedSprite = availableHoverSprite;
                break;
            case ResearchState.Completed:
                image.sprite = completeSprite;
                title.color = StockColors.BoneWhite;
                // Completed and ongoing items hide the cost label.
                researchCost.gameObject.SetActive(false);
                selectState.highlightedSprite = completeHoverSprite;
                break;
            case ResearchState.Ongoing:
                image.sprite = ongoingSprite;
                title.color = StockColors.BoneWhite;
                researchCost.gameObject.SetActive(false);
                selectState.highlightedSprite = ongoingHoverSprite;
                break;
            case ResearchState.Unavailable:
                // Dims the box even when DisabledInTree has not already done so.
                GetComponent<CanvasGroup>().alpha = 0.5f;
                button.interactable = false;
                image.sprite = unavailableSprite;
                title.color = StockColors.CharcoalBlack;
                if (gameState.GetTycoonPoints() < item.TPCost)
                {
                    researchCost.color = StockColors.CrimsonRed;
                    _previousResearchColor = researchCost.color;
                }
                else
                {
                    researchCost.color = StockColors.CharcoalBlack;
                    _previousResearchColor = researchCost.color;
                }
                selectState.disabledSprite = unavailableSprite;
                lockIcon.SetActive(true);
                
                // Writes the reasons into the lock icon's tooltip.
                BuildLockTooltip(missing);
                break;
        }

        // Pressed reuses the hover sprite. Selected keeps the base sprite, so a selected box keeps
        // the look of its state.
        selectState.pressedSprite = selectState.highlightedSprite;
        selectState.selectedSprite = image.sprite;
        button.spriteState = selectState;

        // One entry per unit of BaseWorkload, all set to true. A BaseWorkload of 4 gives four
        // entries.
        var increments = new bool[item.BaseWorkload];
        for (int i = 0; i < increments.Length; i++)
        {
            increments[i] = true;
        }

        progressBar.Initialize(increments, TextAnchor.MiddleRight);
        progressBar.SetProgress(1);
        SetIcons(item, state);

        // Each rect is registered under a name inside the "CB_01" group. iconLayout is passed as a
        // Transform with no RectTransform lookup.
        var rectTransform = progressBar.GetComponent<RectTransform>();
        if (rectTransform != null)
        {
            GameManager.Tutorial.Graphics.AddGraphicRect("CB_01", "progressbar", rectTransform);
        }
        
        rectTransform = researchCost.GetComponent<RectTransform>();
        if (rectTransform != null)
        {
            GameManager.Tutorial.Graphics.AddGraphicRect("CB_01", "researchcost", rectTransform);
        }
        
        GameManager.Tutorial.Graphics.AddGraphicRect("CB_01", "iconlayout", iconLayout);
        
        rectTransform = GetComponent<RectTransform>();
        if (rectTransform != null)
        {
            GameManager.Tutorial.Graphics.AddGraphicRect("CB_01", "researchbox", rectTransform);
        }
    }

    /// <summary>
    /// Instantiates one icon per unlock under iconLayout. Unlocks without a custom atlas id still
    /// get an icon, but its sprite and tooltip are left unchanged.
    /// </summary>
    public void SetIcons(Database.ResearchItem item, ResearchState state)
    {
        if (item.Unlocks == null) return;

        foreach (var unlock in item.Unlocks)
        {
            var iconGo = Instantiate(iconPrefab);
            iconGo.transform.SetParent(iconLayout, false);
            
            if (!string.IsNullOrEmpty(unlock.CustomIconAtlasId))
            {
                var atlas = GameManager.AssetManager.GetAsset<SpriteAtlas>(unlock.CustomIconAtlasId);
                var iconName = unlock.CustomIconName.ToString();
                
                // Unlocked research items should show their "completed" icon.
                if (state == ResearchState.Completed && !iconName.Contains("-active"))
                {
                    // Example: a name "forge" becomes "forge-active"; a name that already contains
                    // "-active" is left as is.
                    iconName += "-active";
                }

                // If the atlas lookup returns null, the icon's sprite is set to null.
                var icon = atlas?.GetSprite(iconName);
                iconGo.GetComponent<Image>().sprite = icon;

                var tooltip = iconGo.GetComponent<Tooltip>();
                if (tooltip != null)
                {
                    // Without a description key, the tooltip text is cleared by passing null.
                    if (!string.IsNullOrEmpty(unlock.CustomDescriptionKey))
                    {
                        tooltip.SetText(ExpandPrefabTooltip(unlock, unlock.CustomDescriptionKey));
                    }
                    else
                    {
                        tooltip.SetText(null);
                    }
                }
            }
        }
    }

    /// <summary>
    /// Adds one bulleted line per set flag inside a single color tag. Flags combine, so
    /// LabLevelTooLow with MissingDependencies gives two lines. The dependency line has no trailing
    /// newline.
    /// </summary>
    private void BuildLockTooltip(ResearchTree.ItemMissing missing)
    {
        var sb = new StringBuilder();
        string reqs = Localize.GetText("UI/Requires");
        sb.Append("<color=#7a2b24>");
        if (missing.HasFlag(ResearchTree.ItemMissing.LabLevelTooLow))
        {
            string labName = Localize.GetText("Alchemy_AdvancedResearchLab/Name");
            sb.Append($"<sprite name=\"SmallBullet\">{reqs} {labName}\n");
        }

        if (missing.HasFlag(ResearchTree.ItemMissing.WorkerLevelTooLow))
        {
            // The required title comes from this item's level in the Alchemy skill.
            string title = Worker.GetWorkerTitle(Worker.SkillType.Alchemy, _item.Level);
            sb.Append($"<sprite name=\"SmallBullet\">{reqs} {title}\n");
        }

        if (missing.HasFlag(ResearchTree.ItemMissing.MissingDependencies))
        {
            sb.Append("<sprite name=\"SmallBullet\">");
            sb.Append(Localize.GetText("UI/Research/CompletePrevious"));
        }

        sb.Append("</color>");

        lockIcon.GetComponent<Tooltip>().SetText(sb.ToString(),
            alignment: TextAlignmentOptions.Right);
    }

    /// <summary>
    /// Localizes the key and fills tokens from the first prefab id through ConstructionManager. It
    /// adds MaxRoomWidth, expands the variables, then prefixes the localized prefab name unless no
    /// prefab was found or HidePrefabName is set.
    /// </summary>
    private string ExpandPrefabTooltip(ResearchUnlock unlock, string key)
    {
        var tokens = new Dictionary<string, string>();
        string name = null;
        string desc = Localize.GetText(key);

        // Only the first prefab id is used; an empty Guid skips the name and the prefab tokens.
        if (unlock.EntityPrefabIds != null && unlock.EntityPrefabIds.Length > 0 &&
            unlock.EntityPrefabIds[0] != Guid.Empty)
        {
            var entity = EntityPrefabManager.GetPrefab(unlock.EntityPrefabIds[0]);
            var em = World.DefaultGameObjectInjectionWorld.EntityManager;
            
            GameManager.ConstructionManager.FillPrefabTooltipValues(entity, tokens);

            var entityPrefab = em.GetComponentData<EntityPrefab>(entity);
            name = Localize.GetText(entityPrefab.PrefabName + "/Name");
        }

        // Example: a maxRoomWidthWithResearch of 12 gives the token "10".
        tokens.Add("MaxRoomWidth",
            (GameManager.Config.construction.maxRoomWidthWithResearch - 2).ToString());
        
        desc = Utils.ExpandVariables(desc, tokens, false);
        
        if (name == null || unlock.HidePrefabName) return desc;
        return name + "\n" + desc;
    }

    /// <summary>
    /// Only Available boxes react; other states keep their colors from SetItem.
    /// </summary>
    public void OnPointerEnter(PointerEventData data)
    {
        if (_state == ResearchState.Available)
        {
            title.font = hoverFont;
            title.color = StockColors.DeepPurple;
            researchCost.font = hoverFont;
            researchCost.color = StockColors.DeepPurple;
        }
    }

    public void OnPointerExit(PointerEventData data)
    {
        if (_state == ResearchState.Available)
        {
            title.font = normalFont;
            title.color = StockColors.CharcoalBlack;
            researchCost.font = normalFont;
            // Restores the saved color rather than black, so a cost the player can't afford stays
            // red.
            researchCost.color = _previousResearchColor;
        }
    }

    public void OnItemClicked()
    {
        // Hide any mouse-overs that may still be active.
        foreach (var t in GetComponentsInChildren<Tooltip>())
        {
            t.Hide();
        }

        OnClick?.Invoke(_item);
    }
}
