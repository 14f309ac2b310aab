/*
 * Shows a floating info panel for one equipment entity, read from the default ECS world. Show
 * looks at the owner's components to decide whether the production button appears, what its label
 * says, and whether the progress bar and usage-statistics tooltip are set up. Show also registers
 * tutorial highlight areas. UpdatePosition keeps the panel above the entity on screen.
 * UpdateContents rebuilds the title, worker requirement, product icon and status text when a
 * refresh is due, and moves the progress bar on every call. Show must run first, because it sets
 * _isMachine and _numProcessingBlocks, which UpdateContents and the progress code rely on.
 */
using System;
using System.Text;
using TMPro;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.UI;
using Unity.Entities;
using Unity.Transforms;
using static Inventory;
using static Equipment;

public class EquipmentPanel : EntityUIPanel, IHideable
{
    public TextMeshProUGUI title;

    public TextMeshProUGUI buttonText;

    // instantiate these
    public GameObject productionPanelPrefab;
    public GameObject cultivatorElementPrefab;

    public GameObject statusPanel;
    public TextMeshProUGUI productText;
    public TextMeshProUGUI statusText;
    public Button assignWorkerButton;
    public Button productionButton;

    public GameObject workerRequirement;
    public Image requiredSkillIcon;
    public TextMeshProUGUI requiredSkillLevel;
    public Sprite[] requiredSkillIcons;

    public GameObject potionIconBg;
    public Image potionIcon;

    ProcessingProgressBar _progressBar;

    /// <summary>
    /// Divisor that turns raw progress into the bar's fraction. It is set in Show, and
    /// UpdateProgressBlocks resets it whenever the ProcessingBlock buffer length changes.
    /// </summary>
    int _numProcessingBlocks;
    bool _isMachine;
    private InventoryUnit _processingOutput;
    private string _processingUnitName;

    public AssetReference clickPanelPrefab;
    EntityUIPanel _clickPanel;

    public UIPanelOptions panelOptions;

    protected SelectionPanel _selectionPanel;

    /// <summary>
    /// Flips on every OnClick call, so every second click is swallowed instead of opening another
    /// production panel.
    /// </summary>
    bool _isClicked;

