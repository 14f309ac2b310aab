/*
 * Runs the construction mode, in which rooms and room contents are planned, priced and then either
 * committed or rolled back. Activate snapshots the live ECS world into a separate world, pauses
 * game time and switches the UI and input into construction, and Deactivate reverses those steps.
 * While active, this class routes input and picker choices to RoomBuilder or RoomContentsBuilder,
 * which does the placement work. AcceptBuild commits both builders, while CancelBuild restores the
 * snapshot if anything changed. It also builds the filtered, discounted content menus, the
 * per-potion list of missing production equipment, and the variable values used in content
 * tooltips.
 */
using System.Collections.Generic;
using static Inventory;
using PixelCrushers;
using PixelCrushers.DialogueSystem;
using Unity.Collections;
using Unity.Entities;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.InputSystem;

public class ConstructionManager : MonoBehaviour
{
  public ConstructionButtonPanel buttonPanel;
  public ConstructionStatusPanel statusPanel;
  public RoomContentPicker contentPicker;
  public RoomBuilder roomBuilder;
  public RoomContentsBuilder roomContentBuilder;
  public ConstructionBorder border;

  public bool IsActive { get; private set; }
  /// <summary>
  /// True while a room is being drawn, resized or styled (any non-None room state) or while a
  /// content item is being placed.
  /// </summary>
  public bool IsBuilding => roomBuilder.State != RoomBuilder.BuildState.None || roomContentBuilder.IsBuilding;

  /// <summary>
  /// Snapshot of the game world taken in Activate; CancelBuild restores from it, and Deactivate
  /// disposes it and sets it to null.
  /// </summary>
  World _saveState;
  /// <summary>
  /// Notification panel state captured in Activate so Deactivate can put the panel back the way it
  /// was.
  /// </summary>
  NotificationPanelManager.NotificationPanelStates _notificationPanelState;
  /// <summary>
  /// Mouse position and time at which the construction Cancel action started; OnCancelKey uses them
  /// to tell a short click from a drag or a long hold.
  /// </summary>
  Vector2 _dragStartPos;
  float _cancelStartTime;
  private SaveData _saveData = new SaveData();

  /// <summary>
  /// Cancel.started only records where and when the press began; the actual cancel runs on
  /// Cancel.canceled, which fires on release, so OnCancelKey can measure the press.
  /// </summary>
  void Start()
  {
    GameManager.Input.Actions.MainView.PauseMenu.performed += OnCancelKey;
    GameManager.Input.Actions.Construction.Cancel.started += OnCancelStart;
    GameManager.Input.Actions.Construction.Cancel.canceled += OnCancelKey;

    statusPanel.OnCancel = ConfirmCancel;
    statusPanel.OnAccept = AcceptBuild;

    contentPicker.OnRoomStyleSelected = OnRoomStyleSelected;
    contentPicker.OnContentSelected = OnRoomContentSelected;
  }

  /// <summary>
  /// Handlers are removed only if the GameManager still exists, since it may already be gone during
  /// scene teardown.
  /// </summary>
  void OnDestroy()
  {
    if (GameManager.HasInstance)
    {
      GameManager.Input.OverrideEsc(false);
      GameManager.Input.Actions.MainView.PauseMenu.performed -= OnCancelKey;
      GameManager.Input.Actions.Construction.Cancel.started -= OnCancelStart;
      GameManager.Input.Actions.Construction.Cancel.canceled -= OnCancelKey;
    }
  }

  /// <summary>
  /// Activate does nothing if construction is already active, so entering modify mode mid-session
  /// keeps the existing snapshot.
  /// </summary>
  public void StartModify()
  {
    Activate();
    roomBuilder.StartModify();
    roomContentBuilder.StartConstruction();
  }

  /// <summary>
  /// Any content placement in progress is dropped first so that only one builder is placing at a
  /// time.
  /// </summary>
  public void BuildRoom(RoomStyle style)
  {
    if (roomContentBuilder.IsBuilding)
    {
      roomContentBuilder.CancelPlacement();
    }

    Activate();
    roomBuilder.SelectedStyle = style;
    roomBuilder.BuildRoom(style);
    roomContentBuilder.StartConstruction();
  }

  /// <summary>
  /// Contents are removed while the planned room can still be found in Rooms; if the id is not
  /// there, only roomBuilder.RemoveRoom is called.
  /// </summary>
  public void RemoveRoom(int roomId)
  {
    if (roomBuilder.Rooms.TryGetValue(roomId, out var plannedRoom))
    {
      // Remove room contents and any saved contents from this room
      roomContentBuilder.RemoveContentsOfRoom(plannedRoom.entity);
      roomContentBuilder.DeleteMovedContentFromRoom(plannedRoom);
    }

    roomBuilder.RemoveRoom(roomId);
  }

