/*
 * Shows a floating panel for a cultivator entity. It displays the cultivator's name, its worker
 * skill requirement, the ingredient in production, a phase progress bar and a status line, all
 * read from ECS components each time UpdateContents runs. Show caches the progress bar and the
 * processing-block count, and UpdateContents re-initializes the bar whenever that count changes. A
 * click opens a popup in two steps: a summary list with a "choose" entry, then a list of in-stock
 * seed artifacts from the cultivator's ingredient group. Picking one calls
 * Cultivator.ChangeIngredient. _selectionPanel and _isPickingIngredient track which step is
 * active.
 */
using static Database;
using System;
using System.Collections.Generic;
using Unity.Collections;
using Unity.Entities;
using Unity.Transforms;
using UnityEngine;
using UnityEngine.UI;

public class CultivatorPanel : EntityUIPanel, IHideable
{
    public TMPro.TextMeshProUGUI title;
    public GameObject statusPanel;
    public TMPro.TextMeshProUGUI productText;
    public TMPro.TextMeshProUGUI statusText;

    public GameObject workerRequirement;
    public Image requiredSkillIcon;
    public TMPro.TextMeshProUGUI requiredSkillLevel;
    public Sprite[] requiredSkillIcons;

    public GameObject listElementPrefab;
    public GameObject chooseItemPrefab;

    /// <summary>
    /// Found among the children in Show. UpdateContents and Hide both use it, so Show must run
    /// before them.
    /// </summary>
    ProcessingProgressBar _progressBar;
    /// <summary>
    /// Block count the progress bar was last initialized for. It is also the divisor that scales
    /// Progress in UpdateContents.
    /// </summary>
    int _numProcessingBlocks;

    /// <summary>
    /// Non-null while the popup exists. OnClick ignores clicks during that time, so only one popup
    /// can be open.
    /// </summary>
    SelectionPanel _selectionPanel;
    /// <summary>
    /// Becomes true once the user leaves the summary list for the seed list, so the next selection
    /// is routed to OnCultivatorIngredientSelected.
    /// </summary>
    bool _isPickingIngredient;

    public override void Show(Entity owner, GameObject targetObject, Transform parent)
    {
        // The base call runs first. Entity is read below and is not assigned in this method.
        base.Show(owner, targetObject, parent);

        _targetObject = targetObject;
        // Reset so a reopened panel starts the popup flow at the summary step.
        _isPickingIngredient = false;

        _progressBar = GetComponentInChildren<ProcessingProgressBar>();
        EntityManager manager = World.DefaultGameObjectInjectionWorld.EntityManager;

        // find how many processing blocks we have
        DynamicBuffer<Equipment.ProcessingBlock> processingBlockBuffer = manager.GetBuffer<Equipment.ProcessingBlock>(Entity);
        _numProcessingBlocks = processingBlockBuffer.Length;

        MultiPhaseEquipment multiPhaseEquipment = manager.GetComponentData<MultiPhaseEquipment>(owner);
        // The bar is sized by the number of phases remaining for the item on the owner's
        // MultiPhaseEquipment.
        int numRemainingPhases = WorkPhaseManager.GetNumRemainingPhases(Entity.Null, multiPhaseEquipment.ItemId);
        _progressBar.Initialize(owner, numRemainingPhases);

        statusPanel.SetActive(true);

        // Shows the tutorial bark graphic that Hide hides again.
        GameManager.Tutorial.SetBarkGraphicState("TB_04B.5", (int)DialogueGraphicGroupState.Show);
    }

    public override void Hide()
    {
        base.Hide();

        _progressBar.Hide();
        _targetObject = null;

        GameManager.Tutorial.SetBarkGraphicState("TB_04B.5", (int)DialogueGraphicGroupState.Hide, (int)DialogueGraphicGroupState.Show);
    }

