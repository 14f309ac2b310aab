/*
 * A floating panel over a cabinet shows the one potion its storage inventory is set to stock and
 * lets the player change it. UpdateContents redraws the texts only when the inventory holder
 * reports a change or NeedsUpdate is already set. OnButtonClicked opens a CabinetPotionPicker. A
 * choice goes straight to SetStockedPotion when the cabinet is empty. Replacing a stocked potion
 * instead goes through a confirm dialog with the game paused, and also cancels delivery orders for
 * other items. SetStockedPotion rewrites the inventory buffer and raises the change flags so the
 * next UpdateContents redraws.
 */
using UnityEngine;
using UnityEngine.InputSystem.UI;
using UnityEngine.UI;
using TMPro;
using Unity.Collections;
using Unity.Entities;
using static InputManager;
using System;
using static GameTimeSystem;

public class CabinetPanel : EntityUIPanel, IHideable
{
    public TextMeshProUGUI title;
    public TextMeshProUGUI potionText;
    public TextMeshProUGUI descriptionText;
    public TextMeshProUGUI amountText;
    public GameObject selectButton;
    public GameObject potionButton;

    public Image potionImage;

    public GameObject potionPickerPrefab;
    
    private SpriteRenderer _spriteRenderer;
    /// <summary>
    /// Guid.Empty means nothing is stocked. After each refresh it mirrors the first unit of the
    /// cabinet inventory, and OnPotionSelected compares new choices against it.
    /// </summary>
    private Guid _selectedPotionId; //Guid

    public override void Show(Entity owner, GameObject targetObject, Transform parent)
    {
        // Registers the select button as the TB_01.13 target at state 1. The picker moves the
        // tutorial to state 2 using its first potion row.
        base.Show(owner, targetObject, parent);

        _targetObject = targetObject;
        _spriteRenderer = targetObject.GetComponent<SpriteRenderer>();

        var rect = selectButton.GetComponent<RectTransform>();
        if (rect != null)
        {
            GameManager.Tutorial.Graphics.AddGraphicRect("TB_01.13", "choosepotion", rect);
            GameManager.Tutorial.SetBarkGraphicState("TB_01.13", 1);
        }
    }

    public override void Hide()
    {
        base.Hide();
    }

    /// <summary>
    /// Places the panel half the cabinet's construction height above the target. It converts world
    /// to screen with the main camera, then screen to the parent's local space with a null camera,
    /// as a screen-space overlay canvas expects. Example: a target at y 5 with Size.y 2 is
    /// projected from y 6.
    /// </summary>
    public override void UpdatePosition()
    {
        var em = World.DefaultGameObjectInjectionWorld.EntityManager;
        var cd = em.GetComponentData<ConstructionData>(Entity);

        var pos = _targetObject.transform.position;
        pos.y += cd.Size.y / 2f;

        var rect = (RectTransform)transform;
        var screenSpace = RectTransformUtility.WorldToScreenPoint(Camera.main, pos);

        RectTransformUtility.ScreenPointToLocalPointInRectangle((RectTransform)transform.parent, screenSpace, null, out var localpoint);

        rect.anchoredPosition = localpoint;
    }

    /// <summary>
    /// The holder's ChangedThisFrame flag raises NeedsUpdate, and the texts are rebuilt only while
    /// NeedsUpdate is set.
    /// </summary>
    public override void UpdateContents(EntityManager manager)
    {
        var storageUnit = manager.GetComponentData<Storage.StorageUnit>(Entity);
        var inventory = storageUnit.Inventory;

        var invHolder = manager.GetComponentData<Inventory.InventoryHolder>(storageUnit.Inventory);
        if (!NeedsUpdate && invHolder.ChangedThisFrame)   //we don't need to update always (evert frame) we just need to do it when the contents change + player interacts with UI 
        {
            NeedsUpdate = true;
        }
        
        if (NeedsUpdate)
        {
            var cabinetData = manager.GetComponentData<EntityPrefab>(Entity); //this is for the title translation
            title.text = Localize.GetText(cabinetData.PrefabName.ToString() + "/Name"); //the "Name" instead of "LocalizedName" because we don't want the "()" there

            var invUnits = manager.GetBuffer<InventoryUnit>(inventory);
            // An empty buffer means no potion is assigned, so the select button is shown and
            // _selectedPotionId is reset.
            if (invUnits.Length == 0)
            {
                potionText.text            = Localize.GetText("CabinetPanel/NoPotionStocked");
                descriptionText.text       = "";
                amountText.text            = "";
                potionButton.SetActive(false);
                selectButton.SetActive(true);
                _selectedPotionId          = Guid.Empty;
            }
            else
            {
                //we need to get the recipe info to get the name of the ingredients
                var potionEntity = Inventory.Database.GetUnit(invUnits[0].ItemId).entity;
                var potionComp   = manager.GetComponentData<Potion>(potionEntity);
                var potionAttrib = manager.GetBuffer<PotionAttribute>(potionEntity);
                var baseRecipe   = Database.GetItem<Database.PotionRecipe>(potionComp.BaseRecipeId);
                
                var sprite = GameManager.UIManager.bottleIconManager.GetBottleSprite(potionEntity, false);

                potionText.text      = potionComp.Name.ToString();
                descriptionText.text = potionComp.GetLocalizedPriceRange() + " " + baseRecipe.LocalizedNameWithIcons;
                // Only the first unit is shown, because SetStockedPotion leaves at most one unit
                // in the buffer.
                amountText.text      = invUnits[0].StackCount.ToString();
                potionImage.sprite   = sprite;
                potionButton.SetActive(true);
                selectButton.SetActive(false);
                _selectedPotionId    = invUnits[0].ItemId;
            }
        }
    }

