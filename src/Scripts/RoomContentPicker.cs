/*
 * Shows a side panel that lists room content, or room styles, as picker elements in a horizontal
 * scroll view. Show fills _ids and a NativeList of ConstructionData, applies each item's
 * remembered variant, and attaches goal or equipment warning tooltips. ShowRoomStyles lists the
 * configured room styles instead. Clicking an element reports the chosen id, plus its data for
 * content, through OnContentSelected or OnRoomStyleSelected, then hides the panel. Hide and each
 * new Show dispose the stored list and destroy the elements, and every frame the panel's width and
 * x position are recomputed from the UI scale setting and the camera aspect.
 */
using System;
using System.Collections.Generic;
using System.Text;
using TMPro;
using Unity.Collections;
using Unity.Entities;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.UI;
using DG.Tweening;
using System.Linq;
using static Database;

public class RoomContentPicker : MonoBehaviour, IHideable
{
    public ScrollRect scrollRect;
    public RectTransform layout;
    public GameObject contentPrefab;
    public float elementWidth;
    public TextMeshProUGUI title, tooltip;

    /// <summary>
    /// Subtracted twice in UpdatePositionAndWidth: once from the unscaled space beside the panel
    /// and once from the scaled total.
    /// </summary>
    public float margins;

    public Action<string, ConstructionData> OnContentSelected;
    public Action<string> OnRoomStyleSelected;
    public Action OnHide;

    /// <summary>
    /// Parallel to _elements and, for content, to _content. An element's index is the position
    /// passed back to the click and variant handlers.
    /// </summary>
    private List<string> _ids;
    /// <summary>
    /// Owned by the picker once passed to Show, and disposed in ClearContents.
    /// </summary>
    private NativeList<ConstructionData> _content;
    
    private List<RoomContentPickerElement> _elements = new();
    /// <summary>
    /// Remembers the chosen variant per content id. ClearContents leaves it intact, so a choice
    /// persists across later Show calls.
    /// </summary>
    private Dictionary<string, int> _selectedVariant = new();

    /// <summary>
    /// Captured in Awake from the unscaled layout as the base for the per-frame resizing.
    /// </summary>
    private float _defaultWidth;
    private float _defaultX;

    private Guid _ingredientGoalId, _productionGoalId, _crewQuartersGoalId, _shopFloorGoalId;

    public bool IsVisible { get; private set; }
    public ConstructionDataGroup SelectedGroup { get; set; }
    public Dictionary<string, List<ConstructionManager.MissingEquipment>> MissingEquipment { get; set; }

    public void Awake()
    {
        var rt = (RectTransform)transform;
        _defaultWidth = rt.rect.size.x;
        _defaultX = rt.anchoredPosition.x;
    }

    /// <summary>
    /// Element indexes point into the config's roomStyles array. Each element is given -1 as its
    /// variant, no variant count, no sprite and no cost, and its icons load from the preview
    /// sprite's sub-object name with "-normal" removed.
    /// </summary>
    public void ShowRoomStyles()
    {
        AudioManager.PlayAudio("ui_construction_menu_side_submenu_open", gameObject);

        if (!IsVisible)
        {
            IsVisible = true;
            gameObject.SetActive(true);
        }

        ClearContents();

        _ids = new List<string>();
        for(int i = 0; i < GameManager.Config.construction.roomStyles.Length; i++)
        {
            RoomStyle style = GameManager.Config.construction.roomStyles[i];
            _ids.Add(style.name);

            var element = Instantiate(contentPrefab).GetComponent<RoomContentPickerElement>();
            element.transform.SetParent(layout, false);

           
            element.SetContent(i, -1, 0, null, style.LocalizedName, null, Localize.GetText(style.nameKey + "/Tooltip"));
            element.LoadIcons(style.previewSprite.SubObjectName.Replace("-normal", ""));
            element.OnClick = OnRoomElementClicked;
            _elements.Add(element);
        }
    }