    public override void UpdatePosition()
    {
        EntityManager manager = World.DefaultGameObjectInjectionWorld.EntityManager;

        Translation translation = manager.GetComponentData<Translation>(Entity);
        ConstructionData constructionData = manager.GetComponentData<ConstructionData>(Entity);

        // Anchors the panel at the top centre of the construction. For example, a translation y of
        // 3 and a Size.y of 2 give a world y of 4.
        Vector3 position = new Vector3(translation.Value.x, translation.Value.y + constructionData.Size.y / 2, 0);
        RectTransform rect = (RectTransform)transform;

        Vector2 viewportPosition = RectTransformUtility.WorldToScreenPoint(Camera.main, position);

        // A null camera maps the screen point straight into the parent's local space, as Unity
        // expects for a screen-space overlay canvas.
        RectTransformUtility.ScreenPointToLocalPointInRectangle((RectTransform)transform.parent, viewportPosition, null, out Vector2 localPosition);

        rect.anchoredPosition = localPosition;
    }

    public override void UpdateContents(EntityManager manager)
    {
        EntityPrefab entityPrefab = manager.GetComponentData<EntityPrefab>(Entity);
        string name = Localize.GetText(entityPrefab.PrefabName.ToString() + "/Name");
        title.text = name;

        // workerRequirement is optional. It is hidden when there is no RequiredSkill component or
        // when MinimumLevel is 0 or lower.
        if (workerRequirement != null && manager.HasComponent<Equipment.RequiredSkill>(Entity))
        {
            Equipment.RequiredSkill requirement = manager.GetComponentData<Equipment.RequiredSkill>(Entity);
            if (requirement.MinimumLevel > 0)
            {
                workerRequirement.SetActive(true);
                requiredSkillLevel.text = requirement.MinimumLevel.ToString();
                // The sprite array is indexed by the skill enum's integer value, so it needs an
                // entry at every index that value can take.
                requiredSkillIcon.sprite = requiredSkillIcons[(int)requirement.Skill];
            }
            else
            {
                workerRequirement.SetActive(false);
            }
        }
        else if (workerRequirement != null)
        {
            workerRequirement.SetActive(false);
        }

        MultiPhaseEquipment multiphase = manager.GetComponentData<MultiPhaseEquipment>(Entity);
        // An empty ItemId means nothing is in production, so the product text is cleared, the bar
        // is hidden and the idle status is shown.
        if (multiphase.ItemId == Guid.Empty)
        {
            productText.text = null;

            _progressBar.gameObject.SetActive(false);

            statusText.text = Localize.GetText("Worker/Idle");
        }
        else
        {
            int numRemainingPhases = WorkPhaseManager.GetNumRemainingPhases(Entity.Null, multiphase.ItemId);

            // check we have the right number of progress blocks
            DynamicBuffer<Equipment.ProcessingBlock> processingBlockBuffer = manager.GetBuffer<Equipment.ProcessingBlock>(Entity);
            // The block buffer can change length while the panel is open. The bar is rebuilt so
            // its block layout matches the new count.
            if (processingBlockBuffer.Length != _numProcessingBlocks)
            {
                _numProcessingBlocks = processingBlockBuffer.Length;
                MultiPhaseEquipment multiPhaseEquipment = manager.GetComponentData<MultiPhaseEquipment>(Entity);
                _progressBar.Initialize(Entity, numRemainingPhases);
            }

            // The bar is enabled here, and the status branches below may turn it off again in the
            // same call.
            _progressBar.gameObject.SetActive(true);
            _progressBar.SetProgress(multiphase.Progress / _numProcessingBlocks, numRemainingPhases);

            productText.text = Database.GetItem<Database.Ingredient>(multiphase.ItemId).LocalizedName;

            Cultivator cultivator = manager.GetComponentData<Cultivator>(Entity);

            // Status precedence: storage blocked first, then waiting for an operator, then normal
            // running. Only the last branch leaves the bar visible.
            if (cultivator.IsStorageBlocked)
            {
                statusText.text = Localize.GetText("Production/StorageTargetReached");
                _progressBar.gameObject.SetActive(false);
            }
            else if (manager.HasComponent<Equipment.NeedsOperator>(Entity) && !manager.HasComponent<Equipment.HasOperator>(Entity))
            {
                string waitingText = Localize.GetText("Equipment/WaitingForOperator");
                if (manager.HasComponent<Equipment.RequiredSkill>(Entity))
                {
                    Equipment.RequiredSkill skill = manager.GetComponentData<Equipment.RequiredSkill>(Entity);
                    // Fills the {Rank} and {WorkerType} placeholders in the localized text from
                    // the required skill.
                    waitingText = waitingText.Replace("{Rank}", Worker.GetWorkerRankText(skill.MinimumLevel));
                    waitingText = waitingText.Replace("{WorkerType}", Worker.GetWorkerSkillText(skill.Skill));
                }

                statusText.text = waitingText;
                _progressBar.gameObject.SetActive(false);
            }
            else
            {
                statusText.text = null;
                _progressBar.gameObject.SetActive(true);
            }
        }
    }

