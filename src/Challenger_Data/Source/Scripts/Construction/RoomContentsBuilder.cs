/*
 * Plans room contents in construction mode: placing, moving, removing, rotating and switching
 * variants of content entities. Each change is kept in a per-entity PlannedContent record until
 * the plan is committed or dropped. StartConstruction copies every existing content entity into
 * _content and gives it an overlay. BuildContent then opens a sprite preview, which Update moves
 * with the mouse and checks through CheckPosition. OnSelectButton either creates a new planned
 * entity or moves the entity being relocated, and CommitBuild turns the recorded flags into ECS
 * components and ledger transactions before Deactivate tears everything down. The room-builder
 * hooks at the end keep contents in step with rooms that are dragged or removed.
 */
using System;
using System.Collections.Generic;
using System.Text;
using UnityEngine;
using Unity.Entities;
using Unity.Collections;
using Unity.Mathematics;
using Unity.Transforms;
using UnityEngine.U2D;
using UnityEngine.InputSystem;
using UnityEngine.AddressableAssets;

/// <summary>
/// Holds one planning session. IsActive runs from StartConstruction to Deactivate, IsBuilding runs
/// while a placement preview exists, and _movingEntity marks a relocation inside that preview.
/// </summary>
public class RoomContentsBuilder : MonoBehaviour
{
    /// <summary>
    /// Record of one content entity's plan, also keyed by that entity in _content. originalBounds
    /// and originalRoom stay fixed after AddContentEntry, so a move that returns to its starting
    /// spot can be recognised and dropped.
    /// </summary>
    public class PlannedContent
    {
        /// <summary>
        /// Prefab Guid from EntityPrefab.Id, not a per-instance id. CommitBuild uses it as the
        /// ledger DatabaseId and as the key for EntityPrefabManager.GetNextInstanceId.
        /// </summary>
        public Guid id;
        public string prefabName;
        public Entity entity;
        /// <summary>
        /// Room the content is currently planned in. It changes on a move, while originalRoom keeps
        /// the room it had at snapshot time.
        /// </summary>
        public Entity room;
        public Bounds bounds;
        public Bounds originalBounds;
        public float3 originalPosition;
        public Entity originalRoom;
        /// <summary>
        /// Tile-space min corner of the planned location. OnSelectButton and
        /// MarkContentsMovedWithRoom set it, and CommitBuild passes it to Room.AddContent and
        /// RoomContent.Removed.
        /// </summary>
        public Vector3 newTilePosition;
        /// <summary>
        /// Offset of bounds.min from the room's min corner, which lets contents follow a dragged
        /// room. For example, a room min of (10,-5) and a content min of (12,-4) give (2,1,0).
        /// </summary>
        public Vector3 localPosition;
        public ConstructionData data;
        /// <summary>
        /// isNew marks content placed during this session. It can combine with isMoved, and
        /// CommitBuild then charges for it and also moves it.
        /// </summary>
        public bool isNew;
        public bool isRemoved;
        public bool isMoved;
        /// <summary>
        /// Set by RotateSign and SetVariant. CommitBuild adds no components for entries whose only
        /// flag is this one.
        /// </summary>
        public bool isChanged;
        public RoomContentConstructionOverlay overlay;
    }

    /// <summary>
    /// The root needs a SpriteRenderer for the content sprite, and child 0 needs another
    /// SpriteRenderer that is tinted to show whether the position is valid.
    /// </summary>
    public GameObject previewPrefab;
    public GameObject overlayPrefab;

    public Color validColor;
    public Color invalidColor;

    /// <summary>
    /// Update sets this to false every frame, and CancelPlacement and OnSelectButton set it to true
    /// when a move ends. OnMoveButton refuses to start a new move while it is true, so the click
    /// that ends one move cannot begin another before the next Update.
    /// </summary>
    public bool MoveFinished { get; set; }

    public bool IsActive { get; private set; }

    public bool IsBuilding { get; private set; }

    public bool IsMoving => _movingEntity != Entity.Null;

    /// <summary>
    /// Also true when _hasOtherChanges is set. DeleteMovedContentFromRoom can drop entries from
    /// _content that still need undoing, and this flag covers that case.
    /// </summary>
    public bool HasChanges
    {
        get
        {
            if (_hasOtherChanges)
                return true;
            foreach (PlannedContent content in Contents.Values)
            {
                if (content.isNew || content.isRemoved || content.isMoved || content.isChanged)
                    return true;
            }
            return false;
        }
    }
    
    private EntityManager _manager;
    private string _prefabId;
    private Entity _prefab;
    private ConstructionData _data;
    private Transform _preview;
    private SpriteRenderer _previewOverlay;
    private Vector3 _tilePosition;
    private Vector3 _previousPosition;
    /// <summary>
    /// Key into _rooms for the room under the preview, or -1 when the current position is invalid.
    /// OnSelectButton ignores clicks while it is -1.
    /// </summary>
    private int _targetRoomId;
    /// <summary>
    /// Same dictionary object as roomBuilder.Rooms, captured in StartConstruction, so room edits
    /// made by the room builder show up here.
    /// </summary>
    private Dictionary<int, RoomBuilder.PlannedRoom> _rooms;
    private Dictionary<Entity, PlannedContent> _content = new Dictionary<Entity, PlannedContent>();
    /// <summary>
    /// Entity.Null when no move is in progress. CheckPosition skips this entity in its overlap
    /// test, so a content can be dropped over its own old footprint.
    /// </summary>
    private Entity _movingEntity; // the source of the move operation, if any
    /// <summary>
    /// Matches every NPC that has a room-relative local position. MovePreviewContentsWithRoom uses
    /// it to drag NPCs along with a room.
    /// </summary>
    private EntityQuery _movingNPCQuery;
    private string _placementText;
    private RectTransform _placementTooltip;
    /// <summary>
    /// Set only by DeleteMovedContentFromRoom, and cleared in StartConstruction.
    /// </summary>
    private bool _hasOtherChanges;

    private void Awake()
    {
        // Uses the default injection world. Every EntityManager call in this class works on that
        // world.
        _manager = World.DefaultGameObjectInjectionWorld.EntityManager;
        _movingNPCQuery = _manager.CreateEntityQuery(typeof(NPC.State), typeof(RoomBuilder.NPCLocalPosition));
    }