    /// <summary>
    /// The ids and data lists must line up index for index. The picker takes over the NativeList
    /// and disposes it on the next Show or Hide.
    /// </summary>
    public void Show(List<string> ids, NativeList<ConstructionData> data, string titleText = null)
    {
        AudioManager.PlayAudio("ui_construction_menu_side_submenu_open", gameObject);

        if (!IsVisible)
        {
            IsVisible = true;
            gameObject.SetActive(true);
        }

        ClearContents();

        _ingredientGoalId = GetItem<Goal>("Hint_IngredientCultivation").Id;
        _productionGoalId = GetItem<Goal>("Hint_ProductionLine").Id;
        _crewQuartersGoalId = GetItem<Goal>("Hint_CrewQuarters").Id;
        _shopFloorGoalId = GetItem<Goal>("Hint_ShopFloor").Id;

        _ids = ids;
        _content = data;


        for (int i = 0; i < ids.Count; i++)
        {
            var copy = data[i];
            // Clamps the remembered variant to the current count: a stored 3 with 2 variants
            // becomes 1. With no variants, Mathf.Clamp(0, 0, -1) returns -1, the same variant
            // value ShowRoomStyles passes.
            int variant = _selectedVariant.ContainsKey(_ids[i]) ? _selectedVariant[ids[i]] : 0;
            int numVariants = PrefabVariantManager.NumVariants(copy.Id);
            variant = Mathf.Clamp(variant, 0, numVariants - 1);

            PrefabVariantManager.CopyVariantData(ref copy, variant);
            // Writes the variant-adjusted copy back, so a later click reports the data for the
            // shown variant.
            _content[i] = copy;

            string name = Localize.GetText(ids[i] + "/Name");
            if (copy.Group == ConstructionDataGroup.Artifacts)
            {
                // Artifact names carry the number still available, for example "Name (2)".
                int num = Artifacts.GetNumAvailable(copy.Id);
                name += $" ({num})";
            }

            var sprite = copy.PreviewSpriteName.ToString();
            var tooltip = GameManager.ConstructionManager.GetRoomContentTooltip(_ids[i]);
            var element = Instantiate(contentPrefab).GetComponent<RoomContentPickerElement>();
            
            // Elements that cannot be built get no cost text and no click or variant handlers, so
            // they can't be selected.
            if (copy.NotBuildable)
            {
                element.SetContent(i, variant, numVariants, sprite, name, "", tooltip);
            }
            else
            {
                element.SetContent(i, variant, numVariants, sprite, name, $"{copy.Cost}¢", tooltip);
                element.OnClick = OnElementClicked;
                element.OnVariantChanged = OnElementVariantChanged;
            }
            element.transform.SetParent(layout, false);


            // CheckGoalWarnings returns true only from the five component checks. The cultivator
            // and crew-quarters warnings return false, so an equipment warning may still be set
            // after them.
            if(!CheckGoalWarnings(copy, element))
            {
                if (copy.Group == ConstructionDataGroup.Production || copy.Group == ConstructionDataGroup.ProcessingEquipment)
                    CheckEquipmentWarning(copy, element);
            }

            _elements.Add(element);
        }

        GameManager.Tutorial.Graphics.UpdateGraphics();
    }