    /// <summary>
    /// Reads RequiredSkill with GetComponentData, so the entity must have that component. This
    /// panel is then hidden so the assign-worker panel replaces it.
    /// </summary>
    public virtual void OnAssignWorkerClick()
    {
        EntityManager manager = World.DefaultGameObjectInjectionWorld.EntityManager;

        Equipment.RequiredSkill requirement = manager.GetComponentData<Equipment.RequiredSkill>(Entity);
        GameManager.UIManager.assignWorkerPanel.Show(Entity, requirement.Skill, requirement.MinimumLevel, null);

        Hide();
    }

    public virtual void OnClick()
    {
        if (_selectionPanel != null)
        {
            return;
        }

        ShowProduction();
    }

    /// <summary>
    /// Builds the summary popup on the popup canvas. It holds a divider, one element for the
    /// ingredient in production, a second divider, and the choose-item element with null data.
    /// OnIngredientSelected relies on that null data to recognise the choose entry.
    /// </summary>
    void ShowProduction()
    {
        EntityManager manager = World.DefaultGameObjectInjectionWorld.EntityManager;

        GameObject panelPrefab = GameManager.AssetManager.GetAsset<GameObject>("GenericSelectionPanel");
        _selectionPanel = Instantiate(panelPrefab).GetComponent<SelectionPanel>();
        _selectionPanel.transform.SetParent(GameManager.UIManager.popupCanvas, false);

        Guid ingredientId = manager.GetComponentData<MultiPhaseEquipment>(Entity).ItemId;

        // A null prefab and an empty array start an empty list, which the calls below fill element
        // by element.
        _selectionPanel.Initialize(null, new object[0], Localize.GetText("UI/ChooseProduction"));
        _selectionPanel.AddDivider(0, Localize.GetText("OrderStatus/InProduction"));
        _selectionPanel.AddElement(listElementPrefab, new CultivatorIngredientListElement.ElementData() { ingredientId = ingredientId });
        _selectionPanel.AddDivider(2, "");

        var element = _selectionPanel.AddElement(chooseItemPrefab, null);

        _selectionPanel.Show();

        _selectionPanel.actionTextDivider.SetActive(false);

        // This single subscription stays in place when the list is swapped to seed artifacts.
        // OnIngredientSelected then forwards selections using _isPickingIngredient.
        _selectionPanel.OnElementSelected += OnIngredientSelected;

        {
            var buttonRect = element.GetGameObject().GetComponent<RectTransform>();
            if (buttonRect != null)
            {
                // The same button rect is registered for two tutorial steps so either step can
                // point at it.
                GameManager.Tutorial.Graphics.AddGraphicRect("TB_04.4", "chooseingredient", buttonRect, false, false, 0f, 0f);
                GameManager.Tutorial.Graphics.AddGraphicRect("TB_04B.5", "chooseingredient", buttonRect, false, false, 0f, 0f);
            }
        }

        GameManager.Tutorial.SetBarkGraphicState("TB_04B.5", (int)DialogueGraphicGroupState.Highlight);
    }