    public override void Show(Entity owner, GameObject targetObject, Transform parent)
    {
        base.Show(owner, targetObject, parent);

        _targetObject = targetObject;

        // May be null; every later use checks for that first.
        _progressBar = GetComponentInChildren<ProcessingProgressBar>();

        var entityManager = World.DefaultGameObjectInjectionWorld.EntityManager;
        _isMachine = entityManager.HasComponent<Equipment.Machine>(owner);
        // The block count and progress bar are set up only for machines or multi-phase equipment.
        // Other equipment gets no production button.
        if (_isMachine || entityManager.HasComponent<MultiPhaseEquipment>(owner))
        {
            var buffer = entityManager.GetBuffer<Equipment.ProcessingBlock>(Entity);
            _numProcessingBlocks = buffer.Length;

            // initialize the remaining phases label
            var numRemaining = 0;
            if (entityManager.HasComponent<MultiPhaseEquipment>(owner))
            {
                var multiPhase = entityManager.GetComponentData<MultiPhaseEquipment>(owner);
                // The owner entity is passed only when CanSplitWork is false. With split work the
                // query uses Entity.Null together with the item id.
                numRemaining = WorkPhaseManager.GetNumRemainingPhases(multiPhase.CanSplitWork ? Entity.Null : owner, multiPhase.ItemId);
            }

            if (_progressBar != null)
            {
                _progressBar.Initialize(owner, numRemaining);
            }

            if (productionButton != null)
            {
                // The button shows for anything that is not a bottler and has a production status,
                // a cooker or a marketing desk. The hover callback is hooked only when the button
                // is visible.
                productionButton.gameObject.SetActive(!entityManager.HasComponent<Equipment.Bottler>(owner) &&
                    (entityManager.HasComponent<Equipment.ProductionStatus>(owner) ||
                        entityManager.HasComponent<Equipment.Cooker>(owner) ||
                        entityManager.HasComponent<MarketingDesk>(owner)));
                if (productionButton.gameObject.activeSelf)
                {
                    productionButton.GetComponent<HoverTracker>().OnHoverStateChanged = OnButtonHoverChanged;
                }
            }

            if (buttonText != null)
            {
                // Cleared first, so equipment that matches none of the branches below ends up with
                // an empty label.
                buttonText.text = null;
            }

            // Label priority: a processor machine, then a machine with a cooker or growing
            // artifact, then an alchemy lab, then a marketing desk.
            if (_isMachine)
            {
                var machine = entityManager.GetComponentData<Equipment.Machine>(owner);
                if (machine.IsProcessor)
                {
                    buttonText.text = Localize.GetText("UI/ChooseProcess");
                }
                else if (entityManager.HasComponent<Equipment.Cooker>(owner) || entityManager.HasComponent<GrowingArtifact>(owner))
                {
                    buttonText.text = Localize.GetText("CabinetPanel/ChoosePotion");
                }
            }
            else if (entityManager.HasComponent<AlchemyLab>(owner))
            {
                buttonText.text = Localize.GetText("CabinetPanel/ChoosePotion");
            }
            else if (entityManager.HasComponent<MarketingDesk>(owner))
            {
                buttonText.text = Localize.GetText("UI/ChooseAction");
            }
        }
        else
        {
            productionButton.gameObject.SetActive(false);
        }

        // The usage tooltip is built here only, once per Show. UpdateContents does not refresh it
        // while the panel stays open.
        if (entityManager.HasComponent<EquipmentStateRecord>(owner))
        {
            var tooltip = statusPanel.GetComponent<Tooltip>();
            if (tooltip != null)
            {
                GetUsageStatistics(tooltip);
            }
        }

        {
            // Registers the production button's rect under two tutorial step ids, so either step
            // can highlight it.
            var rt = productionButton.GetComponent<RectTransform>();
            if (rt != null)
            {
                GameManager.Tutorial.Graphics.AddGraphicRect("TB_01.9", "choosebutton", rt);
                GameManager.Tutorial.Graphics.AddGraphicRect("TB_11B.2", "choosemarketing", rt);
            }
        }
        
        {
            var rt = workerRequirement.GetComponent<RectTransform>();
            if (rt != null)
            {
                GameManager.Tutorial.Graphics.AddGraphicRect("TB_03B.7", "workerrequirement", rt);
            }
        }

        // Show sets these four bark graphic states to 1 and Hide sets them back to 0. Any step
        // added here needs a matching reset in Hide.
        GameManager.Tutorial.SetBarkGraphicState("TB_01.9", 1);
        GameManager.Tutorial.SetBarkGraphicState("TB_03B.1", 1);
        GameManager.Tutorial.SetBarkGraphicState("TB_03B.7", 1);
        GameManager.Tutorial.SetBarkGraphicState("TB_11B.2", 1);
    }

    public override void Hide()
    {
        base.Hide();

        if (_progressBar != null)
        {
            _progressBar.Hide();
        }
        // Drops the object passed to Show. OnClick hands this reference to the production panel.
        _targetObject = null;

        GameManager.Tutorial.SetBarkGraphicState("TB_01.9", 0, 1);
        GameManager.Tutorial.SetBarkGraphicState("TB_03B.1", 0, 1);
        GameManager.Tutorial.SetBarkGraphicState("TB_03B.7", 0);
        GameManager.Tutorial.SetBarkGraphicState("TB_11B.2", 0, 1);
    }

    public override void UpdatePosition()
    {
        var entityManager = World.DefaultGameObjectInjectionWorld.EntityManager;
        var translation = entityManager.GetComponentData<Translation>(Entity);
        var constructionData = entityManager.GetComponentData<ConstructionData>(Entity);
        // Anchors at the entity's top edge: translation y plus half the construction height, then
        // WorldOffset. For example, y = 4 with Size.y = 2 gives 5 before the offset.
        var anchor = new Vector3(translation.Value.x, translation.Value.y + constructionData.Size.y / 2f, 0) + (Vector3)WorldOffset;
        var rt = (RectTransform)transform;
        var screenPoint = RectTransformUtility.WorldToScreenPoint(Camera.main, anchor);
        // A null camera is what Unity expects for a Screen Space Overlay canvas when mapping a
        // screen point into the parent rect.
        RectTransformUtility.ScreenPointToLocalPointInRectangle((RectTransform)transform.parent, screenPoint, null, out var localPosition);
        rt.anchoredPosition = localPosition;
    }