    /// <summary>
    /// Each click creates a new picker, since the picker destroys itself on Hide. It is parented
    /// beside this panel without keeping world position, so both anchored positions share one
    /// space, and it opens at this panel's position with the None row allowed.
    /// </summary>
    public void OnButtonClicked()
    {
        var potionPicker = Instantiate(potionPickerPrefab).GetComponent<CabinetPotionPicker>();
        potionPicker.transform.SetParent(transform.parent, false);
        potionPicker.OnPotionSelected = OnPotionSelected;
        potionPicker.title.text = Localize.GetText("CabinetPanelList/ChoosePotion"); //setting title here to avoid the "found asset but not of type" error 
        
        var panelRect = (RectTransform)transform;
        potionPicker.Show(panelRect.anchoredPosition, true);
    }

    /// <summary>
    /// Example: with nothing stocked, picking None returns at the first check. With potion A
    /// stocked, picking B or None pauses the game (if it is running) and asks for confirmation.
    /// Only an empty cabinet takes the direct path.
    /// </summary>
    private void OnPotionSelected(Guid potionId)
    {
        if (potionId == _selectedPotionId)
            return; //we chose the same potion we have in the cabinet

        if (_selectedPotionId != Guid.Empty)
        {
            GameTimeSystem gameTimeSys = World.DefaultGameObjectInjectionWorld.GetExistingSystem<GameTimeSystem>();
            if (!gameTimeSys.IsPaused)
                gameTimeSys.PauseGame(true);
            
            GameManager.UIManager.ShowConfirmDialog(Localize.GetText("CabinetPanel/ChoosePotion"),
                                                    Localize.GetText("UI/CabinetRestockWarning"),
                                                    Localize.GetText("UI/Ok"),
                                                    Localize.GetText("UI/Cancel"),
                                                    (result) => OnSwitchPotionConfirmed(result, potionId), false); 
        }
        else
        {
            _selectedPotionId = potionId;
            SetStockedPotion();
            CheckTutorialAndGoals(potionId);
        }
    }