  /// <summary>
  /// Rebuilds the content list for a group and shows it, unless the same group is already visible
  /// and forceUpdate is false. Any room build or content placement in progress is cancelled first.
  /// </summary>
  public void ShowContentMenu(ConstructionDataGroup constructionGroup, string title = null, bool forceUpdate = false)
  {
    if (contentPicker.SelectedGroup == constructionGroup && contentPicker.IsVisible && !forceUpdate)
    {
      return;
    }

    if (roomBuilder.State != RoomBuilder.BuildState.None)
    {
      roomBuilder.CancelBuild(false);
    }

    contentPicker.SelectedGroup = constructionGroup;

    if (roomContentBuilder.IsBuilding)
    {
      roomContentBuilder.CancelPlacement();
    }

    // The query is created on every call and disposed at the end of this method.
    var entityManager = World.DefaultGameObjectInjectionWorld.EntityManager;
    var m_ConstructionDataQuery = entityManager.CreateEntityQuery(
      ComponentType.ReadOnly<ConstructionData>(),
      ComponentType.ReadOnly<EntityPrefab>(),
      ComponentType.ReadOnly<Prefab>());

    var constructionDiscount = Stats.GetGlobalModifier(GlobalModifierType.ConstructionDiscount);
    // The three arrays come from one query, so index i refers to the same prefab in each of them.
    var allEntities = m_ConstructionDataQuery.ToEntityArray(Allocator.TempJob);
    var allData = m_ConstructionDataQuery.ToComponentDataArray<ConstructionData>(Allocator.TempJob);
    var allPrefabs = m_ConstructionDataQuery.ToComponentDataArray<EntityPrefab>(Allocator.Temp);

    var filteredPrefabs = new NativeList<ConstructionData>(Allocator.TempJob);
    var filteredNames = new List<string>();
     
    var indices = new List<int>();

    // A prefab is listed only when it is buildable, its required DLC (if any) is enabled, it
    // belongs to the requested group, and it is either an artifact with copies available or a
    // non-artifact that is research-unlocked or has no unlock id.
    for (int i = 0; i < allPrefabs.Length; i++)
    {
      var data = allData[i];

      if (!data.NotBuildable)
      {
        if (entityManager.HasComponent<RequiredDLC>(allEntities[i]))
        {
          var dlcRequirement = entityManager.GetComponentData<RequiredDLC>(allEntities[i]);

          if (!GameManager.DLCManager.IsDLCEnabled(dlcRequirement.DLC))
          {
            // Skipping here also skips the discount below, but these prefabs are never listed
            // anyway.
            continue;
          }
        }

        // The global discount is a percentage. For example, a cost of 200 with a discount of 25
        // becomes 200 × 0.75 = 150. The discounted cost is written back into allData so the picker
        // receives it.
        data.Cost = Utils.RoundToInt(data.Cost * (1.0f - constructionDiscount / 100.0f));
        allData[i] = data;
        if (data.Group == constructionGroup)
        {
          // Artifacts ignore research unlocks and depend only on having at least one available
          // copy.
          if (constructionGroup == ConstructionDataGroup.Artifacts || entityManager.HasComponent<Artifact>(allEntities[i]))
          {
            var numAvailable = Artifacts.GetNumAvailable(allPrefabs[i].Id);
            if (numAvailable > 0)
            {
              indices.Add(i);
            }
          }
          else if (data.ResearchUnlockId == System.Guid.Empty
                   || GameManager.Research.IsItemUnlocked(data.ResearchUnlockId))
          {
            indices.Add(i);
          }
        }
      }
    }

    // Sorting the index list rather than the arrays keeps the parallel arrays aligned. Order
    // follows the localized display name, not the prefab name.
    indices.Sort((a, b) =>
    {
      var nameKeyA = $"{allPrefabs[a].PrefabName}/Name";
      var nameKeyB = $"{allPrefabs[b].PrefabName}/Name";
      var nameA = Localize.GetText(nameKeyA);
      var nameB = Localize.GetText(nameKeyB);
      return nameA.CompareTo(nameB);
    });

    // Names and data are added in the same sorted order, so entry k of each list describes the
    // same item.
    foreach (var ix in indices)
    {
      filteredNames.Add(allPrefabs[ix].PrefabName.ToString());
      var data = allData[ix];
      filteredPrefabs.Add(data);
    }
    
    contentPicker.Show(filteredNames, filteredPrefabs, title);

    // The temporary arrays and the query are disposed only after Show has received the filtered
    // copies.
    allData.Dispose();
    allPrefabs.Dispose();
    allEntities.Dispose();
    m_ConstructionDataQuery.Dispose();

    // Sets the same tutorial bark graphics to state 1 whenever any content menu opens; the
    // specific menu methods below then set their own barks to state 2.
    GameManager.Tutorial.SetBarkGraphicState("TB_03A.1", 1);
    GameManager.Tutorial.SetBarkGraphicState("TB_04A.1", 1);
    GameManager.Tutorial.SetBarkGraphicState("TB_04B.4", 1);
    GameManager.Tutorial.SetBarkGraphicState("TB_05A.1", 1);
    GameManager.Tutorial.SetBarkGraphicState("TB_10A.1", 1);
    GameManager.Tutorial.SetBarkGraphicState("TB_11A.1", 1);
    
  }