    public override void UpdateContents(EntityManager manager)
    {
        // Machines force a refresh while doing multi-phase work or when Machine.StateChanged is
        // set. Other equipment refreshes only if NeedsUpdate was set elsewhere.
        if (NeedsUpdate == false && _isMachine)
        {
            if (manager.HasComponent<MultiPhaseEquipment>(Entity))
            {
                // always update when doing multi-phase work
                NeedsUpdate = true;
            }
            else if (manager.GetComponentData<Equipment.Machine>(Entity).StateChanged)
            {
                NeedsUpdate = true;
            }
        }

        if (NeedsUpdate)
        {
            string nameString = null;
            if (manager.HasComponent<EntityPrefab>(Entity))
            {
                var prefab = manager.GetComponentData<EntityPrefab>(Entity);
                // The localization key is the prefab name followed by "/Name".
                nameString = Localize.GetText(prefab.PrefabName.ToString() + "/Name");
            }
            if (manager.HasComponent<PrefabInstanceId>(Entity))
            {
                var instanceId = manager.GetComponentData<PrefabInstanceId>(Entity).Id;
                // C# treats a null string as empty here. Without an EntityPrefab, instance 3 gives
                // the title " 3".
                nameString += " " + instanceId;
            }
            title.text = nameString;

            if (workerRequirement != null)
            {
                if (manager.HasComponent<Equipment.RequiredSkill>(Entity))
                {
                    var requiredSkill = manager.GetComponentData<Equipment.RequiredSkill>(Entity);
                    if (requiredSkill.MinimumLevel > 0)
                    {
                        workerRequirement.SetActive(true);
                        requiredSkillLevel.text = requiredSkill.MinimumLevel.ToString();
                        // Indexed by the skill enum cast to int, so requiredSkillIcons must be
                        // ordered to match that enum.
                        requiredSkillIcon.sprite = requiredSkillIcons[(int)requiredSkill.Skill];

                        var tooltip = workerRequirement.GetComponent<Tooltip>();
                        if (tooltip != null)
                        {
                            var str = Localize.GetText("Equipment/WorkerRequirement");
                            // Fills the {Rank} and {WorkerType} placeholders in the localized
                            // template with the required rank and skill text.
                            str = str.Replace("{Rank}", Worker.GetWorkerRankText(requiredSkill.MinimumLevel));
                            str = str.Replace("{WorkerType}", Worker.GetWorkerSkillText(requiredSkill.Skill));
                            tooltip.SetText(str, null, TextAlignmentOptions.Center);
                        }
                    }
                }
                else
                {
                    workerRequirement.SetActive(false);
                }
            }

            // A product is resolved only while ProductionStatus is Working. The source depends on
            // the equipment: a cooker's active order, an alchemy lab's output, or a bottler's
            // machine output.
            Entity product = Entity.Null;
            if (manager.HasComponent<Equipment.ProductionStatus>(Entity))
            {
                var productionStatus = manager.GetComponentData<Equipment.ProductionStatus>(Entity);
                if (productionStatus.State == Equipment.ProductionState.Working)
                {
                    if (manager.HasComponent<Equipment.Cooker>(Entity))
                    {
                        // ActiveOrderIndex is used directly as the index into the ProductionOrder
                        // buffer.
                        product = manager.GetBuffer<ProductionOrder>(Entity)[productionStatus.ActiveOrderIndex].Product;
                    }
                    else if (manager.HasComponent<AlchemyLab>(Entity))
                    {
                        var alchemyLab = manager.GetComponentData<AlchemyLab>(Entity);
                        product = Inventory.Database.GetUnit(alchemyLab.Output.ItemId).entity;
                    }
                    else if (manager.HasComponent<Equipment.Bottler>(Entity))
                    {
                        var machine = manager.GetComponentData<Equipment.Machine>(Entity);
                        var id = machine.Output.ItemId;
                        // A bottler with no output item set falls back to the ResultItemId of the
                        // first unit in its first inventory. If that inventory is empty, the id
                        // stays Guid.Empty.
                        if (id == Guid.Empty)
                        {
                            var ie = manager.GetBuffer<InventoryEntities>(Entity)[0];
                            var inv = manager.GetBuffer<InventoryUnit>(ie.Value);
                            if (inv.Length > 0)
                            {
                                id = inv[0].ResultItemId;
                            }
                        }
                        product = Inventory.Database.GetUnit(id).entity;
                    }
                }
            }

            if (_isMachine || manager.HasComponent<MultiPhaseEquipment>(Entity))
            {
                statusPanel.SetActive(true);
                // BuildMachineText also fills productText and may set its ingredient tooltip, so
                // it runs even when it returns null.
                statusText.text = BuildMachineText(manager, product);
            }
            else
            {
                statusPanel.SetActive(false);
            }

            Sprite bottleSprite = null;
            if (product != Entity.Null)
            {
                bottleSprite = GameManager.UIManager.bottleIconManager.GetBottleSprite(product, true);
            }
            // When a bottle sprite exists, the icon replaces the button label. Bottlers also get a
            // non-interactable button.
            if (bottleSprite != null)
            {
                potionIconBg.SetActive(true);
                potionIcon.sprite = bottleSprite;
                buttonText.gameObject.SetActive(false);
                productionButton.interactable = !manager.HasComponent<Equipment.Bottler>(Entity);
            }
            else
            {
                potionIconBg.SetActive(false);
                buttonText.gameObject.SetActive(true);
            }
        }

        // Runs on every call, whatever NeedsUpdate says. Processing takes precedence over
        // multi-phase work, and while the bar is visible the status text is hidden.
        if (manager.HasComponent<Equipment.Processing>(Entity))
        {
            UpdateProgressBlocks(manager);
            var processing = manager.GetComponentData<Equipment.Processing>(Entity);
            statusText.gameObject.SetActive(false);
            if (_progressBar != null)
            {
                _progressBar.gameObject.SetActive(true);
                // The fraction is Progress divided by the current block count.
                // UpdateProgressBlocks runs first, so the divisor matches the buffer.
                _progressBar.SetProgress(processing.Progress / _numProcessingBlocks, 0);
            }
        }
        else if (manager.HasComponent<MultiPhaseEquipment>(Entity) && manager.HasComponent<MultiPhaseEquipment.Operating>(Entity) &&
            (manager.HasComponent<Equipment.NeedsOperator>(Entity) == false || manager.HasComponent<Equipment.HasOperator>(Entity)))
        {
            var multiPhase = manager.GetComponentData<MultiPhaseEquipment>(Entity);
            // Same remaining-phase query as in Show. The bar receives it on each update.
            var numRemaining = WorkPhaseManager.GetNumRemainingPhases(multiPhase.CanSplitWork ? Entity.Null : Entity, multiPhase.ItemId);
            UpdateProgressBlocks(manager);
            statusText.gameObject.SetActive(false);
            if (_progressBar != null)
            {
                _progressBar.gameObject.SetActive(true);
                _progressBar.SetProgress(multiPhase.Progress / _numProcessingBlocks, numRemaining);
            }
        }
        else
        {
            if (_progressBar != null)
            {
                _progressBar.gameObject.SetActive(false);
            }
            statusText.gameObject.SetActive(true);
        }
    }