    /// <summary>
    /// Starts a placement preview for a prefab, used both for new content and (via OnMoveButton)
    /// for relocations. StartConstruction does nothing if a session is already active, so an
    /// existing plan survives.
    /// </summary>
    public void BuildContent(string prefabId, ConstructionData data)
    {
        StartConstruction();
        _prefabId = prefabId;
        _data = data;
        _prefab = EntityPrefabManager.GetPrefab(_prefabId);
        // An unknown prefab id aborts through CancelPlacement before any preview or tooltip
        // exists.
        if (_prefab == Entity.Null)
        {
            Debug.LogError("Entity prefab not found: " + _prefabId);
            CancelPlacement();
            return;
        }
        
        // The hint text is built once per preview. Null or empty means no tooltip object is
        // created, and Update then skips all tooltip work.
        _placementText = BuildPlacementHint();
        if (!String.IsNullOrEmpty(_placementText))
        {
            // Loads synchronously through WaitForCompletion, so the tooltip exists before Update
            // runs. CancelPlacement releases it with Addressables.ReleaseInstance.
            GameObject hintTexthullObject =
                Addressables.InstantiateAsync("UI/PlacementTooltip", null, false, true).WaitForCompletion();
            _placementTooltip = (RectTransform)hintTexthullObject.transform;
            _placementTooltip.SetParent(GameManager.UIManager.popupCanvas, false);
            // Top-left pivot by default. Update switches to a top-right pivot when the cursor is
            // on the right half of the screen.
            _placementTooltip.pivot = new Vector2(0, 1);
            var text = _placementTooltip.Find("Text").GetComponent<TMPro.TextMeshProUGUI>();
            text.text = _placementText;
        }
        
        _preview = Instantiate(previewPrefab).transform;
        var sprite = GameManager.AssetManager.GetAsset<SpriteAtlas>(data.PreviewSpriteAtlasId.ToString()).GetSprite(data.PreviewSpriteName.ToString());
        _preview.GetComponent<SpriteRenderer>().sprite = sprite;

        // build preview overlay to show if construction area is valid or not
        _previewOverlay = _preview.GetChild(0).GetComponent<SpriteRenderer>();
        // The negated PreviewOffset undoes the preview sprite's offset, and the scale in tiles
        // makes the overlay cover exactly the content's footprint.
        _previewOverlay.transform.localPosition = new Vector3(-_data.PreviewOffset.x, -_data.PreviewOffset.y, 0);
        _previewOverlay.transform.localScale = new Vector3(data.Size.x, data.Size.y, 1);
        IsBuilding = true;
        // Hides every content overlay while previewing. CancelPlacement shows them again.
        EnableOverlays(false);

        // Only rooms in state None or Valid are re-evaluated, so rooms in any other state keep it.
        // Rooms that can't take this content become Invalid, and the rest are reset to None.
        // CancelPlacement later clears these temporary states.
        foreach (int roomId in _rooms.Keys)
        {
            var state = GameManager.RoomManager.GetRoomConstructionState(roomId);
            if (state == RoomConstructionState.None || state == RoomConstructionState.Valid)
            {
                string unused;
                RoomConstructionState newState =
                    CheckRoomCompatibility(roomId, out unused) 
                        ? RoomConstructionState.None 
                        : RoomConstructionState.Invalid;
                GameManager.RoomManager.SetRoomConstructionState(roomId, newState, true);
            }
        }

        // Room resize handles are set to Visible rather than Enabled during placement.
        // CancelPlacement and Deactivate restore Enabled.
        GameManager.ConstructionManager.roomBuilder.handleManager.SetHandleState(RoomResizeManager.HandleState.Visible);
        GameManager.ConstructionManager.ShowUI(false);
    }

    public Dictionary<Entity, PlannedContent> Contents => _content;

    public ConstructionData CurrentData => _data;

    /// <summary>
    /// Takes a snapshot of every content entity into _content, each with a new overlay. The
    /// IsActive guard keeps repeated BuildContent calls from wiping planned changes.
    /// </summary>
    public void StartConstruction()
    {
        if (IsActive)
            return;

        IsActive = true;
        _content.Clear();
        _hasOtherChanges = false;
        
        _rooms = GameManager.ConstructionManager.roomBuilder.Rooms;
        
        // The four arrays come from the same query, so index i refers to the same entity in each.
        // All of them are TempJob allocations and are disposed at the end of the method.
        var query = _manager.CreateEntityQuery(typeof(RoomContent), typeof(ConstructionData), typeof(EntityPrefab));
        var contentEntities = query.ToEntityArray(Allocator.TempJob);
        var roomContentComponents = query.ToComponentDataArray<RoomContent>(Allocator.TempJob);
        var dataComponents = query.ToComponentDataArray<ConstructionData>(Allocator.TempJob);
        var prefabComponents = query.ToComponentDataArray<EntityPrefab>(Allocator.TempJob);
        for (int i = 0; i < contentEntities.Length; ++i)
        {
            Entity e = contentEntities[i];
            var id = prefabComponents[i].Id;
            EntityPrefab prefab = prefabComponents[i];
            AddContentEntry(e,id, prefab.PrefabName.ToString(), roomContentComponents[i].Room, roomContentComponents[i].WorldBounds, dataComponents[i]);
        }
        prefabComponents.Dispose();
        roomContentComponents.Dispose();
        dataComponents.Dispose();
        contentEntities.Dispose();
        query.Dispose();
    }

    /// <summary>
    /// Requires a Translation on the entity and a Room component on the room entity;
    /// GetComponentData throws if either is missing. The entry starts with all flags false, so
    /// callers set isNew themselves.
    /// </summary>
    void AddContentEntry(Entity entity, Guid id, string prefabName, Entity room, Bounds bounds, ConstructionData data)
    {
        var pos = _manager.GetComponentData<Translation>(entity);

        var roomBounds = _manager.GetComponentData<Room>(room).Bounds;
        PlannedContent content = new PlannedContent
        {
            id = id,
            prefabName = prefabName,
            entity = entity,
            room = room,
            bounds = bounds,
            originalBounds = bounds,
            localPosition = bounds.min - (Vector3)roomBounds.min,
            originalRoom = room,
            originalPosition = pos.Value, // taken from Transform, may be off
            data = data,
        };
        // place overlay over entity and associate it with content
        var overlay = Instantiate(overlayPrefab).GetComponent<RoomContentConstructionOverlay>();
        // The callbacks capture the entity, so the overlay's buttons lead back to OnMoveButton and
        // OnRemoveButton for that content.
        overlay.Initialize(entity, bounds, () => OnMoveButton(entity), () => OnRemoveButton(entity), data);
        content.overlay = overlay;
        // Dictionary.Add throws if the entity is already present. StartConstruction clears the
        // dictionary before the snapshot, and new entities are freshly created.
        _content.Add(entity, content);
    }

    /// <summary>
    /// Ends the whole session: destroys the preview and every overlay, clears the plan, and
    /// re-enables the button panel and the resize handles.
    /// </summary>
    public void Deactivate()
    {
        // also called by ConstructionManager after construction is done
        if (_preview != null)
        {
            Destroy(_preview.gameObject);
            _preview = null;
        }

        foreach (KeyValuePair<Entity, PlannedContent> content in _content)
        {
            if (content.Value.overlay != null)
                Destroy(content.Value.overlay.gameObject);
        }
        IsActive = false;
        IsBuilding = false;
        _content.Clear();

        GameManager.ConstructionManager.buttonPanel.SetEnabled(true);
        GameManager.ConstructionManager.roomBuilder.handleManager.SetHandleState(RoomResizeManager.HandleState.Enabled);
    }

    /// <summary>
    /// Ends only the current preview and keeps the planned changes. It restores overlays and room
    /// states, releases the tooltip and gives the UI back.
    /// </summary>
    public void CancelPlacement()
    {
        if (_preview != null)
        {
            Destroy(_preview.gameObject);
            _preview = null;
        }

        IsBuilding = false;

        EnableOverlays(true);

        // When a move is cancelled, the spawned GameObject hidden by OnMoveButton is shown again
        // and the overlay leaves its Move state. MoveFinished is set so OnMoveButton ignores input
        // until the next Update.
        if (_movingEntity != Entity.Null)
        {
            // stop move/cancel move, make content available again
            if (_manager.HasComponent<MonoPrefabState>(_movingEntity))
            {
                MonoPrefabState monoState = _manager.GetComponentData<MonoPrefabState>(_movingEntity);
                var spawnedObject = GameManager.AssetManager.GetSpawnedObject(monoState.SpawnIndex);
                if (spawnedObject != null && spawnedObject.gameObject != null)
                    spawnedObject.gameObject.SetActive(true);
            }

            if (_content.ContainsKey(_movingEntity))
                _content[_movingEntity].overlay.SetState(RoomContentConstructionOverlay.State.None);

            _movingEntity = Entity.Null;
            MoveFinished = true;
        }

        // Undoes the temporary compatibility states that BuildContent set on every room.
        foreach (int roomId in _rooms.Keys)
        {
            GameManager.RoomManager.ClearTemporaryRoomConstructionState(roomId);
        }
        
        // clear placement tooltip
        _placementText = null;
        if (_placementTooltip != null)
        {
            // Releases the instance through Addressables, matching the InstantiateAsync call in
            // BuildContent.
            Addressables.ReleaseInstance(_placementTooltip.gameObject);
            _placementTooltip = null;
        }
        
        GameManager.ConstructionManager.SetTooltip();
        GameManager.ConstructionManager.buttonPanel.SetEnabled(true);
        GameManager.ConstructionManager.roomBuilder.handleManager.SetHandleState(RoomResizeManager.HandleState.Enabled);
        GameManager.ConstructionManager.ShowUI(true);
    }