  /// <summary>
  /// Room styles are not entity prefabs, so this menu bypasses ShowContentMenu. Button 0 is
  /// highlighted as the room button.
  /// </summary>
  public void ShowRoomStyleMenu()
  {
    contentPicker.ShowRoomStyles();
    contentPicker.SelectedGroup = ConstructionDataGroup.Room;

    buttonPanel.SetActiveButton(0);
    GameManager.Tutorial.SetBarkGraphicState("TB_05A.1", 2, 1, -1);
  }

  /// <summary>
  /// The title is localized here and passed through to the picker.
  /// </summary>
  public void ShowEquipmentMenu()
  {
    ShowContentMenu(ConstructionDataGroup.Production, Localize.GetText("UI/RoomContent/Production"));
    GameManager.Tutorial.SetBarkGraphicState("TB_03A.1", 2, 1, -1);
    GameManager.Tutorial.SetBarkGraphicState("TB_04A.1", 2, 1, -1);
    GameManager.Tutorial.SetBarkGraphicState("TB_04B.4", 2, 1, -1);
  }

  public void ShowProcessingEquipmentMenu()
  {
    ShowContentMenu(ConstructionDataGroup.ProcessingEquipment, Localize.GetText("UI/RoomContent/ProcessingEquipment"));
  }

  public void ShowProductionUtilitiesMenu()
  {
    ShowContentMenu(ConstructionDataGroup.ProductionUtility, Localize.GetText("UI/RoomContent/ProductionUtility"));
  }

  public void ShowShopMenu()
  {
    ShowContentMenu(ConstructionDataGroup.Shop, Localize.GetText("UI/RoomContent/Shop"));
  }

  public void ShowOfficeMenu()
  {
    ShowContentMenu(ConstructionDataGroup.Office, Localize.GetText("UI/RoomContent/Office"));
    GameManager.Tutorial.SetBarkGraphicState("TB_11A.1", 2, 1, -1);
  }

  public void ShowResearchMenu()
  {
    ShowContentMenu(ConstructionDataGroup.Research, Localize.GetText("RoomType/Research"));
    GameManager.Tutorial.SetBarkGraphicState("TB_10A.1", 2, 1, -1);
  }

  public void ShowCrewQuartersMenu()
  {
    ShowContentMenu(ConstructionDataGroup.CrewQuarters, Localize.GetText("RoomType/CrewQuarters"));
  }

  public void ShowDecorMenu()
  {
    ShowContentMenu(ConstructionDataGroup.Decor, Localize.GetText("UI/RoomContent/Decor"));
  }

  public void ShowArtifactsMenu()
  {
    ShowContentMenu(ConstructionDataGroup.Artifacts, Localize.GetText("ConstructionType/Artifacts"));
  }

  /// <summary>
  /// CancelBuild already deactivates, so the IsActive check only matters as a guard for an inactive
  /// manager.
  /// </summary>
  public void StopBuild()
  {
    CancelBuild();

    if (IsActive)
    {
      Deactivate();
    }
  }

  /// <summary>
  /// Does nothing when already active, so every entry point can call it freely. IsActive is set
  /// only at the end, after all setup has run.
  /// </summary>
  private void Activate()
  {
    if (IsActive)
    {
      return;
    }

    // The live world is copied into a fresh world, and save/load is turned off so nothing saves
    // the half-built state while the snapshot is held.
    _saveState = new World("Construction Save", WorldFlags.Live | WorldFlags.Simulation);
    GameManager.SaveManager.CopyWorld(_saveState, _saveData);
    GameManager.SaveManager.EnableSaveLoad = false;

    World.DefaultGameObjectInjectionWorld.GetExistingSystem<GameTimeSystem>().PauseGame(true, 0);
    GameManager.UIManager.BlockTimeControl = true;

    _notificationPanelState = GameManager.UIManager.notificationPanel.panelManager.State;
    GameManager.UIManager.notificationPanel.panelManager.HidePanel();
    GameManager.QuestManager.reminderContainer.gameObject.SetActive(false);
    GameManager.UIManager.SetState(UIState.Construction);
    GameManager.Input.OverrideEsc(true);

    // Select and Submit are subscribed here and unsubscribed in Deactivate, so they only reach
    // this class during construction.
    GameManager.Input.Actions.Construction.Select.performed += OnSelectButton;
    GameManager.Input.Actions.Construction.Submit.performed += OnAcceptButton;

    GameManager.UIManager.BlockEntityPanels = true;
    border.gameObject.SetActive(true);
    border.SetBounds(GameManager.HouseSceneManager.Scene.constructionBounds);

    // The missing-equipment warnings are computed once per activation, not per menu open.
    contentPicker.MissingEquipment = GatherMissingEquipment();
    ShowRoomStyleMenu();

    IsActive = true;
  }