    /// <summary>
    /// Only matters while the potion icon covers the button. Hovering dims the icon to half alpha
    /// and shows the choose label over it, and leaving restores both.
    /// </summary>
    void OnButtonHoverChanged(bool hover)
    {
        if (potionIconBg.activeSelf)
        {
            potionIconBg.GetComponent<CanvasGroup>().alpha = hover ? 0.5f : 1;
            buttonText.text = Localize.GetText("CabinetPanel/ChoosePotion");
            buttonText.gameObject.SetActive(hover);
        }
    }

    /// <summary>
    /// Re-initializes the bar only when the block count changes. For example, if Show saw 2 blocks
    /// and the buffer now has 3, the bar is reset and later progress is divided by 3.
    /// </summary>
    void UpdateProgressBlocks(EntityManager manager)
    {
        var buffer = manager.GetBuffer<Equipment.ProcessingBlock>(Entity);
        if (buffer.Length != _numProcessingBlocks)
        {
            _numProcessingBlocks = buffer.Length;

            // initialize the remaining phases label
            var numRemaining = 0;
            if (manager.HasComponent<MultiPhaseEquipment>(Entity))
            {
                var multiPhase = manager.GetComponentData<MultiPhaseEquipment>(Entity);
                numRemaining = WorkPhaseManager.GetNumRemainingPhases(multiPhase.CanSplitWork ? Entity.Null : Entity, multiPhase.ItemId);
            }

            if (_progressBar != null)
            {
                _progressBar.Initialize(Entity, numRemaining);
            }
        }
    }