    /// <summary>
    /// Does nothing unless a preview is open.
    /// </summary>
    public void CancelBuild()
    {
        // invoked by ConstructionManager whenever it stops or is shut down/switches
        if (IsBuilding)
            CancelPlacement();
    }

    /// <summary>
    /// Applies the plan. Each entry goes down the first branch that matches, in this order:
    /// isRemoved, then isMoved, then isNew. Removed-new entries get nothing, and entries that are
    /// only isChanged get no components. Every overlay is destroyed before Deactivate clears the
    /// plan.
    /// </summary>
    public void CommitBuild()
    {
        // free return to inventory
        foreach (KeyValuePair<Entity, PlannedContent> entry in _content)
        {
            if (entry.Value.isRemoved)
            {
                if (entry.Value.isNew)
                {
                    // for new ones that are removed we do nothing, they get 
                    // removed in Deactivate
                }
                else
                {
                    // remove room content existing room content
                    _manager.AddComponent<RoomContent.Removed>(entry.Key);
                    // For example, a Cost of 200 and a return percentage of 50 give 200*50/100 =
                    // 100 credits; the int cast drops any fraction.
                    var refund = (int)(entry.Value.data.Cost * GameManager.Config.construction.constructionCostReturnPercentage / 100);
                    Ledger.CreateTransaction(new Ledger.TransactionEvent
                        { Type = Ledger.TransactionType.Construction, 
                            SubType = Ledger.TransactionSubType.RoomContent, DatabaseId = entry.Value.id, Credits = refund});
                }
            }
            else if (entry.Value.isMoved)
            {
                // Relocated content, new or not, loses its planned marker here, whatever branch
                // follows.
                _manager.RemoveComponent<PlannedForConstruction>(entry.Key); 
                if (entry.Value.isNew)
                {
                    // new content that got moved
                    _manager.AddComponent<RoomContent.Added>(entry.Key);
                    // An instance id is given only if the entity doesn't already have one, since
                    // an existing entity keeps its id through a move.
                    if (!_manager.HasComponent<PrefabInstanceId>(entry.Key))
                    {
                        int newInstanceId = EntityPrefabManager.GetNextInstanceId(entry.Value.id);
                        _manager.AddComponentData(entry.Key, new PrefabInstanceId { Id = newInstanceId });
                    }

                    // new content needs to be paid for 
                    Ledger.CreateTransaction(new Ledger.TransactionEvent
                        { Type = Ledger.TransactionType.Construction, 
                            SubType = Ledger.TransactionSubType.RoomContent, DatabaseId = entry.Value.id, Credits = -entry.Value.data.Cost});
                }
                
                // Instant-build content changes room membership now, not through an
                // under-construction stage.
                if (entry.Value.data.InstantBuild)
                {
                    // move is instantaneous here, 
                    if (entry.Value.room != entry.Value.originalRoom)
                    {
                        // remove from original room
                        DynamicBuffer<RoomContentEntry> roomContentEntries = _manager.GetBuffer<RoomContentEntry>(entry.Value.originalRoom);
                        // Swap-with-last removal: the entry is replaced by the buffer's last
                        // element, which is then dropped, so entry order is not kept.
                        for (int i = 0; i < roomContentEntries.Length; i++)
                        {
                            if (roomContentEntries[i].Value == entry.Key)
                            {
                                Debug.Log(" -> content removed");
                                roomContentEntries[i] = roomContentEntries[roomContentEntries.Length - 1];
                                roomContentEntries.RemoveAt(roomContentEntries.Length - 1);
                                break;
                            }
                        }
                        
                        // add to new room
                        Room.AddContent(_manager, entry.Value.room, entry.Key, entry.Value.newTilePosition, entry.Value.data.ContentType);
                        
                        // Records both the source and target rooms and the new tile position on
                        // the Removed component for other systems to act on.
                        _manager.AddComponentData(entry.Key, new RoomContent.Removed()
                        {
                            ContentEntity = entry.Key, 
                            ContentType = entry.Value.data.ContentType,
                            MovedToRoom = entry.Value.room, 
                            OriginalRoom = entry.Value.originalRoom,
                            NewTilePosition = entry.Value.newTilePosition
                        });
                    }
                    _manager.AddComponent<RoomContentBuilt>(entry.Key);
                    AudioManager.CheckSingleConstruction();
                }
                else
                {
                    // Non-instant moves are rebuilt at the new spot: the entity goes under
                    // construction again with its build level and workload.
                    if (!_manager.HasComponent<PrefabInstanceId>(entry.Key))
                    {
                        int instanceId = EntityPrefabManager.GetNextInstanceId(entry.Value.id);
                        _manager.AddComponentData(entry.Key, new PrefabInstanceId { Id = instanceId });
                    }
                    AddUnderConstruction(entry.Key, entry.Value.data);

                    // remove initialized flag for Pallets, so they get redecorated after the move
                    _manager.RemoveComponent<Storage.Pallet.Initialized>(entry.Key);
                    
                    // flag as removed, so its renderings is removed and TransformToHostSystem 
                    // does not set it back to its original position, once it gets rebuild, Transform system 
                    // will apply new position
                    _manager.AddComponentData(entry.Key, new RoomContent.Removed()
                    {
                        ContentEntity = entry.Key, 
                        ContentType = entry.Value.data.ContentType,
                        MovedToRoom = entry.Value.room, 
                        OriginalRoom = entry.Value.originalRoom,
                        NewTilePosition = entry.Value.newTilePosition
                    });
                }
            }
            else if (entry.Value.isNew)
            {
                _manager.RemoveComponent<PlannedForConstruction>(entry.Key);
                _manager.AddComponent<RoomContent.Added>(entry.Key);

                if (entry.Value.data.InstantBuild)
                {
                    _manager.AddComponent<RoomContentBuilt>(entry.Key); // we deliberately misuse this to avoid onBuilt stuff to trigger
                    _manager.AddComponent<RoomContentsChanged>(entry.Value.room); // for recalculation of effects on custom sales, when applicable
                    AudioManager.CheckSingleConstruction();
                }
                else
                    AddUnderConstruction(entry.Key, entry.Value.data);
                
                // Unlike the moved-new branch, this always adds PrefabInstanceId without checking
                // for one first.
                int instanceId = EntityPrefabManager.GetNextInstanceId(entry.Value.id);
                _manager.AddComponentData(entry.Key, new PrefabInstanceId {Id = instanceId});
                
                // new content needs to be paid for 
                Ledger.CreateTransaction(new Ledger.TransactionEvent
                    { Type = Ledger.TransactionType.Construction, 
                        SubType = Ledger.TransactionSubType.RoomContent, DatabaseId = entry.Value.id, Credits = -entry.Value.data.Cost});
            }
            Destroy(entry.Value.overlay.gameObject);
        }
        
        Deactivate();
    }

    /// <summary>
    /// Marks an entity as under construction with the data's BuildLevel and Workload, and gives it
    /// empty processing-block buffers.
    /// </summary>
    void AddUnderConstruction(Entity entity, ConstructionData data)
    {
        _manager.AddComponentData(entity, new UnderConstruction
            { BuildLevel = data.BuildLevel, Workload = data.Workload });
        _manager.AddBuffer<Equipment.BaseProcessingBlock>(entity);
        _manager.AddBuffer<Equipment.ProcessingBlock>(entity);
    }