  /// <summary>
  /// IsActive is cleared first and the snapshot world is disposed, so any restore must happen
  /// before this runs, as CancelBuild does.
  /// </summary>
  private void Deactivate()
  {
    if (!IsActive)
    {
      return;
    }

    IsActive = false;
    _saveState.Dispose();
    _saveState = null;
    // If the dialogue UI was minimized, time stays paused and time control and save/load stay
    // blocked after construction ends.
    if (!((EventDialogueUI)DialogueManager.DialogueUI).WasMinimized)
    {
      World.DefaultGameObjectInjectionWorld.GetExistingSystem<GameTimeSystem>().Resume(0);
      GameManager.UIManager.BlockTimeControl = false;
      GameManager.SaveManager.EnableSaveLoad = true;
    }

    contentPicker.Hide();

    ShowUI(false);
    statusPanel.gameObject.SetActive(false);
    GameManager.UIManager.SetState(UIState.None);
    GameManager.Input.OverrideEsc(false);

    GameManager.Input.Actions.Construction.Select.performed -= OnSelectButton;
    GameManager.Input.Actions.Construction.Submit.performed -= OnAcceptButton;

    GameManager.UIManager.BlockEntityPanels = false;
    GameManager.UIManager.notificationPanel.panelManager.State = _notificationPanelState;
    GameManager.QuestManager.reminderContainer.gameObject.SetActive(true);
    border.gameObject.SetActive(false);
  }

  /// <summary>
  /// Only the content picker's object is toggled; the status panel is handled separately.
  /// </summary>
  public void ShowUI(bool show)
  {
    if (show)
    {
      contentPicker.gameObject.SetActive(true);
    }
    else
    {
      contentPicker.gameObject.SetActive(false);
    }
  }

  public enum ObjectType
  {
    None,
    Room,
    RoomContent
  }

  private void OnRoomStyleSelected(string styleName)
  {
    var style = GameManager.RoomManager.GetRoomStyle(styleName);
    BuildRoom(style);
  }

  /// <summary>
  /// Selecting content enters room modify mode before placement starts, which mirrors StartModify
  /// without restarting content construction.
  /// </summary>
  private void OnRoomContentSelected(string prefabId, ConstructionData data)
  {
    Activate();
    roomBuilder.StartModify();
    roomContentBuilder.BuildContent(prefabId, data);
  }

  /// <summary>
  /// Select goes to the content builder while an item is being placed, and otherwise to the room
  /// builder.
  /// </summary>
  private void OnSelectButton(InputAction.CallbackContext ctx)
  {
    if (roomContentBuilder.IsBuilding)
    {
      roomContentBuilder.OnSelectButton();
    }
    else
    {
      roomBuilder.OnSelectButton();
    }
  }

  public void SetTooltip(params ConstructionTooltip.TooltipType[] tips)
  {
    buttonPanel.tooltip.SetTooltip(tips);
  }

  /// <summary>
  /// Nothing happens when the player cannot afford statusPanel.TotalCost. Otherwise any unfinished
  /// room edit or content placement is cancelled, then contents and rooms are committed in that
  /// order and the session ends.
  /// </summary>
  public void AcceptBuild()
  {
    if (!GameManager.Instance.GetGameState().HasEnoughCredits(statusPanel.TotalCost))
    {
      return;
    }

    if (roomBuilder.State != RoomBuilder.BuildState.None)
    {
      roomBuilder.CancelBuild(false);
    }

    if (roomContentBuilder.IsBuilding)
    {
      roomContentBuilder.CancelBuild();
    }

    roomContentBuilder.CommitBuild();
    roomBuilder.CommitBuild();

    Deactivate();
    
    AudioManager.PlayAudio("ui_green_big_confirmation_checkbox");
  }

  /// <summary>
  /// HasChanges is read before the builders' cancel calls run. The snapshot is restored only when
  /// something changed, and that restore must come before Deactivate disposes the snapshot.
  /// </summary>
  public void CancelBuild()
  {
    Debug.Log("*** CANCELBUILD "+contentPicker.IsVisible+" "+roomBuilder.State);
    var m_HasChanges = roomBuilder.HasChanges || roomContentBuilder.HasChanges;

    roomContentBuilder.CancelBuild();
    roomBuilder.CancelBuild(true);
    roomContentBuilder.Deactivate();

    if (m_HasChanges)
    {
      GameManager.SaveManager.RestoreWorld(_saveState, _saveData);
    }

    Deactivate();
  }