    /// <summary>
    /// Checks the prefab entity registered for this content id, not a placed instance, against the
    /// contents already built.
    /// </summary>
    private bool CheckGoalWarnings(ConstructionData data, RoomContentPickerElement element)
    {
        var manager = Unity.Entities.World.DefaultGameObjectInjectionWorld.EntityManager;
        var entity = EntityPrefabManager.GetPrefab(data.Id);

        var mushrooms = GetIngredientGroup("Mushrooms").Id;
        var herbs = GetIngredientGroup("Herbs").Id;

        // Mushroom cultivators map to subgoal 2 of the ingredient goal and herb cultivators to
        // subgoal 3. The warning is set when that subgoal is unlocked and no built content has a
        // cultivator of the same ingredient group.
        if (manager.HasComponent<Cultivator>(entity))
        {
            var cultivator = manager.GetComponentData<Cultivator>(entity);
            int subGoal = 0;
            if (cultivator.IngredientGroupId == mushrooms)
            {
                subGoal = 2;
            }
            else if (cultivator.IngredientGroupId == herbs)
            {
                subGoal = 3;
            }

            if (subGoal != 0 && GameManager.Goals.GetSubgoalStatus(_ingredientGoalId, subGoal, out _) == Goal.Status.Unlocked)
            {
                bool hasMushroomCultivator = false;
                foreach (var content in GameManager.ConstructionManager.roomContentBuilder.Contents.Keys)
                {
                    if (manager.HasComponent<Cultivator>(content) && manager.GetComponentData<Cultivator>(content).IngredientGroupId == cultivator.IngredientGroupId)
                    {
                        hasMushroomCultivator = true;
                        break;
                    }
                }

                if (!hasMushroomCultivator)
                    element.SetWarningTooltip(GetItem<Goal>(_ingredientGoalId).LocalizedFlavorText);
            }
        }

        // Checked in order, and the first match ends the method. For example, for a cooker prefab
        // with production subgoal 3 unlocked and no built Cooker, the goal's text is set as the
        // warning and true is returned.
        if(manager.HasComponent<Storage.Pallet>(entity) && CheckSubgoalEquipment(data, element, _productionGoalId, 2, ComponentType.ReadOnly<Storage.Pallet>()))
        {
            return true;
        }
        if(manager.HasComponent<Equipment.Cooker>(entity) && CheckSubgoalEquipment(data, element, _productionGoalId, 3, ComponentType.ReadOnly<Equipment.Cooker>()))
        {
            return true;
        }
        if(manager.HasComponent<Equipment.Bottler>(entity) && CheckSubgoalEquipment(data, element, _productionGoalId, 4, ComponentType.ReadOnly<Equipment.Bottler>()))
        {
            return true;
        }
        if(manager.HasComponent<Storage.OpenToCustomers>(entity) && CheckSubgoalEquipment(data, element, _shopFloorGoalId, 2, ComponentType.ReadOnly<Storage.OpenToCustomers>()))
        {
            return true;
        }
        if (manager.HasComponent<Shop.CashRegister>(entity) && CheckSubgoalEquipment(data, element, _shopFloorGoalId, 3, ComponentType.ReadOnly<Shop.CashRegister>()))
        {
            return true;
        }

        // Applies when the prefab itself provides crew capacity, crew-quarters subgoal 1 is
        // unlocked and no built content provides crew capacity.
        if (manager.HasComponent<RoomContent.StatModifier>(entity)
            && CheckCrewQuarters(entity, manager) && GameManager.Goals.GetSubgoalStatus(_crewQuartersGoalId, 1, out _) == Goal.Status.Unlocked)
        {
            bool hasCrewQuarters = false;
            foreach (var content in GameManager.ConstructionManager.roomContentBuilder.Contents.Keys)
            {
                if (CheckCrewQuarters(content, manager))
                {
                    hasCrewQuarters = true;
                    break;
                }
            }

            if (!hasCrewQuarters)
                element.SetWarningTooltip(GetItem<Goal>(_crewQuartersGoalId).LocalizedFlavorText);
        }

        return false;
    }