    /// <summary>
    /// Returns the status line and, as a side effect, sets productText. With a ProductionStatus in
    /// the Idle state, it returns the idle text right away and leaves the product text empty.
    /// </summary>
    protected virtual string BuildMachineText(EntityManager manager, Entity product)
    {
        // Stays Idle when there is no ProductionStatus, but the early return above needs that
        // component, so such equipment still falls through to the checks below.
        Equipment.ProductionState state = Equipment.ProductionState.Idle;
        if (manager.HasComponent<Equipment.ProductionStatus>(Entity))
        {
            var productionStatus = manager.GetComponentData<Equipment.ProductionStatus>(Entity);
            state = productionStatus.State;

            if (state == Equipment.ProductionState.Idle)
            {
                productText.text = "";
                return Localize.GetText("Worker/Idle");
            }
        }

        var str = "";
        if (product != Entity.Null)
        {
            if (manager.HasComponent<Potion>(product))
            {
                var potion = manager.GetComponentData<Potion>(product);
                str = potion.Name.ToString();

                // Only potion products get the ingredient tooltip.
                ShowProductIngredientStatus(product);
            }
            else if (manager.HasComponent<AlchemyLab>(Entity))
            {
                var lab = manager.GetComponentData<AlchemyLab>(Entity);
                str = lab.Output.GetDescription(true);
            }
        }
        else if (manager.HasComponent<Equipment.Processing>(Entity) || manager.HasComponent<Equipment.WaitingForInput>(Entity) || manager.HasComponent<Equipment.NeedsOperator>(Entity))
        {
            if (manager.HasComponent<Equipment.Machine>(Entity))
            {
                var machine = manager.GetComponentData<Equipment.Machine>(Entity);
                if (machine.IsProcessor)
                {
                    var productionStatus = manager.GetComponentData<Equipment.ProductionStatus>(Entity);
                    var orders = manager.GetBuffer<ProductionOrder>(Entity);
                    // The active order is described only when its index falls inside the order
                    // buffer.
                    if (productionStatus.ActiveOrderIndex >= 0 && productionStatus.ActiveOrderIndex < orders.Length)
                    {
                        var item = orders[productionStatus.ActiveOrderIndex].Item;
                        // Marks the machine's own process on the item so the description shows the
                        // item as this machine will output it.
                        item.Processes.SetBits((int)machine.Process, true);
                        str = item.GetDescription(true);
                    }
                }
            }
        }
        productText.text = str;

        // Message priority: storage blocked (from the production state or a cultivator flag), then
        // waiting for input, then waiting for an operator. The operator message is returned only
        // when the entity has a RequiredSkill; every other case returns null.
        if (state == Equipment.ProductionState.StorageBlocked ||
            (manager.HasComponent<Cultivator>(Entity) && manager.GetComponentData<Cultivator>(Entity).IsStorageBlocked))
        {
            return Localize.GetText("Production/StorageTargetReached");
        }

        if (manager.HasComponent<Equipment.WaitingForInput>(Entity))
        {
            return Localize.GetText("UI/WaitingForMaterials");
        }
        if (manager.HasComponent<Equipment.NeedsOperator>(Entity) && manager.HasComponent<Equipment.HasOperator>(Entity) == false)
        {
            var message = Localize.GetText("Equipment/WaitingForOperator");
            if (manager.HasComponent<Equipment.RequiredSkill>(Entity))
            {
                var requiredSkill = manager.GetComponentData<Equipment.RequiredSkill>(Entity);
                message = message.Replace("{Rank}", Worker.GetWorkerRankText(requiredSkill.MinimumLevel));
                message = message.Replace("{WorkerType}", Worker.GetWorkerSkillText(requiredSkill.Skill));
                return message;
            }
        }

        return null;
    }