  /// <summary>
  /// With unsaved changes, a Yes/No dialog is shown. During the dialog the Esc override and cancel
  /// handlers are detached so key presses cannot reach OnCancelKey; OnConfirmDialogComplete
  /// reattaches them. Without changes, cancellation is immediate.
  /// </summary>
  public void ConfirmCancel()
  {
    if (roomBuilder.HasChanges || roomContentBuilder.HasChanges)
    {
      GameManager.Input.OverrideEsc(false);
      GameManager.Input.Actions.MainView.PauseMenu.performed -= OnCancelKey;
      GameManager.Input.Actions.Construction.Cancel.performed -= OnCancelKey;
      GameManager.Input.Actions.Construction.Cancel.canceled -= OnCancelKey;

      GameManager.UIManager.ShowModalDimmer(true, false);
      GameManager.UIManager.ShowConfirmDialog(
        Localize.GetText("UI/Cancel"),
        Localize.GetText("UI/Construction/Cancel"),
        Localize.GetText("UI/Yes"),
        Localize.GetText("UI/No"),
        OnConfirmDialogComplete,
        keepDimmer: true);
    }
    else
    {
      CancelBuild();
    }
  }

  /// <summary>
  /// Input is restored whatever the answer; only Ok actually cancels the build.
  /// </summary>
  private void OnConfirmDialogComplete(ConfirmDialogResult result)
  {
    GameManager.UIManager.ShowModalDimmer(false, false);

    GameManager.Input.OverrideEsc(true);
    GameManager.Input.Actions.MainView.PauseMenu.performed += OnCancelKey;
    GameManager.Input.Actions.Construction.Cancel.canceled += OnCancelKey;

    if (result == ConfirmDialogResult.Ok)
    {
      CancelBuild();
    }
  }

  /// <summary>
  /// Submit accepts only when the status panel is shown and its OK button is interactable, matching
  /// what a click on that button would allow.
  /// </summary>
  void OnAcceptButton(InputAction.CallbackContext ctx)
  {
    if (statusPanel.gameObject.activeSelf)
    {
      var okInteractable = statusPanel.okButton.interactable;
      if (okInteractable)
        AcceptBuild();
    }
  }

  public void OnCancelStart(InputAction.CallbackContext ctx)
  {
    _dragStartPos = Mouse.current.position.ReadValue();
    _cancelStartTime = Time.time;
  }

  /// <summary>
  /// Cancel works in layers: an open confirm dialog is dismissed first, then an active room edit,
  /// then a content placement, and only if none of these apply is the whole session offered for
  /// cancellation.
  /// </summary>
  public void OnCancelKey(InputAction.CallbackContext ctx)
  {
    if (!IsActive)
    {
      return;
    }

    // For example, releasing the mouse 20 pixels from where the press began gives 400 > 256, and
    // holding for 0.6 seconds exceeds the 0.5 second limit, so either case ignores the release.
    if (ctx.control?.device is Mouse)
    {
      // Make sure that the user has not clicked and dragged the screen since this could possibly have begun
      // while in the Rotate camera state and ended after switching to the Construction UI state.
      // Also have to check how long the cancel button has been held since tapping it is used to unselect something.
      if (Vector2.SqrMagnitude(Mouse.current.position.ReadValue() - _dragStartPos) > 256.0f || Time.time > _cancelStartTime + 0.5f)
      {
        return;
      }
    }

    GameManager.Tutorial.SetBarkGraphicState("TB_03A.1", 2, 3, -1);
    GameManager.Tutorial.SetBarkGraphicState("TB_04A.1", 2, 3, -1);
    GameManager.Tutorial.SetBarkGraphicState("TB_10A.1", 2, 3, -1);
    GameManager.Tutorial.SetBarkGraphicState("TB_11A.1", 2, 3, -1);
    
    //We are probably inside of a confirmation dialog (placing a bid when construction is shut, etc)
    if(GameManager.UIManager.confirmDialog.gameObject.activeSelf)
    {
      GameManager.UIManager.confirmDialog.OnCancelButton();
      return;
    }

    // A non-null SelectedStyle means the room came from the style buttons, so cancelling returns
    // to the room button menu instead of closing.
    if (roomBuilder.State != RoomBuilder.BuildState.None)
    {
      var openedFromButtons = roomBuilder.SelectedStyle != null;
            
      roomBuilder.CancelBuild(false);

      if (openedFromButtons)
      {
        buttonPanel.OnRoomButton();
      }
      // If this happens we assume the user intended to exit out of the style selection menu since
      // there was no pre-existing room.
    }
    else if (roomContentBuilder.IsBuilding)
    {
      // IsMoving is read before CancelPlacement runs. For a new item, the menu of that item's
      // group is reopened; for a moved item it is not.
      var m_IsMoving = roomContentBuilder.IsMoving;
      roomContentBuilder.CancelPlacement();

      if (!m_IsMoving)
      {
        ShowContentMenu(roomContentBuilder.CurrentData.Group);
      }
      
      // The room resize handles are re-enabled after a placement is cancelled.
      roomBuilder.handleManager.SetHandleState(RoomResizeManager.HandleState.Enabled);
    }
    else
    {
      ConfirmCancel();
    }
  }

  private void OnCancelButton(InputAction.CallbackContext ctx)
  {
    CancelBuild();
  }