    /// <summary>
    /// Reruns the placement check only when the mouse's half-tile changes. Other code sets
    /// _previousPosition to (0,0,100) to force a recheck, since that value differs from the next
    /// mouse half-tile unless the mouse is exactly there.
    /// </summary>
    private void Update()
    {
        MoveFinished = false;

        if (_preview == null)
            return;
        
        Vector3 halfTile = GameManager.UIManager.GetMouseHalfTile();
        if (halfTile != _previousPosition)
        {
            // Centres the footprint on the cursor. A half-tile of (10.5,-3) with Size (3,2) gives
            // x = 9 and y = -4.
            var x = (float) halfTile.x - _data.Size.x / 2f;
            var y = (float) halfTile.y - _data.Size.y / 2f;
            
            _tilePosition = new Vector3(x, y, 0);  // tile position is top left
            // The preview sprite sits at the horizontal centre of the footprint and at its base
            // row, plus PreviewOffset. In the example above that is (10.5 + offset.x, -4 +
            // offset.y).
            _preview.position = _tilePosition + new Vector3(_data.Size.x/2f + _data.PreviewOffset.x, _data.PreviewOffset.y, 0);
            
            _previousPosition = halfTile;
            // check for valid construction position
	        _targetRoomId = CheckPosition(x, y, out var placementHint);

            _previewOverlay.color = _targetRoomId != -1 ? validColor : invalidColor;
            if (_targetRoomId != -1)
            {
                GameManager.ConstructionManager.SetTooltip(ConstructionTooltip.TooltipType.Place, ConstructionTooltip.TooltipType.Cancel);
                if (_placementTooltip != null)
                {
                    _placementTooltip.gameObject.SetActive(false);
                }
            }
            else
            {
                // At an invalid position, the rule tooltip is shown next to the cursor.
                GameManager.ConstructionManager.SetTooltip(ConstructionTooltip.TooltipType.CantPlace, ConstructionTooltip.TooltipType.Cancel);
                if (_placementTooltip != null)
                {
                    _placementTooltip.gameObject.SetActive(true);
                    
                    var pos = Mouse.current.position.ReadValue();
                    // On the right half of the screen the tooltip hangs left of the cursor with a
                    // top-right pivot, otherwise right of it. In both cases it sits 48 pixels
                    // away.
                    if (pos.x > Screen.width / 2f)
                    {
                        _placementTooltip.pivot = new Vector2(1, 1);
                        pos = new Vector2(pos.x - 48, pos.y);
                    }
                    else
                    {
                        _placementTooltip.pivot = new Vector2(0, 1);
                        pos = new Vector2(pos.x + 48, pos.y);
                    }

                    _placementTooltip.anchoredPosition = UIHelpers.CalculateScreenTooltipPosition(pos, _placementTooltip,
                        GameManager.UIManager.popupCanvas.transform as RectTransform, 0);
                }
            }
        }
    }

    /// <summary>
    /// Returns false only for artifacts whose available count is zero or below. Every other group
    /// passes.
    /// </summary>
    bool CheckContentLimit()
    {
        if (_data.Group == ConstructionDataGroup.Artifacts)
        {
            // do not allow artifact placement if already placed once
            if (Artifacts.GetNumAvailable(_data.Id) <= 0)
                return false;
        }

        return true;
    }

    /// <summary>
    /// Decides whether the current _data may go into a room, checking in this order: staircase,
    /// room marked for removal, room type, then height above or below ground. placementHint is
    /// always set to null here.
    /// </summary>
    bool CheckRoomCompatibility(int roomId, out string placementHint)
    {
        placementHint = null;

        // _rooms[roomId] throws on an unknown key; callers pass keys taken from _rooms.
        Room room = _manager.GetComponentData<Room>(_rooms[roomId].entity);

        if (room.IsStaircase && !_data.AllowedRoomTypes.HasFlag(RoomType.Staircase))
            return false; // no construction in staircase
        
        if (_rooms[roomId].isRemoved)
            return false; // no new construction in rooms marked for removal
        
        // A room of type None accepts anything, and content with AllowedRoomTypes None fits any
        // typed room. Otherwise the two masks must share a bit; for example, a Production room
        // with allowed Shop|Production passes.
        if (room.Type != RoomType.None &&
            (_data.AllowedRoomTypes != RoomType.None && ((room.Type & _data.AllowedRoomTypes) == RoomType.None)))
                return false; // content flagged with required room type that does not match room
        
        // The room's lowest tile row decides above versus below ground, with -1 as the threshold.
        // A room with min y -3 rejects shop-like content, and one with min y -1 rejects equipment
        // and mushroom harvesting.
        var wpos = room.Bounds.min.y;

        if (_data.ContentType == RoomContentType.Shop || 
            _data.ContentType == RoomContentType.ShopCabinet ||
            _data.ContentType == RoomContentType.ShopAttraction ||
            _data.ContentType == RoomContentType.Sales ||
            _data.ContentType == RoomContentType.Marketing ||
            _data.ContentType == RoomContentType.CustomerGuide
           )
        {
            // shops only above ground
            if (wpos < -1)
                return false;
        }

        // Equipment has to be underground unless it also carries the PlantHarvesting flag.
        if (_data.ContentType.HasFlag(RoomContentType.Equipment)
            && !_data.ContentType.HasFlag(RoomContentType.PlantHarvesting)
           )
        {
            // equipment only below ground
            if (wpos >= -1)
                return false;
        }

        if (_data.ContentType == RoomContentType.MushroomHarvesting)
        {
            // mushroom flats in caverns only
            if (wpos >= -1)
                return false;
        }
        
        return true;
    }

