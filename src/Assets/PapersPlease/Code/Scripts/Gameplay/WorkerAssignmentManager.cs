/*
 * Runs the worker assignment mode. Show pauses the game, blocks time controls and entity panels,
 * and spawns pooled overlays for every non-staircase room and every entity in the
 * WorkerAssignments room-content query. It also loads the hover tooltip and the panel, and Hide
 * undoes all of this. SetWorker saves the worker's Worker.Assignment buffer and skill filter into
 * persistent native storage, while overlay clicks call WorkerAssignments.Allow and Deny directly
 * and UpdateOverlays refreshes each marker. Cancel restores the saved state after confirmation,
 * and Accept keeps the changes but drops a current task that now touches a disallowed room or
 * machine.
 */
using System.Collections.Generic;
using TMPro;
using Unity.Collections;
using Unity.Entities;
using UnityEngine;
using UnityEngine.AddressableAssets;

public class WorkerAssignmentManager : MonoBehaviour
{
    public AssetReference tooltipPrefab;
    public AssetReference panelPrefab;

    public bool IsVisible { get; private set; }

    private WorkerAssignmentPanel _panel;
    private GameObject _roomOverlayPrefab;
    private GameObject _equipmentOverlayPrefab;
    /// <summary>
    /// These two lists are kept in step: _overlays is used for logic and _overlayObjects for
    /// returning the objects to ObjectPool.
    /// </summary>
    private List<IAssignmentOverlay> _overlays = new List<IAssignmentOverlay>();
    private List<GameObject> _overlayObjects = new List<GameObject>();
    private Transform _popup;
    private GameObject _popupIcon;
    private TextMeshProUGUI _popupText;

    private Entity _worker;
    private string _workerName;
    private Entity _target;
    private EntityManager _manager;

    /// <summary>
    /// This is the snapshot that Cancel restores. It is allocated in Show, filled in SetWorker and
    /// disposed in Hide.
    /// </summary>
    NativeList<Worker.Assignment> _originalState;
    BitField32 _originalSkillFilter;
    /// <summary>
    /// The clipboard is allocated per session, so copied assignments do not survive Hide.
    /// </summary>
    NativeList<Entity> _clipboard;
    BitField32 _skillFilterClipboard;

    public void Start()
    {
        // Overlay prefab references are fetched only after the game reports it is initialized. The
        // handler unsubscribes itself so it runs once.
        GameManager.Instance.OnInitialized += OnGameInitialized;
    }

    private void OnGameInitialized()
    {
        GameManager.Instance.OnInitialized -= OnGameInitialized;
        _roomOverlayPrefab = ObjectPool.GetObjectReference("RoomAssignmentOverlay");
        _equipmentOverlayPrefab = ObjectPool.GetObjectReference("EquipmentAssignmentOverlay");
    }

    public void Show(Entity worker)
    {
        // A second Show while open returns early, so the persistent lists, popup, panel and
        // overlays are created once per session.
        if (IsVisible)
        {
            return;
        }

        IsVisible = true;
        _manager = World.DefaultGameObjectInjectionWorld.EntityManager;

        _originalState = new NativeList<Worker.Assignment>(256, Allocator.Persistent);
        _clipboard = new NativeList<Entity>(256, Allocator.Persistent);
        _skillFilterClipboard.Value = 0;

        GameManager.UIManager.ShowUICanvases(false);

        // WaitForCompletion makes the addressable instantiation synchronous, so _popup can be used
        // on the next line.
        _popup = Addressables.InstantiateAsync(tooltipPrefab).WaitForCompletion().transform;
        _popup.SetParent(GameManager.UIManager.popupCanvas, false);
        // The popup stays hidden until an overlay is hovered.
        _popup.gameObject.SetActive(false);
        _popupIcon = _popup.Find("WorkerAssignmentHoverPopup/Icon").gameObject;
        _popupText = _popup.Find("WorkerAssignmentHoverPopup/Text").GetComponent<TextMeshProUGUI>();

        World.DefaultGameObjectInjectionWorld.GetExistingSystem<GameTimeSystem>().PauseGame(true);
        GameManager.UIManager.BlockTimeControl = true;
        GameManager.UIManager.BlockEntityPanels = true;

        _overlays.Clear();
        _overlayObjects.Clear();

        CreateRoomOverlays();
        CreateEquipmentOverlays();

        _panel = Addressables.InstantiateAsync(panelPrefab).WaitForCompletion().GetComponent<WorkerAssignmentPanel>();
        _panel.transform.SetParent(GameManager.UIManager.popupCanvas, false);
        _panel.OnCancel = Cancel;
        _panel.OnAccept = Accept;
        _panel.Initialize(worker);
        AudioManager.PlayAudio("ui_worker_level_window_open");

        // SetWorker runs last because its UpdateOverlays call needs both the overlays and _panel
        // to exist.
        SetWorker(worker);
    }