    /// <summary>
    /// Summary step: index -1 tears the popup down. Null data, the choose entry, switches to the
    /// seed list. The in-production element has non-null data, so picking it does nothing and
    /// leaves the popup open.
    /// </summary>
    void OnIngredientSelected(int index, object data)
    {
        if (_isPickingIngredient)
        {
            OnCultivatorIngredientSelected(index, data);
            return;
        }
        else
        {
            if (index != -1)
            {
                if (data == null)
                {
                    // user clicked on ingredient display. Show options.
                    _isPickingIngredient = true;
                    ShowSeedArtifacts();
                    return;
                }
            }
            else
            {
                // Unsubscribes before destroying. Setting _selectionPanel to null lets OnClick
                // open a new popup.
                _selectionPanel.OnElementSelected -= OnIngredientSelected;
                _selectionPanel.Hide();
                Destroy(_selectionPanel.gameObject);
                _selectionPanel = null;
            }
        }
    }

    void ShowSeedArtifacts()
    {
        EntityManager manager = World.DefaultGameObjectInjectionWorld.EntityManager;

        Cultivator c = manager.GetComponentData<Cultivator>(Entity);

        // Prefab is named in the query because Entities queries skip prefab entities unless that
        // component is requested. The query therefore matches the seed-artifact prefab entities
        // themselves.
        EntityQuery query = manager.CreateEntityQuery(new ComponentType[] { typeof(SeedArtifact), typeof(EntityPrefab), typeof(Prefab) });
        List<CultivatorIngredientListElement.ElementData> data = new List<CultivatorIngredientListElement.ElementData>();
        // Both arrays come from the same query, so index i refers to the same entity in each.
        NativeArray<EntityPrefab> prefabs = query.ToComponentDataArray<EntityPrefab>(Allocator.Temp);
        NativeArray<SeedArtifact> seedArtifacts = query.ToComponentDataArray<SeedArtifact>(Allocator.Temp);

        for (int i = 0; i < seedArtifacts.Length; i++)
        {
            int numAvailable = Artifacts.GetNumAvailable(prefabs[i].Id);
            if (numAvailable == 0)
            {
                continue;
            }

            Database.Ingredient item = Database.GetItem<Database.Ingredient>(seedArtifacts[i].ResultIngredient);
            // Drops seeds whose resulting ingredient belongs to a different group than the
            // cultivator accepts.
            if (item.GroupId != c.IngredientGroupId)
            {
                continue;
            }

            CultivatorIngredientListElement.ElementData d = new CultivatorIngredientListElement.ElementData()
            {
                prefabId = prefabs[i].Id,
                ingredientId = seedArtifacts[i].ResultIngredient,
                numAvailable = numAvailable
            };
            data.Add(d);
        }

        object[] elementData = new object[data.Count + 1];
        // Index 0 is a leading entry with an empty prefabId and no ingredientId set. Choosing it
        // still goes through Cultivator.ChangeIngredient with those values.
        elementData[0] = new CultivatorIngredientListElement.ElementData() { prefabId = Guid.Empty };
        for (int i = 0; i < data.Count; i++)
        {
            elementData[i + 1] = data[i];
        }

        // Re-initializes the open popup in place instead of creating a new one.
        _selectionPanel.Initialize(listElementPrefab, elementData, Localize.GetText("UI/ChooseProduction"));

        // The element data already holds the values copied out of the native arrays, so the
        // temporary arrays and the query can be released now.
        prefabs.Dispose();
        seedArtifacts.Dispose();
        query.Dispose();
    }

    /// <summary>
    /// Any selection, including -1, closes the popup. The ingredient is changed only when index is
    /// not -1.
    /// </summary>
    void OnCultivatorIngredientSelected(int index, object data)
    {
        if (index != -1)
        {
            CultivatorIngredientListElement.ElementData elementData = (CultivatorIngredientListElement.ElementData)data;
            var ingredientId = elementData.ingredientId;
            Cultivator.ChangeIngredient(Entity, ingredientId, elementData.prefabId);
        }

        _selectionPanel.OnElementSelected -= OnIngredientSelected;
        _selectionPanel.Hide();
        Destroy(_selectionPanel.gameObject);
        _selectionPanel = null;
    }
}