    /// <summary>
    /// Builds the localized rule text shown when placement fails. It returns null when there is
    /// neither a rule nor a room recommendation, which tells BuildContent to skip the tooltip.
    /// </summary>
    private string BuildPlacementHint()
    {
        List<string> rules = new List<string>();

        RoomType suggestedFor = Room.GetRoomType(_data.ContentType);
        string recommend = null;
        // count available rooms
        int roomTypesAvail = 0;
        // Counts set bits among the lowest N bit positions, where N is the number of RoomType
        // values. An allowed mask of three single-bit types counts 3.
        for (int i = 0; i < Enum.GetValues(typeof(RoomType)).Length; ++i)
        {
            if ((_data.AllowedRoomTypes & (RoomType) (1 << i)) != RoomType.None)
                roomTypesAvail++;
        }

        // Mirrors the above-ground and underground rules of CheckRoomCompatibility so the hint
        // matches the check.
        if (_data.ContentType.HasFlag(RoomContentType.Shop) ||
            _data.ContentType.HasFlag(RoomContentType.ShopCabinet) ||
            _data.ContentType.HasFlag(RoomContentType.ShopAttraction) ||
            _data.ContentType.HasFlag(RoomContentType.Sales) ||
            _data.ContentType.HasFlag(RoomContentType.Marketing)  ||
            _data.ContentType.HasFlag(RoomContentType.CustomerGuide) 
           )
        {
            // shops only above ground
            rules.Add("Placement/AboveGround");
        }
        else if (_data.ContentType.HasFlag(RoomContentType.Equipment) && !_data.ContentType.HasFlag(RoomContentType.PlantHarvesting))
        {
            // equipment only below ground
            rules.Add("Placement/Underground");
        }

        if (!_data.WallPlacementAllowed)
        {
            rules.Add("Placement/Floor");
        }

        // no text for decor which is available for everything
        if (_data.ContentType != RoomContentType.Decor || (_data.AllowedRoomTypes != RoomType.None && roomTypesAvail < 4))
        {
            // At most one room rule is added, the first in this chain that matches. Shop and
            // CrewQuarters are named at any breadth, while the other types are named only when
            // fewer than four are allowed.
            if (_data.AllowedRoomTypes.HasFlag(RoomType.Shop))
            {
                rules.Add("Placement/Shop");
            }
            else if (_data.AllowedRoomTypes.HasFlag(RoomType.Production) && roomTypesAvail < 4)
            {
                rules.Add("Placement/Production");
            }
            else if (_data.AllowedRoomTypes.HasFlag(RoomType.CrewQuarters))
            {
                rules.Add("Placement/CrewQuarters");
            }
            else if ((_data.AllowedRoomTypes.HasFlag(RoomType.ResearchWorkshop) || _data.AllowedRoomTypes.HasFlag(RoomType.AlchemyLab))
                     && roomTypesAvail < 4
                     )
            {
                rules.Add("Placement/Research");
            }
            else if (_data.AllowedRoomTypes.HasFlag(RoomType.Marketing) && roomTypesAvail < 4)
            {
                rules.Add("Placement/MarketingOffice");
            }
            else if (_data.AllowedRoomTypes.HasFlag(RoomType.Sales) && roomTypesAvail < 4)
            {
                rules.Add("Placement/SalesOffice");
            }
            
            // The recommendation names the room type the content steers its room toward. Arboretum
            // and Dungeon share the Production text, and any unlisted type leaves recommend null.
            switch (suggestedFor)
            {
                case RoomType.Production:
                case RoomType.Arboretum:
                case RoomType.Dungeon:
                    recommend = "RoomType/Production";
                    break;
                case RoomType.Shop:
                    recommend = "RoomType/Shop";
                    break;
                case RoomType.CrewQuarters:
                    recommend = "RoomType/CrewQuarters";
                    break;
                case RoomType.AlchemyLab:
                    recommend = "RoomType/Research";
                    break;
                case RoomType.Marketing:
                    recommend = "RoomType/MarketingOffice";
                    break;
                case RoomType.Sales:
                    recommend = "RoomType/SalesOffice";
                    break;
            }
        }

        if (rules.Count == 0 && recommend == null)
            return null;

        StringBuilder tooltip = new StringBuilder();
        if (rules.Count > 0)
        {
            // Layout: a header line, one bulleted line per rule using a TextMeshPro sprite tag,
            // then the ChangesRoom format with {0} replaced by the recommendation.
            tooltip.Append(Localize.GetText("Placement/MustBePlaced"));
            tooltip.Append("\n");
            foreach (string rule in rules)
            {
                tooltip.AppendFormat("<sprite name=\"SmallBullet\">{0}\n", Localize.GetText(rule));
            }
        }

        if (recommend != null)
        {
            tooltip.AppendFormat(Localize.GetText("Placement/ChangesRoom"), Localize.GetText(recommend));
        }

        return tooltip.Length > 0 ? tooltip.ToString() : "";
    }

    /// <summary>
    /// Returns the key of the first room that can take the footprint whose min corner is (x,y), or
    /// -1. A room is picked by horizontal fit plus the floor or wall rule, then checked for
    /// compatibility and for overlap with other planned content in that room.
    /// </summary>
    int CheckPosition(float x, float y, out string placementHint)
    {
        placementHint = null;
        // Bounds of the footprint, centred on it, at z 1 with depth 1.
        Bounds bounds = new Bounds(new Vector3(x + _data.Size.x/2f, y + _data.Size.y/2f, 1), new Vector3(_data.Size.x, _data.Size.y, 1));
        int roomId = -1;
        foreach (KeyValuePair<int, RoomBuilder.PlannedRoom> room in _rooms)
        {
            BoundsInt roomBounds = room.Value.room.Bounds;
            // Keeps one tile of margin on each side. For a room with xMin 0 and xMax 10, Size.x 3
            // allows x from 1 to 6, so the footprint ends at most at 9.
            if (x >= roomBounds.xMin+1 && x <= roomBounds.xMax-1 - _data.Size.x)
            {
                // check for floor placement
                if (!_data.WallPlacementAllowed)
                    if (y != roomBounds.yMin + 1 || _data.Size.y >= (room.Value.room.Bounds.size.y - 1))
                        continue;
                
                // check for wall placement
                if (_data.WallPlacementAllowed)
                    if (!CheckWallPlacement(bounds, room.Value.room))
                        continue;

                // The first room that passes wins, even if a later room would also fit; a failed
                // compatibility check then gives -1 rather than trying other rooms.
                roomId = room.Key;
                break;
            }
        }

        if (roomId == -1)
            return roomId;

        if (!CheckRoomCompatibility(roomId, out placementHint))
            return -1;
        
        // check for overlap with existing construction
        foreach (KeyValuePair<Entity, PlannedContent> kvp in _content)
        {
            // ignore the entity we are moving
            if (kvp.Key != _movingEntity)
            {
                // compare with all rooms of the target construction
                if (kvp.Value.room == _rooms[roomId].entity &&
                    House.BoundsIntersect(kvp.Value.bounds, bounds)
                   )
                {
                    return -1;
                }
            }
        }

        return roomId;
    }

    /// <summary>
    /// Wall content must lie inside the room with one tile of margin at top and bottom. For a room
    /// with y 0 and yMax 8, bounds must stay within 1 to 7.
    /// </summary>
    private bool CheckWallPlacement(Bounds bounds, Room room)
    {
        // must at least be inside, not sticking outside
        if (bounds.min.y < room.Bounds.y + 1 || bounds.max.y > room.Bounds.yMax - 1)
            return false;
        
        // staircase
        if (room.IsStaircase)
        {
            // there must not be wall decorations on stairs
            if (bounds.min.y < room.Bounds.yMin + 4)
                return false;

            // top row of room
            if (bounds.max.y == room.Bounds.yMax - 1)
            {
                // don't allow horizontal placement outside the room (we want to 
                // allow that on regular rooms)
                if (bounds.min.x < room.Bounds.x + 1 || bounds.max.x > room.Bounds.xMax - 1)
                    return false;
            }
        }
        
        return true;
    }

    /// <summary>
    /// Guidance signs change direction. Decor toggles IsMirrored and shows it either through an
    /// animation event or through flipX on the spawned sprite. Any other entity is left unchanged.
    /// </summary>
    public void RotateContent(Entity entity)
    {
        EntityManager manager = World.DefaultGameObjectInjectionWorld.EntityManager;
        if (manager.HasComponent<GuidanceSign>(entity))
            RotateSign(entity);
        else if (manager.HasComponent<Decor>(entity))
        {
            RoomContent content = manager.GetComponentData<RoomContent>(entity);
            content.IsMirrored = !content.IsMirrored;
            manager.SetComponentData(entity, content);
            if (manager.HasComponent<AnimationState>(entity))
            {
                // need to go through the animator to show it properly
                var state = manager.GetComponentData<AnimationState>(entity);

                GameEvent.Create(new AnimationChange()
                    {Entity = entity, Flags = AnimationUpdateFlags.ForceUpdate, Animation = state.Animation, HorizontalFlip = content.IsMirrored},
                    true);
            }
            else
            {
                // simple monoprefab sprite
                var monoState = manager.GetComponentData<MonoPrefabState>(entity);
                // This path needs a MonoPrefabState and a spawned object; GetComponentData throws
                // if the component is missing.
                SpriteRenderer spriteRenderer = GameManager.AssetManager.GetSpawnedObject(monoState.SpawnIndex).gameObject.GetComponent<SpriteRenderer>();
                if (spriteRenderer != null)
                    spriteRenderer.flipX = content.IsMirrored;
            }
        }
    }