    /// <summary>
    /// Builds the tooltip from the recipe unit's InventoryUnit buffer, one line per ingredient,
    /// with a TextMeshPro sprite in front of each name.
    /// </summary>
    protected virtual void ShowProductIngredientStatus(Entity product)
    {
        var tooltip = productText.GetComponent<Tooltip>();
        if (tooltip == null)
        {
            return;
        }

        var entityManager = World.DefaultGameObjectInjectionWorld.EntityManager;
        var potion = entityManager.GetComponentData<Potion>(product);
        var recipeHandle = Inventory.Database.GetUnit(potion.RecipeId).entity;
        var inventory = entityManager.GetBuffer<InventoryUnit>(recipeHandle);
        var sb = new StringBuilder();
        foreach (var unit in inventory)
        {
            var item = GameManager.UIManager.ledgerPanel.ingredientsPanel.GetIngredientData(unit);

            string spriteName = null;
            if (item.isProduced == false)
            {
                spriteName = "RedWarning";
            }
            else
            {
                // Red means the ingredient is not produced at all. Green means it is produced and
                // in stock. Yellow means it is produced but the amount is zero or less.
                spriteName = item.amount > 0 ? "GreenCheckmark" : "YellowWarning";
            }

            sb.Append($"<sprite name=\"{spriteName}\"> {item.ingredientName}\n");
        }
        tooltip.SetText(sb.ToString(), null, TextAlignmentOptions.Left);
    }

    protected virtual void GetUsageStatistics(Tooltip tooltip)
    {
        var stats = EquipmentStateRecord.GetStatistics(Entity);
        var sb = new StringBuilder();
        sb.Append(Localize.GetText("UI/EquipmentState/LastDay"));
        sb.Append("\n");
        // Starts at index 1, so the state at index 0 is never listed. Only states with a share
        // above zero get a line.
        for (int i = 1; i < stats.Length; ++i)
        {
            if (stats[i] > 0)
            {
                var state = "";
                switch ((EquipmentState)i)
                {
                    case EquipmentState.Idle: state = Localize.GetText("Worker/Idle"); break;
                    case EquipmentState.Working: state = Localize.GetText("UI/EquipmentState/Active"); break;
                    case EquipmentState.WaitingForInput: state = Localize.GetText("UI/WaitingForMaterials"); break;
                    case EquipmentState.WaitingForOperator: state = Localize.GetText("UI/EquipmentState/WaitingForOperator"); break;
                    case EquipmentState.Stalled: state = Localize.GetText("UI/EquipmentState/Stalled"); break;
                }

                // Each share is rounded to a percentage, for example 0.257 becomes 26 plus the
                // localized percent sign. The zero line height keeps the right-aligned number and
                // the state name at pos 72px on the same line.
                sb.Append($"<line-height=0><width=60px><align=right>{Utils.RoundToInt(stats[i] * 100)}{Localize.GetPercentSign()}</align></width>\n</line-height><pos=72px>{state}\n");
            }
        }
        tooltip.SetText(sb.ToString(), null, TextAlignmentOptions.Left);
    }

    public virtual void OnAssignWorkerClick()
    {
        var entityManager = World.DefaultGameObjectInjectionWorld.EntityManager;
        // Reads RequiredSkill without checking for it, so this handler suits only equipment that
        // has that component.
        var data = entityManager.GetComponentData<Equipment.RequiredSkill>(Entity);
        GameManager.UIManager.assignWorkerPanel.Show(Entity, data.Skill, data.MinimumLevel, null);
        // Closes this panel once the worker assignment panel has been opened.
        Hide();
    }

    public virtual void OnClick()
    {
        // Every second click only resets the flag.
        if (_isClicked)
        {
            _isClicked = false;
            return;
        }

        if (World.DefaultGameObjectInjectionWorld.EntityManager.HasComponent<Equipment.ProductionStatus>(Entity))
        {
            // spawn the production panel
            var panel = Instantiate(productionPanelPrefab).GetComponent<ProductionPanel>();
            // Parented to the popup canvas and placed at this panel's anchored position, passing
            // the target object stored by Show.
            panel.transform.SetParent(GameManager.UIManager.popupCanvas, false);
            panel.Show(_targetObject, ((RectTransform)transform).anchoredPosition, Entity);
        }

        _isClicked = true;
    }
}