  /// <summary>
  /// Per-ingredient record: MissingProcesses starts as the ingredient's required process bits and
  /// loses a bit for each matching processor, and MissingCultivator is cleared once a suitable
  /// cultivator exists.
  /// </summary>
  public class MissingEquipment
  {
    public InventoryUnit Ingredient;
    public BitField32 MissingProcesses;
    public bool MissingCultivator;
  }
  
  /// <summary>
  /// Returns, keyed by potion name, the ingredients whose cultivator or processing is still
  /// missing. Potions whose ingredients are all covered are left out.
  /// </summary>
  public Dictionary<string, List<MissingEquipment>> GatherMissingEquipment()
  {
    var entityManager = World.DefaultGameObjectInjectionWorld.EntityManager;

    var allProducedPotionIngredients = GetAllProducedPotionIngredients();
    var cultivatorQuery = entityManager.CreateEntityQuery(typeof(Cultivator));
    var machineQuery  = entityManager.CreateEntityQuery(typeof(Equipment.Machine));

    var cultivators = cultivatorQuery.ToComponentDataArray<Cultivator>(Allocator.Temp);
    var machines = machineQuery.ToComponentDataArray<Equipment.Machine>(Allocator.Temp);
    
    var emptyPotions = new List<string>();

    foreach (var potionData in allProducedPotionIngredients)
    {
      foreach (var missingEquipment in potionData.Value)
      {
        // Each ingredient starts out assuming that every process and the cultivator are missing;
        // existing equipment then clears those flags.
        missingEquipment.MissingProcesses = missingEquipment.Ingredient.Processes;
        missingEquipment.MissingCultivator = true;

        // Check if we have any cultivators producing this ingredient
        var ingredientGroup = Database.GetIngredientGroup(missingEquipment.Ingredient.ItemId);
        foreach (var cultivator in cultivators)
        {
          if (cultivator.IngredientGroupId == ingredientGroup)
          {
            // For mushrooms certain types can only be grown in the specific cultivators
            if (cultivator.ArtifactId != System.Guid.Empty)
            {
              var ingredient = Database.GetIngredientForSeed(cultivator.ArtifactId);
              if (!ingredient.Equals(missingEquipment.Ingredient.ItemId))
              {
                continue;
              }
            }
            missingEquipment.MissingCultivator = false;
            break;
          }
        }

        // Ingredients with no process bits skip the machine scan. For example, with processes
        // value 5 (bits 0 and 2) and one matching processor for process 2, bit 0 remains, so the
        // ingredient stays listed.
        if (missingEquipment.Ingredient.Processes.Value != 0)
        {
          foreach (var machine in machines)
          {
            if (machine.IsProcessor)
            {
              // If the ingredient group matches the machine is processing this ingredient
              if (machine.InputIngredientGroupId == System.Guid.Empty || machine.InputIngredientGroupId == ingredientGroup)
              {
                missingEquipment.MissingProcesses.SetBits((int)machine.Process, false);
              }
            }
          }
        }
      }

      // Remove ingredients where we have the machine(s) or cultivators for
      potionData.Value.RemoveAll(i => { return i.MissingProcesses.Value == 0 && !i.MissingCultivator; });

      // This potion doesn't need any more ingredients so no need to show warning
      if (potionData.Value.Count == 0)
      {
        emptyPotions.Add(potionData.Key);
      }
    }

    // Remove all potions that are fully equipped
    foreach (var potion in emptyPotions)
    {
      allProducedPotionIngredients.Remove(potion);
    }
    
    cultivatorQuery.Dispose();
    machineQuery.Dispose();

    return allProducedPotionIngredients;
  }

  /// <summary>
  /// Collects the recipe ingredients of every player-made potion that is not marked Removed.
  /// Potions that share a name reuse one list, so their ingredients are appended together.
  /// </summary>
  private Dictionary<string, List<MissingEquipment>> GetAllProducedPotionIngredients()
  {
    var entityManager = World.DefaultGameObjectInjectionWorld.EntityManager;
    var result = new Dictionary<string, List<MissingEquipment>>();

    var potionQuery = entityManager.CreateEntityQuery(new EntityQueryDesc
    {
      All = new ComponentType[] { ComponentType.ReadOnly<Potion>(), ComponentType.ReadOnly<PlayerProduct>() },
      None = new ComponentType[] { ComponentType.ReadOnly<Potion.Removed>() }
    });

    var potionEntities = potionQuery.ToEntityArray(Allocator.Temp);
    foreach (var potionEntity in potionEntities)
    {
      var potion = entityManager.GetComponentData<Potion>(potionEntity);
      if (!result.TryGetValue(potion.Name.ToString(), out var missingEquipment))
      {
        missingEquipment = new List<MissingEquipment>();
      }

      // Find all ingredients for this potion
      var recipeUnitEntity = Inventory.Database.GetUnit(potion.RecipeId).entity;
      // The ingredient list is the InventoryUnit buffer on the recipe's inventory unit entity.
      var ingredients = entityManager.GetBuffer<InventoryUnit>(recipeUnitEntity);

      foreach (var ingredient in ingredients)
      {
        missingEquipment.Add(new MissingEquipment { Ingredient = ingredient });
      }

      result[potion.Name.ToString()] = missingEquipment;
    }
    
    // Cleanup queries
    potionQuery.Dispose();

    return result;
  }