    /// <summary>
    /// Entry signs switch between Left and Right, and any direction other than Left becomes Left.
    /// Exit signs turn clockwise, and the first matching flag decides, so a direction with no flags
    /// stays as it is. The entity must be in _content, or the last line throws.
    /// </summary>
    public void RotateSign(Entity entity)
    {
        EntityManager manager = World.DefaultGameObjectInjectionWorld.EntityManager;
        var state = manager.GetComponentData<GuidanceSign>(entity);
        if (state.IsEntrySign)
        {
            // Entry Sign: up/down or left/right
            if (state.Direction.HasFlag(MoveDirection.Left))
                state.Direction = MoveDirection.Right;
            else
                state.Direction = MoveDirection.Left;
        }
        else
        {
            // Exit Sign Rotation: up -> right -> down -> left -> up
            if (state.Direction.HasFlag(MoveDirection.Up))
                state.Direction = MoveDirection.Right;
            else if (state.Direction.HasFlag(MoveDirection.Right))
                state.Direction = MoveDirection.Down;
            else if (state.Direction.HasFlag(MoveDirection.Down))
                state.Direction = MoveDirection.Left;
            else if (state.Direction.HasFlag(MoveDirection.Left))
                state.Direction = MoveDirection.Up;
        }
        manager.SetComponentData(entity, state);
        manager.RemoveComponent<GuidanceSignSpriteState>(entity);
        _content[entity].isChanged = true;
    }

    /// <summary>
    /// Steps to the next variant and wraps around. A current variant that isn't found gives index
    /// -1, which becomes 0; with three variants, index 2 wraps to 0. With no variants, data comes
    /// back unchanged.
    /// </summary>
    public ConstructionData CycleVariant(Entity entity, ConstructionData data)
    {
        // prefab content supporting multiple appearance variants can be rotated through those
        List<MonoPrefabVariantEntry> variants = PrefabVariantManager.GetVariants(data.Id);

        if (variants == null || variants.Count == 0)
            return data;
        Guid currentVariant = data.VariantId;
        int index = variants.FindIndex(v => v.variantId.Guid == currentVariant);
        index++;
        if (index >= variants.Count)
            index = 0;
        return SetVariant(entity, variants[index]);
    }

    /// <summary>
    /// Applies the variant and copies the entity's new ConstructionData into the plan. Removing
    /// MonoPrefabState and AnimationSystemState drops the old spawned instance's state from the
    /// entity. Returns the updated data.
    /// </summary>
    public ConstructionData SetVariant(Entity entity, MonoPrefabVariantEntry variant)
    {
        EntityManager manager = World.DefaultGameObjectInjectionWorld.EntityManager;
        PrefabVariantManager.ApplyVariant(entity, variant);

        _content[entity].data = manager.GetComponentData<ConstructionData>(entity);
        var monoState = manager.GetComponentData<MonoPrefabState>(entity);
        GameManager.AssetManager.DespawnPrefab(monoState.SpawnIndex);   // destroys old preview instance
        manager.RemoveComponent<MonoPrefabState>(entity);
        manager.RemoveComponent<AnimationSystemState>(entity);
        _content[entity].isChanged = true;
        return _content[entity].data;
    }
    
    /// <summary>
    /// Confirms the preview at the current position. Nothing happens without a preview, on an
    /// invalid spot, or when the cursor is over UI.
    /// </summary>
    public void OnSelectButton()
    {
        if (!IsBuilding)
            return;
        if (_targetRoomId == -1)
            return;
        if (GameManager.ObjectSelector.RaycastUI() != null)
            return; // preview is over UI, ignore click

        Destroy(_preview.gameObject);
        _preview = null;

        if (_movingEntity != Entity.Null)
        {
            // plan move/moving
            if (!_content.ContainsKey(_movingEntity))
            {
                Debug.LogException(new
                    Exception($"No content for _movingEntity {_movingEntity} in RoomContentsBuilder.OnSelectButton(), targetRoomId = {_targetRoomId}, room found = {_rooms.ContainsKey(_targetRoomId)}"));
                CancelPlacement();
                return;
            }
            // Centre of the new footprint: a tile position of (9,-4) with Size (3,2) gives
            // (10.5,-3).
            Vector3 position = new Vector3(_tilePosition.x + _data.Size.x/2f, _tilePosition.y + _data.Size.y/2f, 0);
            Bounds newBounds = new Bounds(position, new Vector3(_data.Size.x, _data.Size.y, 1));
            // determine relative move distance for items
            Bounds oldBounds = _content[_movingEntity].originalBounds;
            var room = _rooms[_targetRoomId].entity;
            
            // back at original spot - no moving planned anymore
            if (_tilePosition.x == oldBounds.min.x && 
                _tilePosition.y == oldBounds.min.y &&
                room == _content[_movingEntity].originalRoom)
            {
                // done moving, back at original location
                _content[_movingEntity].isMoved = false;
                // set Planned -> Normal only if this was an existing construction that 
                // was not planned for addition to inventory
                if (!_content[_movingEntity].isNew)
                    _manager.RemoveComponent<PlannedForConstruction>(_movingEntity);
            }
            else
                _content[_movingEntity].isMoved = true;
            
            // assign to new room
            RoomContent content = _manager.GetComponentData<RoomContent>(_movingEntity);
            content.WorldBounds = newBounds;
            content.Room = room;
            _manager.SetComponentData(_movingEntity, content);
            // change in world position
            Translation translation = _manager.GetComponentData<Translation>(_movingEntity);
            var data = _content[_movingEntity].data;
            // World position is the tile base converted to world space, moved to the horizontal
            // centre and shifted by the data's PlacementOffset.
            translation.Value = House.TileBaseToWorld(_tilePosition) + new Vector3(data.Size.x / 2f+data.PlacementOffset.x, data.PlacementOffset.y);
            _manager.SetComponentData(_movingEntity, translation);

            if (_content[_movingEntity].room != Entity.Null)
            {
                // remove content from original room
                RemoveContentFromRoom(_movingEntity, _content[_movingEntity].room);
                _manager.AddComponent<RoomContentsChanged>(_content[_movingEntity].room); // for/from now needs recalculation 
            }

            // update original local position so moving further still works
            var roomBounds = _rooms[_targetRoomId].room.Bounds;
            _content[_movingEntity].bounds = newBounds;
            _content[_movingEntity].newTilePosition = _tilePosition;
            // Recomputed against the target room so that later room drags keep this content in
            // place.
            _content[_movingEntity].localPosition =
                new Vector3(_tilePosition.x - roomBounds.min.x, _tilePosition.y - roomBounds.min.y, 0);
            _content[_movingEntity].overlay.SetPosition(newBounds);
            // set new room
            _content[_movingEntity].room = _rooms[_targetRoomId].entity;

            // Moves back to the origin do not re-add the planned marker; for existing content it
            // was removed above.
            if (_content[_movingEntity].isMoved)
                _manager.AddComponent<PlannedForConstruction>(_movingEntity);
            
            // add to new room
            DynamicBuffer<RoomContentEntry> roomContentEntries = _manager.GetBuffer<RoomContentEntry>(_content[_movingEntity].room);
            roomContentEntries.Add(new RoomContentEntry()
            {
                ContentType = _content[_movingEntity].data.ContentType,
                Value = _movingEntity
            });
            _manager.AddComponent<RoomContentsChanged>(_content[_movingEntity].room); // for/from now needs recalculation 
            AudioManager.PlayAudio("set_to_build_small_construction", GameManager.Instance.gameObject);
            // Ends the preview. CancelPlacement also shows the hidden GameObject again and resets
            // _movingEntity, so MoveFinished is set after it.
            CancelPlacement();
            MoveFinished = true;
        }
        else
        {
            // new construction
            Entity content = EntityPrefab.Instantiate(_prefab, _tilePosition, _rooms[_targetRoomId].entity).Item1;
            EntityPrefab prefab = _manager.GetComponentData<EntityPrefab>(content);
            // An explicit VariantId is applied as given, otherwise the first listed variant, if
            // any. _data is then re-read so the cost and size that follow reflect the variant.
            if (_data.VariantId != Guid.Empty)
            {
                PrefabVariantManager.ApplyVariant(content, prefab.Id, _data.VariantId);
                _data = _manager.GetComponentData<ConstructionData>(content);
            }
            else
            {
                var variants = PrefabVariantManager.GetVariants(prefab.Id);
                if (variants != null && variants.Count > 0)
                {
                    PrefabVariantManager.ApplyVariant(content, variants[0]);
                    _data = _manager.GetComponentData<ConstructionData>(content);
                }
                
            }
            _manager.AddComponent<PlannedForConstruction>(content);

            // add to content list
            RoomContent roomContent = _manager.GetComponentData<RoomContent>(content);
            // Records the new entity with the WorldBounds set on instantiation, then flags it new.
            AddContentEntry(content, prefab.Id, _prefabId, _rooms[_targetRoomId].entity, roomContent.WorldBounds, _data);
            _content[content].isNew = true;
            
            // determine local position
            var roomBounds = _rooms[_targetRoomId].room.Bounds;
            _content[content].localPosition =
                new Vector3(_tilePosition.x - roomBounds.min.x, _tilePosition.y - roomBounds.min.y, 0);

            AudioManager.PlayAudio("set_to_build_small_construction", GameManager.Instance.gameObject);
            GameManager.ConstructionManager.statusPanel.UpdateStatus();
            CancelPlacement();

            // Artifacts with none left go back to the content menu instead of continuing
            // placement.
            if (Artifacts.GetNumAvailable(_data.Id) <= 0)
            {
                // placed an artifact -> do not allow artifact selection in inventory
                if (_data.Group == ConstructionDataGroup.Artifacts || _manager.HasComponent<Artifact>(content))
                {
                    GameManager.ConstructionManager.ShowContentMenu(CurrentData.Group, null, true);  // action by CancelPlacement above
                    return;
                }
            }
            
            // try to place more of the same
            GameManager.ConstructionManager.GatherMissingEquipment();
            // Opens a fresh preview for the same prefab so more copies can be placed.
            // StartConstruction does nothing here, so the plan built so far is kept.
            BuildContent(_prefabId, _data);
            // Set after BuildContent so the next Update re-checks the position even if the mouse
            // hasn't moved.
            _previousPosition = new Vector3Int(0, 0, 100);  // trigger position check
        }
    }