    public void Hide()
    {
        if (!IsVisible)
        {
            return;
        }

        IsVisible = false;

        GameManager.UIManager.ShowUICanvases(true);

        Addressables.ReleaseInstance(_popup.gameObject);
        _popup = null;
        _popupText = null;

        Addressables.ReleaseInstance(_panel.gameObject);
        _panel = null;

        // Overlays go back to the pool rather than being destroyed. The popup and panel are
        // released as addressable instances.
        foreach (GameObject pooledOverlay in _overlayObjects)
        {
            ObjectPool.FreeObject(pooledOverlay);
        }

        _overlays.Clear();
        _overlayObjects.Clear();

        AudioManager.PlayAudio("ui_green_big_confirmation_checkbox");

        GameManager.UIManager.BlockTimeControl = false;
        GameManager.UIManager.BlockEntityPanels = false;
        World.DefaultGameObjectInjectionWorld.GetExistingSystem<GameTimeSystem>().Resume();

        // After this the native lists are disposed, so HasChanges, Cancel, Copy and Paste must not
        // run until the next Show.
        _originalState.Dispose();
        _clipboard.Dispose();
    }

    /// <summary>
    /// This compares the current state with the SetWorker snapshot: first the raw skill-filter
    /// bits, then the buffer lengths, then whether any original target is missing. For original
    /// targets {A,B} and new targets {A,C}, the lengths match but B remains after ExceptWith, so
    /// the result is true.
    /// </summary>
    public bool HasChanges()
    {
        WorkerAssignments.SkillFilter skillFilter = _manager.GetComponentData<WorkerAssignments.SkillFilter>(_worker);
        BitField32 skillBitfield = skillFilter.Skills;

        if (_originalSkillFilter.Value != skillBitfield.Value)
        {
            return true;
        }

        DynamicBuffer<Worker.Assignment> newState = _manager.GetBuffer<Worker.Assignment>(_worker);
        if (_originalState.Length != newState.Length)
        {
            return true;
        }

        // Both sets use Allocator.Temp and are disposed before returning.
        NativeHashSet<Entity> assignmentSet = new NativeHashSet<Entity>(_originalState.Length, Allocator.Temp);

        foreach (Worker.Assignment assignment in _originalState)
        {
            assignmentSet.Add(assignment.Target);
        }

        NativeHashSet<Entity> newSet = new NativeHashSet<Entity>(256, Allocator.Temp);

        foreach (Worker.Assignment assignment in newState)
        {
            newSet.Add(assignment.Target);
        }

        assignmentSet.ExceptWith(newSet);

        bool differ = !assignmentSet.IsEmpty;

        assignmentSet.Dispose();
        newSet.Dispose();

        return differ;
    }

    public void Cancel()
    {
        bool dirty = HasChanges();

        if (dirty)
        {
            // The dimmer makes the overlays ignore clicks and hover-ins while the dialog is open.
            // OnConfirmCancel lifts it and re-enables save and load.
            GameManager.UIManager.ShowModalDimmer(true);
            GameManager.SaveManager.EnableSaveLoad = false;

            GameManager.UIManager.ShowConfirmDialog(
            Localize.GetText("UI/Cancel"),
            Localize.GetText("UI/Construction/Cancel"),
            Localize.GetText("UI/Ok"), Localize.GetText("UI/Cancel"),
            OnConfirmCancel
            );
        }
        else
        {
            // With nothing changed, the mode closes without asking.
            Hide();
        }
    }

    public void Accept()
    {
        // The current task is checked against the new assignments before the mode closes.
        ValidateCurrentTask();
        Hide();
    }