  /// <summary>
  /// Returns null when the prefab has no tooltip text; otherwise the prefab's values are
  /// substituted into its variables.
  /// </summary>
  public string GetRoomContentTooltip(string prefabName)
  {
    var tooltipKey = prefabName + "/Tooltip";
    if (!Localize.ContainsKey(tooltipKey))
    {
      return null;
    }

    var origString = Localize.GetText(tooltipKey);

    var vars = new Dictionary<string, string>();

    var prefab = EntityPrefabManager.GetPrefab(prefabName);
    FillPrefabTooltipValues(prefab, vars);

    return Utils.ExpandVariables(origString, vars, false);
  }

  /// <summary>
  /// Adds tooltip variables depending on which components the prefab has. Dictionary.Add throws if
  /// a key already exists, so values should start without these keys.
  /// </summary>
  public void FillPrefabTooltipValues(Entity prefab, Dictionary<string, string> values)
  {
    var entityManager = World.DefaultGameObjectInjectionWorld.EntityManager;

    if (entityManager.HasComponent<RoomContent.StatModifier>(prefab))
    {
      var statModifierBuffer = entityManager.GetBuffer<RoomContent.StatModifier>(prefab);

      // Modifiers are truncated to integers; for example, 12.7 becomes "12".
      values.Add("Rating", ((int)Stats.GetModifier(statModifierBuffer, StatType.RoomRating)).ToString());
      values.Add("Stamina", ((int)Stats.GetModifier(statModifierBuffer, StatType.Stamina)).ToString());
      values.Add("StaminaBoost", ((int)Stats.GetModifier(statModifierBuffer, StatType.StaminaBoost)).ToString());
      values.Add("ActionPoints", ((int)Stats.GetModifier(statModifierBuffer, StatType.ActionPoints)).ToString());
      values.Add("TycoonPoints", ((int)Stats.GetModifier(statModifierBuffer, StatType.TycoonPoints)).ToString());
      values.Add("ShroomGrowthRate", ((int)Stats.GetModifier(statModifierBuffer, StatType.HarvestShroomsGrowthRate)).ToString());
      values.Add("HerbGrowthRate", ((int)Stats.GetModifier(statModifierBuffer, StatType.HarvestHerbsGrowthRate)).ToString());
      // The crop bonus chances come from the economy config, not the prefab, and are turned into
      // whole percents; for example, 0.25 gives "25".
      values.Add("CropBonusChance", ((int)(GameManager.Config.economy.cropSizeBonusChance * 100.0f)).ToString());
      values.Add("ShroomsCropBonusChance", ((int)(GameManager.Config.economy.shroomsCropSizeBonusChance * 100.0f)).ToString());
      values.Add("HerbsCropBonusChance", ((int)(GameManager.Config.economy.herbsCropSizeBonusChance * 100.0f)).ToString());
      values.Add("ExperienceGain", ((int)Stats.GetModifier(statModifierBuffer, StatType.XPGain)).ToString());
      values.Add("Appeal", ((int)Stats.GetModifier(statModifierBuffer, StatType.Appeal)).ToString());
      values.Add("Capacity", ((int)Stats.GetModifier(statModifierBuffer, StatType.CrewCapacity)).ToString());
      values.Add("Marketing", ((int)Stats.GetModifier(statModifierBuffer, StatType.Marketing)).ToString());
      values.Add("StaminaRecoveryBoost", ((int)Stats.GetModifier(statModifierBuffer, StatType.RestStaminaRecoveryBonus)).ToString());
      values.Add("OutputBonusChance", ((int)(Stats.GetModifier(statModifierBuffer, StatType.EquipmentOutputBonusChance) * 100.0f)).ToString());

      // A research-specific workload reduction takes priority; the general one is used only when
      // the research value is zero.
      var workloadReduction = Stats.GetModifier(statModifierBuffer, StatType.ResearchWorkloadDecrease);
      if (workloadReduction == 0f)
      {
        workloadReduction = Stats.GetModifier(statModifierBuffer, StatType.WorkloadDecrease);
      }

      values.Add("WorkloadReduction", ((int)workloadReduction).ToString());
      values.Add("Fame", ((int)Stats.GetModifier(statModifierBuffer, StatType.Fame)).ToString());
      values.Add("Sales", ((int)Stats.GetModifier(statModifierBuffer, StatType.Sales)).ToString());
    }

    if (entityManager.HasComponent<AlchemyLab>(prefab))
    {
      values.Add("Ingredients", entityManager.GetComponentData<AlchemyLab>(prefab).MaxIngredients.ToString());
    }

    if (entityManager.HasComponent<RoomContent.GlobalStatModifier>(prefab))
    {
      var globalStatModifiers = entityManager.GetBuffer<RoomContent.GlobalStatModifier>(prefab);

      foreach (var globalStatModifier in globalStatModifiers)
      {
        if (globalStatModifier.Stat == StatType.Appeal)
        {
          // The indexer is used here because the stat modifier block above may already have added
          // Appeal.
          values["Appeal"] = globalStatModifier.Value.ToString();

          // Fill in potion type name if this is potion sign
          if (globalStatModifier.BaseRecipeId != System.Guid.Empty)
          {
            var drugRecipe = Database.GetItem<Database.PotionRecipe>(globalStatModifier.BaseRecipeId);
            values.Add("Recipe", drugRecipe.LocalizedName);
          }
        }
        else if (globalStatModifier.Stat == StatType.MoveSpeed)
        {
          values.Add("MoveSpeed",
            $"{globalStatModifier.Value}{Localize.GetPercentSign()}");
        }
        else if (globalStatModifier.Stat == StatType.NumCustomersAdditionalBaseline)
        {
          values.Add("CustomerBaselineBonus",
            ((int)globalStatModifier.Value).ToString());
        }
        else if (globalStatModifier.Stat == StatType.NumCustomers)
        {
          values.Add("CustomerBoost",
            ((int)globalStatModifier.Value).ToString());
        }
        else if (globalStatModifier.Stat == StatType.MoodChange)
        {
          values.Add("MoodBoost",
            ((int)globalStatModifier.Value).ToString());
        }
      }
    }

    if (entityManager.HasComponent<Stats.NPCStatModifier>(prefab))
    {
      var statMods = entityManager.GetBuffer<Stats.NPCStatModifier>(prefab);

      foreach (var statMod in statMods)
      {
        if (statMod.Type == StatType.MoodChange)
        {
          // The format shows a sign for non-zero values: 5 gives "+5", -3 gives "-3" and 0 gives
          // "0". Only the first MoodChange entry is used.
          string moodValString = $"{((int)statMod.Value):+#;-#;0}";
          if (statMod.SourceName.IsEmpty)
            values.Add("MoodBoost", moodValString);
          else
            values.Add("MoodBoost", moodValString + " " + Localize.GetText(statMod.SourceName.ToString()));
          break;
        }
      }
    }

    if (entityManager.HasComponent<SeedArtifact>(prefab))
    {
      var seedArtifact = entityManager.GetComponentData<SeedArtifact>(prefab);
      var ingredient = Database.GetItem<Database.Ingredient>(seedArtifact.ResultIngredient);
      var ingredientGroup = Database.GetItem<Database.IngredientGroup>(ingredient.GroupId);

      // GrowingEquipment is set only for the Herbs and Mushrooms groups; for other groups the key
      // stays absent.
      if (ingredientGroup.Name == "Herbs")
      {
        values.Add("GrowingEquipment", Localize.GetText("Equipment_PlantBox/Name"));
      }
      else if (ingredientGroup.Name == "Mushrooms")
      {
        values.Add("GrowingEquipment", Localize.GetText("Equipment_MushroomBox/Name"));
      }

      values.Add("Ingredient", ingredient.LocalizedName);
    }

    if (entityManager.HasComponent<Equipment.CanHaveOperator>(prefab))
    {
      // Prefabs that can have an operator are expected to also carry RequiredSkill.
      var requiredSkill = entityManager.GetComponentData<Equipment.RequiredSkill>(prefab);
      values.Add("Rank", Worker.GetWorkerRankText(requiredSkill.MinimumLevel));
      values.Add("WorkerType", Worker.GetWorkerSkillText(requiredSkill.Skill));
    }

    if (entityManager.HasComponent<Storage.Pallet>(prefab))
    {
      var pallet = entityManager.GetComponentData<Storage.Pallet>(prefab);
      // A positive fixed slot count takes priority over MaxSlots.
      if (pallet.FixedMaxSlots > 0)
      {
        values.Add("StorageCapacity", pallet.FixedMaxSlots.ToString());
      }
      else
      {
        values.Add("StorageCapacity", pallet.MaxSlots.ToString());
      }
    }

    if (entityManager.HasComponent<DeliveryBotHub>(prefab))
    {
      var hub = entityManager.GetComponentData<DeliveryBotHub>(prefab);
      values.Add("NumBots", hub.NumBots.ToString());
    }

    if (entityManager.HasComponent<Storage.ShopCabinetModifiers>(prefab))
    {
      var shopCabinetModifier = entityManager.GetComponentData<Storage.ShopCabinetModifiers>(prefab);
      // The multiplier becomes a signed percent; for example, 1.5 gives (1.5 − 1) × 100 = 50,
      // shown as 50 followed by the locale's percent sign.
      var discount = (int)((shopCabinetModifier.PriceMultiplier - 1.0f) * 100.0f);
      values.Add("CabinetDiscount", $"{discount}{Localize.GetPercentSign()}");
    }
  }
}