    /// <summary>
    /// Removes the first matching entry and keeps the order of the rest, unlike the swap-removal
    /// used elsewhere. A missing entry leaves the buffer as it is.
    /// </summary>
    private void RemoveContentFromRoom(Entity content, Entity room)
    {
        DynamicBuffer<RoomContentEntry> roomContentEntries = _manager.GetBuffer<RoomContentEntry>(room);
        for (int i = 0; i < roomContentEntries.Length; i++)
        {
            if (roomContentEntries[i].Value == content)
            {
                roomContentEntries.RemoveAt(i);
                return;
            }
        }
    }

    /// <summary>
    /// Starts relocating content from its overlay button. Blocked while a preview or move is
    /// running, right after a move ended, and for content still under construction. A pending
    /// removal is cancelled.
    /// </summary>
    void OnMoveButton(Entity entity)
    {
        if (IsBuilding || IsMoving || MoveFinished)
            return;

        if (_manager.HasComponent<UnderConstruction>(entity))
            return;

        if (_content[entity].isRemoved)
        {
            _content[entity].isRemoved = false;
            GameManager.ConstructionManager.statusPanel.UpdateStatus();
        }
        _content[entity].overlay.SetState(RoomContentConstructionOverlay.State.Move);
        // Set before BuildContent so CheckPosition ignores this entity's own footprint from the
        // first frame.
        _movingEntity = entity;

        _previousPosition = new Vector3Int(0, 0, 100); // force new position checking
        MonoPrefabState monoState = _manager.GetComponentData<MonoPrefabState>(entity);
        // The real sprite is hidden while the preview stands in for it. This needs a
        // MonoPrefabState, and CancelPlacement shows the sprite again.
        GameManager.AssetManager.GetSpawnedObject(monoState.SpawnIndex).gameObject.SetActive(false); // will be re-shown once the move is done
        // build it
        EntityPrefab prefab = _manager.GetComponentData<EntityPrefab>(entity);
        BuildContent(prefab.PrefabName.ToString(), _content[entity].data);
    }
    
    /// <summary>
    /// Content new this session is destroyed at once. Existing content toggles between planned
    /// removal and normal, unless its room is marked for removal. Entities not in the plan only log
    /// an error.
    /// </summary>
    public void OnRemoveButton(Entity entity)
    {
        // toggle on "planned for deletion", either an content planned for construction or an existing one, depends 
        // on the system to clean up and free up the cells in the room metadata
       
        if (!_content.ContainsKey(entity))
        {
            Debug.LogError("Room content not found for remove: " + entity);
            return;
        }

        bool wasArtifact = _manager.HasComponent<Artifact>(entity);
        
        // content currently planned for construction gets instantly removed
        if (_content[entity].isNew)
        {
            DynamicBuffer<RoomContentEntry> roomContentEntries = _manager.GetBuffer<RoomContentEntry>(_content[entity].room);
            for (int i = 0; i < roomContentEntries.Length; i++)
            {
                if (roomContentEntries[i].Value == entity)
                {
                    // Swap-with-last removal from the room's buffer; order is not kept.
                    roomContentEntries[i] = roomContentEntries[roomContentEntries.Length-1];
                    roomContentEntries.RemoveAt(roomContentEntries.Length - 1);
                    break;
                }
            }

            // check if last construction is removed
            if (Room.GetRoomType(in roomContentEntries) == RoomType.None)
            {
                var room = _manager.GetComponentData<Room>(_content[entity].room);
                room.Type = RoomType.None;
                _manager.SetComponentData(_content[entity].room, room);
                _manager.RemoveComponent<RoomGraph.State>(_content[entity].room);
            }

            _manager.RemoveComponent<RoomContentUnderConstructionState>(entity);
            _manager.DestroyEntity(entity);
            // The overlay is destroyed through the entry before the entry is removed from the
            // dictionary.
            Destroy(_content[entity].overlay.gameObject);
            _content.Remove(entity);
        }
        else
        {
            // content for existing contents gets temporarily removed until construction is "committed"
            // we do not allow removal planning for content in rooms already marked for removal(all content gets removed on commit) 

            foreach (RoomBuilder.PlannedRoom room in _rooms.Values)
            {
                if (room.entity == _content[entity].room && room.isRemoved)
                    return;
            }
            
            _content[entity].isRemoved = !_content[entity].isRemoved;
            _content[entity].overlay.SetState(_content[entity].isRemoved
                ? RoomContentConstructionOverlay.State.Remove
                : RoomContentConstructionOverlay.State.None);
        }
        
        GameManager.ConstructionManager.statusPanel.UpdateStatus();

        // refresh inventory screen
        if (wasArtifact && GameManager.ConstructionManager.contentPicker.SelectedGroup == ConstructionDataGroup.Artifacts)
        {
            GameManager.ConstructionManager.ShowContentMenu(ConstructionDataGroup.Artifacts, null, true);
        }
    }