    public void SetWorker(Entity worker)
    {
        _worker = worker;

        // The worker's name comes from the ledger's workers panel and fills the hover popup text.
        _workerName = GameManager.UIManager.ledgerPanel.workersPanel.GetWorkerName(worker);

        _originalState.Clear();
        DynamicBuffer<Worker.Assignment> newState = _manager.GetBuffer<Worker.Assignment>(_worker);
        // The snapshot is a copy of the buffer at this moment, so later Allow and Deny calls leave
        // it untouched.
        _originalState.CopyFrom(newState.AsNativeArray());

        WorkerAssignments.SkillFilter skillFilter = _manager.GetComponentData<WorkerAssignments.SkillFilter>(worker);
        _originalSkillFilter = skillFilter.Skills;

        GameManager.UIManager.targetCamera.MoveToEntity(worker, UnityEngine.Camera.main.orthographicSize, 0.5f, 0f, 0f);

        UpdateOverlays();
    }

    /// <summary>
    /// Availability depends only on Equipment.RequiredSkill. The worker's Worker.Skill buffer is
    /// indexed by the skill enum's integer value, so a target needing level 2 is unavailable to a
    /// worker at level 1. SetAvailable is called before SetAssigned because the equipment icon
    /// choice reads availability.
    /// </summary>
    public void UpdateOverlays()
    {
        DynamicBuffer<Worker.Skill> skills = _manager.GetBuffer<Worker.Skill>(_worker);
        WorkerAssignments.SkillFilter skillFilter = _manager.GetComponentData<WorkerAssignments.SkillFilter>(_worker);

        WorkerAssignments workerAssignments = World.DefaultGameObjectInjectionWorld.GetExistingSystem<WorkerAssignments>();

        foreach (IAssignmentOverlay overlay in _overlays)
        {
            bool available = true;

            if (_manager.HasComponent<Equipment.RequiredSkill>(overlay.Target))
            {
                Equipment.RequiredSkill requiredSkill = _manager.GetComponentData<Equipment.RequiredSkill>(overlay.Target);

                if (skills[(int)requiredSkill.Skill].Value < requiredSkill.MinimumLevel)
                {
                    available = false;
                }
            }

            overlay.SetAvailable(available);
            overlay.SetAssigned(workerAssignments.IsAllowed(_worker, overlay.Target));
        }

        // The panel's toggles are refreshed along with the map overlays.
        _panel.workerPanel.UpdateToggles();
    }

    /// <summary>
    /// Assigned targets are read from the overlays' last SetAssigned state, not from the buffer.
    /// The skill filter is copied alongside them.
    /// </summary>
    public void CopyAssignments()
    {
        _clipboard.Clear();

        foreach (IAssignmentOverlay overlay in _overlays)
        {
            if (overlay.IsAssigned)
            {
                _clipboard.Add(overlay.Target);
            }
        }

        _skillFilterClipboard = _manager.GetComponentData<WorkerAssignments.SkillFilter>(_worker).Skills;
    }

    public void PasteAssignments()
    {
        // An empty target list skips pasting altogether, including the copied skill filter.
        if (_clipboard.IsEmpty)
        {
            return;
        }

        _manager.SetComponentData(_worker, new WorkerAssignments.SkillFilter
        {
            Skills = _skillFilterClipboard
        });

        WorkerAssignments workerAssignments = World.DefaultGameObjectInjectionWorld.GetExistingSystem<WorkerAssignments>();
        // The skill filter is written first, then WorkerAssignments applies the copied target list
        // to the worker.
        workerAssignments.ApplyAssignments(_clipboard, _worker);
    }

    private void OnConfirmCancel(ConfirmDialogResult result)
    {
        // Dimmer and save state are restored for both answers before the result is checked.
        GameManager.UIManager.ShowModalDimmer(false);
        GameManager.SaveManager.EnableSaveLoad = true;

        if (result == ConfirmDialogResult.Cancel)
        {
            return;
        }

        // The live buffer is replaced with the snapshot taken in SetWorker.
        DynamicBuffer<Worker.Assignment> newState = _manager.GetBuffer<Worker.Assignment>(_worker);
        newState.Clear();
        newState.AddRange(_originalState.AsArray());

        _manager.RemoveComponent<WorkerAssignments.Cached>(_worker);

        _manager.SetComponentData(_worker, new WorkerAssignments.SkillFilter
        {
            Skills = _originalSkillFilter
        });

        Hide();
    }