    //setting the potion in the cabinet's storage
    private void SetStockedPotion()
    {
        EntityManager manager       = World.DefaultGameObjectInjectionWorld.EntityManager;
        var           storageUnit   = manager.GetComponentData<Storage.StorageUnit>(Entity);
        var           invHolder     = manager.GetComponentData<Inventory.InventoryHolder>(storageUnit.Inventory);
        var           invUnits      = manager.GetBuffer<InventoryUnit>(storageUnit.Inventory);
        var           potionQuery   = manager.CreateEntityQuery(ComponentType.ReadOnly<Potion>(), ComponentType.ReadOnly<PlayerProduct>());
        
        
        //set the inventory (buffer)
        invUnits.Clear();
        // Clearing first and adding at most one unit keeps the cabinet to a single potion type.
        // Choosing None leaves the buffer empty and raises an AllClear status event for this
        // equipment.
        if (_selectedPotionId != Guid.Empty)
        {
            var newPotion = InventoryUnit.MakeItem(_selectedPotionId, 0, InventoryItemType.Potion);
            newPotion.MaxStack = 0; //this is so that it can be stocked continuously
            invUnits.Add(newPotion);

            //if this is the first time that we are stocking with this potion then record the time; only record if not already stocked
            var potionEntities = potionQuery.ToEntityArray(Allocator.TempJob);
            // The relaunch achievement is unlocked on every match. TimeFirstStocked is written
            // only while it is still 0, so later restocks keep the first time.
            foreach (var potionEntity in potionEntities)
            {
                Potion potionComp = manager.GetComponentData<Potion>(potionEntity);
                if (potionComp.Id == _selectedPotionId)
                {
                    if (potionComp.ProductUpdateType == Potion.UpdateType.Relaunch)
                        GameManager.Instance.Achievements.UnlockAchievement("ACH_RELAUNCH_POTION");

                    if (potionComp.TimeFirstStocked == 0)
                    {
                        potionComp.TimeFirstStocked = World.DefaultGameObjectInjectionWorld.GetExistingSystem<GameTimeSystem>().CurrentTime;
                        manager.SetComponentData<Potion>(potionEntity, potionComp);
                        Debug.LogWarning("First stocked " + potionComp.TimeFirstStocked);
                        break;
                    }
                }
            }

            // While BranchOut is unlocked, stocking any potion marks its subgoal 4 done.
            var goalId = Database.GetItem<Database.Goal>("BranchOut").Id;
            if (GameManager.Goals.GetGoalStatus(goalId) == Database.Goal.Status.Unlocked)
            {
                var subgoal = 4;
                GameManager.Goals.SetSubgoalStatus(goalId, subgoal, Database.Goal.Status.Done);
            }
            
            potionEntities.Dispose();
        }
        else
        {
            //opt out
            GameEvent.Create(new EquipmentStatusChange()
            {
                Equipment = Entity,
                SetStatus = EquipmentStatusType.AllClear
            });
        }

        potionQuery.Dispose();
        
        //update storage view via invHolder.ChangedThisFrame trigger
        invHolder.ChangedThisFrame = true;
        manager.SetComponentData(storageUnit.Inventory, invHolder);
        // Makes this panel redraw on its next UpdateContents as well.
        NeedsUpdate = true;
    }

    //when we switch potions in the cabinet, we need to also make sure to remove any potion work orders that would use that potion we just switched from
    private void OnSwitchPotionConfirmed(ConfirmDialogResult result, Guid newPotionId)
    {
        World.DefaultGameObjectInjectionWorld.GetExistingSystem<GameTimeSystem>().Resume(); //the reason why this was here was because if we open the the "switchpot to must sell, speaker will say a sentence
        
        // Resume runs for both results, so Cancel also unpauses the game; only Ok changes the
        // potion.
        if (result == ConfirmDialogResult.Ok)
        {
            _selectedPotionId = newPotionId;
            
            EntityManager manager  = World.DefaultGameObjectInjectionWorld.EntityManager;
            var           cabinet  = manager.GetComponentData<Storage.StorageUnit>(Entity);
            var           invHolder = manager.GetComponentData<Inventory.InventoryHolder>(cabinet.Inventory);
            
            // DeliverItems orders into this cabinet for any item other than the new potion get
            // WorkOrder.Cancel through a command buffer. Adding a component is a structural
            // change, so doing it directly would invalidate the workOrders buffer being iterated.
            var workOrders      = manager.GetBuffer<WorkOrderEntry>(GameManager.Singletons.GetEntity<WorkOrderList>());
            var commandBuffer   = new EntityCommandBuffer(Allocator.Temp);
            for (int i = workOrders.Length - 1; i >= 0; --i)
            {
                if (workOrders[i].Type == WorkOrder.OrderType.DeliverItems && 
                    workOrders[i].TargetInventory == cabinet.Inventory &&
                    workOrders[i].Item.ItemId != _selectedPotionId)
                {
                    commandBuffer.AddComponent<WorkOrder.Cancel>(workOrders[i].Entity);
                }
                        
            }
            commandBuffer.Playback(manager);
            commandBuffer.Dispose();

            NeedsUpdate = true;
            
            SetStockedPotion();
            CheckTutorialAndGoals(newPotionId);
        }
    }

    /// <summary>
    /// Activates tutorial TB_03.16. While BranchOut is unlocked, it also marks subgoal 1 done when
    /// the chosen potion's TimeCreated is non-zero.
    /// </summary>
    public void CheckTutorialAndGoals(Guid id)
    {
        GameManager.Tutorial.ActivateTutorial("TB_03.16");

        var goal = Database.GetItem<Database.Goal>("BranchOut");
        if (GameManager.Goals.GetGoalStatus(goal.Id) == Database.Goal.Status.Unlocked)
        {
            EntityManager manager = World.DefaultGameObjectInjectionWorld.EntityManager;
            var potionEntity = Inventory.Database.GetUnit(id).entity;
            if (manager.GetComponentData<Potion>(potionEntity).TimeCreated != 0)
                GameManager.Goals.SetSubgoalStatus(goal.Id, 1, Database.Goal.Status.Done);
        }
    }
}