    /// <summary>
    /// Runs when a room is removed. Contents new this session are deleted, and existing ones are
    /// flagged for removal. Entities that aren't in the plan are skipped.
    /// </summary>
    public void RemoveContentsOfRoom(Entity room)
    {
        // called in response to RemoveRoom event, this is how it shows up in the UI:
        // all non-planned content gets marked for removal, all temporary 
        // content in an existing room or planned-for-construction on a new room
        // gets removed completely.
        var commands = new EntityCommandBuffer(Allocator.TempJob);

        DynamicBuffer<RoomContentEntry> roomContentEntries = _manager.GetBuffer<RoomContentEntry>(room);
        NativeArray<RoomContentEntry> roomContent = roomContentEntries.AsNativeArray();
        for (int i = 0; i < roomContent.Length; ++i)
        {
            Entity entity = roomContent[i].Value;
            
            // check the edge case where you have a room started,
            // added content in the new room and then move the room
            // and confirm: the original room is remove properly
            if (_content.ContainsKey(entity) && _content[entity].isMoved && _content[entity].room != room)
            {
                continue;
            }

            if (!_content.ContainsKey(entity))
                continue;
            
            if (_content[entity].isNew)
            {
                commands.DestroyEntity(entity);
                Destroy(_content[entity].overlay.gameObject);
                _content.Remove(entity);
                // Swap-with-last removal. The array is taken again from the changed buffer and i
                // is stepped back, so the element swapped into slot i is examined next.
                roomContentEntries[i] = roomContentEntries[roomContentEntries.Length-1];
                roomContentEntries.RemoveAt(roomContent.Length - 1);
                roomContent = roomContentEntries.AsNativeArray();
                i--;
            }
            else
            {
                _content[entity].isRemoved = true;
                _content[entity].overlay.SetState(RoomContentConstructionOverlay.State.Remove);
            }    
        }
        
        // Destroys the queued entities, then frees the command buffer.
        commands.Playback(_manager);
        commands.Dispose();
    }

    /// <summary>
    /// Handles contents that were moved into a room that is now going away. In a new room, such
    /// content gets RoomContent.Removed, a refund, and is dropped from the plan. In an existing
    /// room, it is flagged for removal instead.
    /// </summary>
    public void DeleteMovedContentFromRoom(RoomBuilder.PlannedRoom room)
    {
        List<Entity> toDelete = new List<Entity>();
        foreach (var entry in _content)
        {
            if (entry.Value.room == room.entity && entry.Value.isMoved)
            {
                if (room.isNew)
                {
                    _manager.AddComponent<RoomContent.Removed>(entry.Key);
                    var refund = (int)(entry.Value.data.Cost * GameManager.Config.construction.constructionCostReturnPercentage / 100);
                    Ledger.CreateTransaction(new Ledger.TransactionEvent
                    {
                        Type = Ledger.TransactionType.Construction,
                        SubType = Ledger.TransactionSubType.RoomContent,
                        DatabaseId = entry.Value.id,
                        Credits = refund
                    });
                    Destroy(_content[entry.Key].overlay.gameObject);
                    toDelete.Add(entry.Key);
                }
                else
                {
                    entry.Value.isRemoved = true;
                    entry.Value.overlay.SetState(RoomContentConstructionOverlay.State.Remove);
                }

                // Moving existing content still has to be undone on commit, so HasChanges must
                // stay true even after its entry is gone.
                if (!entry.Value.isNew)
                    _hasOtherChanges =
                        true; // we need to remove the planned removal/move operation at least, so there are changes
            }
        }

        // Removal happens after the loop because a Dictionary can't be changed while it is being
        // enumerated.
        foreach (var entry in toDelete)
        {
            _content.Remove(entry);
        }
    }

    /// <summary>
    /// Expects every overlay to still exist. Overlays destroyed in OnRemoveButton or
    /// RemoveContentsOfRoom are removed from _content at the same time.
    /// </summary>
    public void EnableOverlays(bool enable)
    {
        // will be destroyed on cancel
        foreach (KeyValuePair<Entity, PlannedContent> entry in _content)
        {
            entry.Value.overlay.gameObject.SetActive(enable);
        }
    }

    /// <summary>
    /// Rebuilds each content's bounds from the new room min plus its stored localPosition. Room min
    /// (20,-6), local (2,1) and size (3,2) give min (22,-5) and centre (23.5,-4). Every entity in
    /// the room's buffer must be in _content, or the indexer throws.
    /// </summary>
    public void MovePreviewContentsWithRoom(Entity room, BoundsInt roomBounds)
    {
        // move/rotate content during room builder preview so it stays matching room position
        // re-read content going into the room
        DynamicBuffer<RoomContentEntry> buffer = _manager.GetBuffer<RoomContentEntry>(room);
        foreach (RoomContentEntry e in buffer)
        {
            var content = e.Value;
            var planned = _content[content];
            
            RoomContent roomContent = _manager.GetComponentData<RoomContent>(content);
            planned.bounds = new Bounds(roomBounds.min + planned.localPosition + new Vector3(planned.bounds.size.x/2f, planned.bounds.size.y/2f), planned.bounds.size);
            roomContent.WorldBounds = planned.bounds;
            _manager.SetComponentData(content, roomContent);
            
            Translation translation = _manager.GetComponentData<Translation>(content);
            // World position follows the same rule as a move in OnSelectButton, but with z set to
            // 0.5.
            translation.Value = House.TileBaseToWorld(planned.bounds.min) + new Vector3(planned.bounds.size.x/2f +planned.data.PlacementOffset.x, planned.data.PlacementOffset.y, 0.5f);
            _manager.SetComponentData(content, translation);
            
            // update overlay position
            planned.overlay.SetPosition(planned.bounds);
        }

        // process NPCs inside of a moving Room
        var npcEntities = _movingNPCQuery.ToEntityArray(Allocator.Temp);
        var localPositions = _movingNPCQuery.ToComponentDataArray<RoomBuilder.NPCLocalPosition>(Allocator.Temp);
        for (int i = 0; i < npcEntities.Length; i++)
        {
            Translation translation = _manager.GetComponentData<Translation>(npcEntities[i]);
            RoomBuilder.NPCLocalPosition localPosition = localPositions[i];
            translation.Value = new float3(roomBounds.min.x + localPosition.Value.x, roomBounds.min.y + localPosition.Value.y, 0);
            _manager.SetComponentData(npcEntities[i], translation);
        }
    }

    /// <summary>
    /// Re-anchors each content's offset to the given room bounds. This keeps the next
    /// MovePreviewContentsWithRoom calls from shifting contents relative to the room.
    /// </summary>
    public void UpdateLocalPositionForMove(Entity room, BoundsInt roomBounds)
    {
        var buffer = _manager.GetBuffer<RoomContentEntry>(room);
        foreach (RoomContentEntry e in buffer)
        {
            var content = e.Value;
            var planned = _content[content];
            planned.localPosition = planned.bounds.min - (Vector3)roomBounds.min;
        }
    }

    /// <summary>
    /// Flags every content of a moved room as moved and stores its current min corner as the tile
    /// position that CommitBuild will use.
    /// </summary>
    public void MarkContentsMovedWithRoom(Entity room)
    {
        var buffer = _manager.GetBuffer<RoomContentEntry>(room);
        foreach (RoomContentEntry e in buffer)
        {
            var content = e.Value;
            var planned = _content[content];

            planned.isMoved = true;
            planned.newTilePosition = planned.bounds.min;
        }
    }

    /// <summary>
    /// Clears isMoved only for contents whose bounds and room match their snapshot again. It does
    /// not restore positions.
    /// </summary>
    public void RevertRoomMove(Entity room)
    {
        DynamicBuffer<RoomContentEntry> buffer = _manager.GetBuffer<RoomContentEntry>(room);
        foreach (RoomContentEntry e in buffer)
        {
            var content = e.Value;
            var planned = _content[content];
            var orig = planned.originalBounds;

            // back at original spot - no moving planned anymore
            if (planned.bounds.min.x == orig.min.x && 
                planned.bounds.min.y == orig.min.y &&
                planned.room == planned.originalRoom)
            {
                planned.isMoved = false;
            }
        }
    }

    /// <summary>
    /// True if any planned content now in this room came from a different, non-null room.
    /// </summary>
    public bool DoesRoomHaveMovedContent(Entity room)
    {
        // check for new content that had been moved or content still
        // in the original room of origin
        foreach (var value in _content.Values)
        {
            if (value.room == room && value.originalRoom != Entity.Null & value.originalRoom != room)
                return true;
        }

        return false;
    }
}