    /// <summary>
    /// Only delivery and operate tasks are checked. A delivery is invalid when the room owning
    /// either end's inventory is not allowed, and an operate task is invalid when its machine is
    /// not allowed. Anything else is left alone.
    /// </summary>
    private void ValidateCurrentTask()
    {
        if (!_manager.HasComponent<NPC.CurrentTask>(_worker))
        {
            return;
        }

        bool invalid = false;

        WorkerAssignments workerAssignments = World.DefaultGameObjectInjectionWorld.GetExistingSystem<WorkerAssignments>();
        Entity task = _manager.GetComponentData<NPC.CurrentTask>(_worker).Task;

        if (_manager.HasComponent<NPCTaskDeliver>(task))
        {
            NPCTaskDeliver deliverTask = _manager.GetComponentData<NPCTaskDeliver>(task);

            if (deliverTask.FromInventory != Entity.Null)
            {
                // Each non-null inventory must carry Inventory.InventoryHolder. Owners without
                // RoomContent, or with a null Room, impose no restriction.
                Entity from = _manager.GetComponentData<Inventory.InventoryHolder>(deliverTask.FromInventory).Owner;

                if (_manager.HasComponent<RoomContent>(from))
                {
                    Entity fromRoom = _manager.GetComponentData<RoomContent>(from).Room;

                    if (fromRoom != Entity.Null)
                    {
                        if (!workerAssignments.IsAllowed(_worker, fromRoom))
                        {
                            invalid = true;
                        }
                    }
                }
            }

            if (deliverTask.ToInventory != Entity.Null)
            {
                Entity to = _manager.GetComponentData<Inventory.InventoryHolder>(deliverTask.ToInventory).Owner;

                if (_manager.HasComponent<RoomContent>(to))
                {
                    Entity toRoom = _manager.GetComponentData<RoomContent>(to).Room;

                    if (toRoom != Entity.Null)
                    {
                        if (!workerAssignments.IsAllowed(_worker, toRoom))
                        {
                            invalid = true;
                        }
                    }
                }
            }
        }
        else if (_manager.HasComponent<WorkerTaskOperate>(task))
        {
            WorkerTaskOperate operateTask = _manager.GetComponentData<WorkerTaskOperate>(task);
            if (!workerAssignments.IsAllowed(_worker, operateTask.Machine))
            {
                invalid = true;
            }
        }

        if (invalid)
        {
            // The invalid task is cancelled through NPCTask.CancelTask with its flag set to true.
            NPCTask.CancelTask(task, _worker, true);
        }
    }

    /// <summary>
    /// Staircase rooms get no overlay. Each room starts as available, and UpdateOverlays later sets
    /// availability and assigned state again.
    /// </summary>
    private void CreateRoomOverlays()
    {
        EntityQuery query = World.DefaultGameObjectInjectionWorld.GetExistingSystem<RoomGraph>().notRemovedRoomsQuery;
        WorkerAssignments workerAssignments = World.DefaultGameObjectInjectionWorld.GetExistingSystem<WorkerAssignments>();
        NativeArray<Entity> entities = query.ToEntityArray(Allocator.Temp);


        foreach (Entity room in entities)
        {
            if (!_manager.GetComponentData<Room>(room).IsStaircase)
            {
                RoomAssignmentOverlay overlay = ObjectPool.GetObject(_roomOverlayPrefab).GetComponent<RoomAssignmentOverlay>();
                overlay.SetTarget(room);
                overlay.SetAvailable(true);

                overlay.OnMouseEnter = OnOverlayHoverOn;
                overlay.OnMouseExit = OnOverlayHoverOff;
                overlay.OnClick = OnOverlayClick;

                _overlays.Add(overlay);
                _overlayObjects.Add(overlay.gameObject);
            }
        }

        entities.Dispose();
    }