    /// <summary>
    /// True only when the entity has a StatModifier buffer with at least one CrewCapacity entry.
    /// </summary>
    private bool CheckCrewQuarters(Entity content, EntityManager manager)
    {
        if (manager.HasComponent<RoomContent.StatModifier>(content))
        {
            var buffer = manager.GetBuffer<RoomContent.StatModifier>(content);
            foreach(var stat in buffer)
            {
                if(stat.Stat == StatType.CrewCapacity)
                    return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Returns false when the subgoal is not unlocked or any built content already has the
    /// component type. Otherwise it sets the goal's flavour text as the warning and returns true.
    /// </summary>
    private bool CheckSubgoalEquipment(ConstructionData data, RoomContentPickerElement element, Guid goalId, int subgoal, ComponentType type)
    {
        if (GameManager.Goals.GetSubgoalStatus(goalId, subgoal, out var _) != Goal.Status.Unlocked)
            return false;

        var manager = Unity.Entities.World.DefaultGameObjectInjectionWorld.EntityManager;
        foreach (var content in GameManager.ConstructionManager.roomContentBuilder.Contents.Keys)
        {
            if (manager.HasComponent(content, type))
            {
                return false;
            }
        }

        element.SetWarningTooltip(GetItem<Goal>(goalId).LocalizedFlavorText);
        return true;
    }

    /// <summary>
    /// Sets the goal's flavour text as the warning whenever the subgoal is unlocked, without
    /// looking at built contents.
    /// </summary>
    private bool CheckSubgoalWarning(ConstructionData data, RoomContentPickerElement element, Guid goalId, int subgoal)
    {
        if (GameManager.Goals.GetSubgoalStatus(goalId, subgoal, out var _) == Goal.Status.Unlocked)
        {
            element.SetWarningTooltip(GetItem<Goal>(goalId).LocalizedFlavorText);
            return true;
        }

        return false;
    }

    /// <summary>
    /// Collects the MissingEquipment keys this prefab could satisfy. A cultivator matches a
    /// requirement that is missing a cultivator for its ingredient group. A machine matches when
    /// its input group is empty or equals the requirement's ingredient group, and that
    /// requirement's MissingProcesses has the machine's process bit set. The break adds each key at
    /// most once. Expects MissingEquipment to be set before Show.
    /// </summary>
    private void CheckEquipmentWarning(ConstructionData data, RoomContentPickerElement element)
    {
        var manager = Unity.Entities.World.DefaultGameObjectInjectionWorld.EntityManager;
        var entity = EntityPrefabManager.GetPrefab(data.Id);

        List<string> requirements = new();
        if (manager.HasComponent<Cultivator>(entity))
        {
            Guid groupId = manager.GetComponentData<Cultivator>(entity).IngredientGroupId;
            foreach(var kvp in MissingEquipment)
            {
                foreach(var req in kvp.Value)
                {
                    if(req.MissingCultivator && GetIngredientGroup(req.Ingredient.ItemId) == groupId)
                    {
                        requirements.Add(kvp.Key);
                        break;
                    }
                }
            }
        }
        else if (manager.HasComponent<Equipment.Machine>(entity))
        {
            var comp = manager.GetComponentData<Equipment.Machine>(entity);
            foreach (var kvp in MissingEquipment)
            {
                foreach (var req in kvp.Value)
                {
                    if(comp.InputIngredientGroupId == Guid.Empty || comp.InputIngredientGroupId == GetIngredientGroup(req.Ingredient.ItemId))
                    {
                        if (req.MissingProcesses.IsSet((int)comp.Process))
                        {
                            requirements.Add(kvp.Key);
                            break;
                        }
                    }
                }
            }
        }

        if(requirements.Count > 0)
        {
            // Builds a localized header followed by one Bullet-styled line per matching key.
            var text = new StringBuilder();
            text.Append(Localize.GetText("UI/Construction/RequiredToProduce"));
            text.Append("\n");
            foreach(var req in requirements)
            {
                text.AppendFormat("<style=\"Bullet\">{0}</style>\n", req);
            }
            element.SetWarningTooltip(text.ToString());
        }
    }    

    public void OnScrollLeftButton()
    {
        ScrollStep(-1);
    }

    public void OnScrollRightButton()
    {
        ScrollStep(1);
    }

    /// <summary>
    /// Moves one element width and rounds to whole steps. For example, with 10 elements 100 wide in
    /// a 400 wide view, maxWidth is 600, giving 6 steps. A position of 0.5 is step 3, so +1 tweens
    /// to 4/6, about 0.67, over 0.1 seconds. When everything fits, maxWidth is 0 and nothing moves.
    /// </summary>
    public void ScrollStep(int direction)
    {
        if (_elements.Count == 0)
            return;

        var rt = (RectTransform)scrollRect.transform;
        
        float maxWidth = Mathf.Max(_elements.Count * elementWidth - rt.rect.size.x, 0);
        int currentStep = Mathf.RoundToInt(Mathf.Clamp01(scrollRect.horizontalNormalizedPosition) * maxWidth / elementWidth);
        float normalizedElementWidth = maxWidth / elementWidth;
        if (normalizedElementWidth <= 0)
            return;
        float destination = Mathf.Clamp(currentStep + direction, 0, Mathf.CeilToInt(normalizedElementWidth));
        scrollRect.DOHorizontalNormalizedPos(Mathf.Clamp01(destination / normalizedElementWidth), 0.1f);
    }

    /// <summary>
    /// Does nothing when already hidden. OnHide fires after the elements are cleared and before the
    /// object is deactivated.
    /// </summary>
    public void Hide()
    {
        if (!IsVisible)
            return;

        IsVisible = false;
        ClearContents();
        OnHide?.Invoke();
        gameObject.SetActive(false);
    }

    /// <summary>
    /// Also runs at the start of each Show, so the previous list is disposed before the new one is
    /// stored.
    /// </summary>
    private void ClearContents()
    {
        if(_content.IsCreated)
            _content.Dispose();
        foreach (var element in _elements)
        {
            Destroy(element.gameObject);
        }
        _elements.Clear();
    }

    private void OnElementClicked(int index)
    {
        // Reads the id and data before Hide disposes _content. ConstructionData is an unmanaged
        // struct held in a NativeList, so the callback gets its own copy.
        OnContentSelected?.Invoke(_ids[index], _content[index]);
        Hide();
    }

    private void OnRoomElementClicked(int index)
    {
        OnRoomStyleSelected?.Invoke(_ids[index]);
        Hide();
    }

    /// <summary>
    /// Stores the choice under the content id, reapplies that variant's data to the stored entry
    /// and reloads the element's icons.
    /// </summary>
    private void OnElementVariantChanged(int index, int variantIndex)
    {
        _selectedVariant[_ids[index]] = variantIndex;
        var data = _content[index];
        PrefabVariantManager.CopyVariantData(ref data, variantIndex);
        _content[index] = data;

        var preview = data.PreviewSpriteName.ToString();
        _elements[index].LoadIcons(preview);
        
    }

    /// <summary>
    /// Skill 5 or higher gives GrandMaster, and any value below 2, including 0 or negative, gives
    /// Novice.
    /// </summary>
    private string GetWorkerRank(int requiredSkill)
    {
        if(requiredSkill >= 5)
            return "Worker/GrandMaster";
        if(requiredSkill == 4)
            return "Worker/Master";
        if (requiredSkill == 3)
            return "Worker/Veteran";
        if (requiredSkill == 2)
            return "Worker/Adept";
        return "Worker/Novice";
    }

    /// <summary>
    /// Any skill type other than the three listed maps to Greaser.
    /// </summary>
    private string GetWorkerTitle(Worker.SkillType type)
    {
        switch(type)
        {
            case Worker.SkillType.Alchemy:
                return "Worker/Alchemist";
            case Worker.SkillType.Sales:
                return "Worker/Clerk";
            case Worker.SkillType.Machinery:
                return "Worker/Operator";
            default:
                return "Worker/Greaser";
        }
    }

    /// <summary>
    /// Refreshes tutorial graphics on scroll unless they report they are already updating the
    /// scroll rect.
    /// </summary>
    public void ScrollViewUpdated()
    {
        if (!GameManager.Tutorial.Graphics.updatingScrollrect)
            GameManager.Tutorial.Graphics.UpdateGraphics();
    }

    void Update()
    {
        // The setting is a percentage, so 100 gives a scale of 1.
        float scale = (float)GameManager.Settings.GetValue("Game/UIScale") / 100;

        UpdatePositionAndWidth(scale);
    }

    /// <summary>
    /// Fits the panel to the space beside a fixed area. For example, with a reference resolution of
    /// 1920 by 1080, a 16:9 camera, default width 400, margins 20 and scale 1: required 1920,
    /// current 1500, new width (1920 - 1500 - 20) = 400, the default. At 21:9 the required width is
    /// 2520, so the panel widens to 1000.
    /// </summary>
    private void UpdatePositionAndWidth(float scale)
    {
        var rt = (RectTransform)transform;
        float requiredWidth = UIManager.ReferenceResolution.y * Camera.main.aspect;
        float currentWidth = UIManager.ReferenceResolution.x - _defaultWidth - margins;
        currentWidth *= scale;

        float modifiedWidth = (requiredWidth - currentWidth - margins) / scale;
        rt.sizeDelta = new Vector2(modifiedWidth, rt.sizeDelta.y);

        rt.anchoredPosition = new Vector2(_defaultX * scale, rt.anchoredPosition.y);
    }
}