    /// <summary>
    /// Each entity from roomContentQuery must carry EntityPrefab and RoomContent, which
    /// EquipmentAssignmentOverlay.SetTarget reads. Availability is left to UpdateOverlays.
    /// </summary>
    private void CreateEquipmentOverlays()
    {
        WorkerAssignments workerAssignments = World.DefaultGameObjectInjectionWorld.GetExistingSystem<WorkerAssignments>();
        EntityQuery query = workerAssignments.roomContentQuery;

        NativeArray<Entity> entities = query.ToEntityArray(Allocator.Temp);

        foreach (Entity room in entities)
        {
            EquipmentAssignmentOverlay overlay = ObjectPool.GetObject(_equipmentOverlayPrefab).GetComponent<EquipmentAssignmentOverlay>();
            overlay.SetTarget(room);

            overlay.OnMouseEnter = OnOverlayHoverOn;
            overlay.OnMouseExit = OnOverlayHoverOff;
            overlay.OnClick = OnOverlayClick;

            _overlays.Add(overlay);
            _overlayObjects.Add(overlay.gameObject);
        }
        entities.Dispose();
    }

    /// <summary>
    /// When the worker's skill level is too low, the icon is cleared and {Rank} and {Worker} in the
    /// notification text are replaced. Otherwise the icon shows the LMB sprite, and the Add or
    /// Remove text is formatted with the overlay name as {0} and the worker name as {1}.
    /// </summary>
    private void UpdateHoverText(IAssignmentOverlay overlay)
    {
        DynamicBuffer<Worker.Skill> skills = _manager.GetBuffer<Worker.Skill>(_worker);

        if (_manager.HasComponent<Equipment.RequiredSkill>(overlay.Target))
        {
            Equipment.RequiredSkill requiredSkill = _manager.GetComponentData<Equipment.RequiredSkill>(overlay.Target);

            if (skills[(int)requiredSkill.Skill].Value < requiredSkill.MinimumLevel)
            {
                string rank = Worker.GetWorkerRankText(requiredSkill.MinimumLevel);
                string worker = Worker.GetWorkerSkillText(requiredSkill.Skill);

                _popupIcon.GetComponent<TextMeshProUGUI>().text = "";
                _popupText.text = Localize.GetText("Notification/RequiredWorkerSkill").Replace("{Rank}", rank).Replace("{Worker}", worker);
                return;
            }
        }

        _popupIcon.GetComponent<TextMeshProUGUI>().text = "<sprite name=\"LMB\">";

        WorkerAssignments workerAssignments = World.DefaultGameObjectInjectionWorld.GetExistingSystem<WorkerAssignments>();
        if (workerAssignments.IsAllowed(_worker, overlay.Target))
        {
            _popupText.text = string.Format(Localize.GetText("WorkerAssignment/Remove"), overlay.Name, _workerName);
        }
        else
        {
            _popupText.text = string.Format(Localize.GetText("WorkerAssignment/Add"), overlay.Name, _workerName);
        }
    }

    private void OnOverlayHoverOn(IAssignmentOverlay overlay)
    {
        _target = overlay.Target;
        _popup.gameObject.SetActive(true);

        UpdateHoverText(overlay);
    }

    private void OnOverlayHoverOff(IAssignmentOverlay overlay)
    {
        // The popup is hidden as soon as the pointer leaves any overlay.
        _target = Entity.Null;
        _popup.gameObject.SetActive(false);
    }

    /// <summary>
    /// A click toggles permission. Allowing passes the required skill only when its MinimumLevel is
    /// above 0, and SkillType.None otherwise. The hover text and all overlays are then refreshed,
    /// because the popup's Add/Remove wording and the markers depend on the new state.
    /// </summary>
    private void OnOverlayClick(IAssignmentOverlay overlay)
    {
        WorkerAssignments workerAssignments = World.DefaultGameObjectInjectionWorld.GetExistingSystem<WorkerAssignments>();

        if (workerAssignments.IsAllowed(_worker, overlay.Target))
        {
            workerAssignments.Deny(_worker, overlay.Target);
        }
        else
        {
            Worker.SkillType skill = Worker.SkillType.None;

            if (_manager.HasComponent<Equipment.RequiredSkill>(overlay.Target))
            {
                Equipment.RequiredSkill requiredSkill = _manager.GetComponentData<Equipment.RequiredSkill>(overlay.Target);

                if (requiredSkill.MinimumLevel > 0)
                {
                    skill = requiredSkill.Skill;
                }
            }

            workerAssignments.Allow(_worker, overlay.Target, skill);
        }

        UpdateHoverText(overlay);
        UpdateOverlays();
    }
}
