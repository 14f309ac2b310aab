/*
 * Runs one construction editing session over the house's rooms. StartConstruction copies every
 * Room entity into a PlannedRoom record keyed by renderer room id, adds resize handles and
 * switches input to construction controls. BuildRoom, MoveRoom/StopMove, StartResize/StopResize
 * and RemoveRoom then edit those records, with _previewRoomId naming the room being dragged (-1
 * for none) and _state telling Update whether to follow the mouse. CommitBuild turns the change
 * flags into ECS components and ledger charges and then calls Hide, which ends the session.
 * CancelBuild rolls back the current drag and can also end the session.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Unity.Collections;
using Unity.Entities;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.Tilemaps;
using Unity.Mathematics;
using Unity.Transforms;


public class RoomBuilder : MonoBehaviour
{
    public ConstructionStatusPanel statusPanel;
    /// <summary>
    /// Handles are keyed by the same room ids as _rooms, so every add or remove of a planned room
    /// is mirrored here.
    /// </summary>
    public RoomResizeManager handleManager;
    public GameObject resizeHandlePrefab;
    /// <summary>
    /// StopMove and CommitBuild clear this. After a successful placement, StopMove reads it and
    /// starts another room of the same style.
    /// </summary>
    [field: HideInInspector] public RoomStyle SelectedStyle { get; set; }
    public BuildState State { get { return _state; } }
    public Dictionary<int, PlannedRoom> Rooms { get { return _rooms; } }
    /// <summary>
    /// True as soon as any planned room has one of the four change flags set. An empty session
    /// gives false.
    /// </summary>
    public bool HasChanges
    {
        get
        {
            foreach (var plannedRoom in _rooms.Values)
            {
                if (plannedRoom.isNew || plannedRoom.isRemoved || plannedRoom.isMoved || plannedRoom.isResized)
                {
                    return true;
                }
            }
            return false;
        }
    }
    /// <summary>
    /// Edit record for one room. room holds the current, possibly moved or resized data.
    /// previousRoom and originalBounds keep the state from session start, and StopMove and
    /// StopResize compare against them to set isMoved and isResized.
    /// </summary>
    public class PlannedRoom
    {
        public int roomId;
        public Guid styleId;
        public Room room;
        public Room previousRoom;
        public BoundsInt originalBounds;
        public Entity entity;
        public bool isNew;
        public bool isResized;
        public bool isRemoved;
        public bool isMoved;
        public bool canBuildAboveGround;
        public bool canBuildUnderground;

        /// <summary>
        /// A positive result is a charge and a negative one is a refund. The flags are checked in a
        /// fixed order: new, then removed, then resized. A room that was only moved costs 0.
        /// Example for a new room: 6x4 tiles with a 4x4 minimum gives 8 extra tiles; with base 100
        /// and 5 per tile, the cost is 100 + 40 = 140.
        /// </summary>
        public int GetCost()
        {
            var cost = 0;
            RoomStyle style = GameManager.RoomManager.GetRoomStyle(room.BaseStyleId.ToString());

            if (isNew)
            {
                var minSize = style.GetMinSize();
                // The extra area is counted past the style's minimum size, so a room at minimum
                // size costs exactly the base price. The int cast truncates the per-tile part.
                var tileDifferenceToMinSize = (room.Bounds.size.x * room.Bounds.size.y) - (minSize.x * minSize.y);
                cost = style.baseConstructionCost + (int)(tileDifferenceToMinSize * style.additionalCostPerTile);
            }
            else if (isRemoved)
            {
                var minSize = style.GetMinSize();
                var tileDifferenceToMinSize = (room.Bounds.size.x * room.Bounds.size.y) - (minSize.x * minSize.y);
                cost = -(style.baseConstructionCost + (int)(tileDifferenceToMinSize * style.additionalCostPerTile));
                // Scales the negated build price by the configured return percentage. Example:
                // -140 at 50 percent gives -70. The int cast truncates toward zero.
                cost = (int)(cost * GameManager.Config.construction.constructionCostReturnPercentage / 100f);
            }
            else if (isResized)
            {
                var areaBefore = previousRoom.Bounds.size.x * previousRoom.Bounds.size.y;
                var areaAfter = room.Bounds.size.x * room.Bounds.size.y;
                // Only growth is charged. Going from 16 to 24 tiles at 5 per tile costs 40, while
                // shrinking costs and refunds nothing.
                if (areaAfter > areaBefore)
                {
                    cost = (int)((areaAfter - areaBefore) * style.additionalCostPerTile);
                }
            }

            return cost;
        }
    }

    /// <summary>
    /// Move means a room follows the cursor, Resize means a handle drag is active, and None means
    /// no room is being dragged.
    /// </summary>
    public enum BuildState
    {
        None,
        Move,
        Resize,
    }

    private Room _room;
    private Dictionary<int, PlannedRoom> _rooms = new Dictionary<int, PlannedRoom>();
    /// <summary>
    /// Id of the room currently in preview, either being moved or resized. -1 means none, which
    /// IsPreviewModeOn tests.
    /// </summary>
    private int _previewRoomId;
    private BoundsInt _bounds;
    private bool _isActive;
    /// <summary>
    /// Result of the last CheckPosition during a move. OnSelectButton only places the room when
    /// this is true.
    /// </summary>
    private bool _isPlacementValid;
    private BuildState _state;
    /// <summary>
    /// Bounds to restore if the current move or resize is cancelled.
    /// </summary>
    private BoundsInt _previousBounds;
    /// <summary>
    /// Last mouse tile Update acted on, so the room is only repositioned when the cursor enters a
    /// new tile.
    /// </summary>
    private Vector3Int _previousPosition;
    /// <summary>
    /// Matches NPCs that have a position. MoveRoom uses it to record NPC offsets, and StopMove uses
    /// it to strip them again.
    /// </summary>
    private EntityQuery _npcQuery;
    /// <summary>
    /// Both mins and maxes are compared inclusively. Because BoundsInt max is min plus size, a room
    /// whose edge touches the limit still passes.
    /// </summary>
    public static bool CheckConstructionBounds(BoundsInt bounds)
    {
        BoundsInt limitBounds = GameManager.HouseSceneManager.Scene.constructionBounds;

        return (bounds.xMin >= limitBounds.xMin &&
            bounds.xMax <= limitBounds.xMax &&
            bounds.yMin >= limitBounds.yMin &&
            bounds.yMax <= limitBounds.yMax);
    }

    /// <summary>
    /// The NPC query is built once here and reused for the whole lifetime of the component.
    /// </summary>
    private void Awake()
    {
        _previewRoomId = -1;

        var em = World.DefaultGameObjectInjectionWorld.EntityManager;
        _npcQuery = em.CreateEntityQuery(typeof(NPC.State), typeof(Translation));
    }

    public bool IsPreviewModeOn()
    {
        return _previewRoomId != -1;
    }

    /// <summary>
    /// Asks RoomManager for each planned room's state. Any Inaccessible or OutOfBounds room blocks
    /// the build. An empty session is valid.
    /// </summary>
    public bool IsBuildValid()
    {
        foreach (var plannedRoom in _rooms.Values)
        {
            var roomState = GameManager.RoomManager.GetRoomConstructionState(plannedRoom.roomId);
            if (roomState == RoomConstructionState.Inaccessible ||
                roomState == RoomConstructionState.OutOfBounds)
            {
                return false;
            }
        }
        return true;
    }

    /// <summary>
    /// isRemoved is not counted here. The dictionary indexer throws KeyNotFoundException for an id
    /// that is not in _rooms.
    /// </summary>
    public bool RoomHasChanges(int roomId)
    {
        return (_rooms[roomId].isResized || _rooms[roomId].isNew || _rooms[roomId].isMoved);
    }

    /// <summary>
    /// Going back to None calls the parameterless SetTooltip on ConstructionManager.
    /// </summary>
    public void SetState(BuildState state)
    {
        _state = state;

        if (_state == BuildState.None)
        {
            GameManager.ConstructionManager.SetTooltip();
        }
    }

    /// <summary>
    /// Starts a session if none is running, creates a preview room centred on the cursor, registers
    /// it as a new planned room with no entity yet, and puts it straight into Move state.
    /// </summary>
    public void BuildRoom(RoomStyle roomStyle)
    {
        Debug.Log("*** BUILD " + roomStyle);
        StartConstruction();

        Room room = new Room()
        {
            Type = roomStyle.fixedRoomType,
            IsStaircase = roomStyle.isStaircase,
            BaseStyleId = roomStyle.name,
            NameKey = roomStyle.nameKey,
            FloorStyleId = GetTilesetName(roomStyle.floorTileSet),
            CeilingStyleId = GetTilesetName(roomStyle.ceilingTileSet),
            WallStyleId = GetTilesetName(roomStyle.wallTileSet),
            BackgroundId = roomStyle.background,
            AllowCustomers = roomStyle.allowCustomers
        };

        var selectedTile = GameManager.UIManager.GetMouseTile();      
        _previousPosition = selectedTile;

        // Caps the starting height. Example: maxSize.y 6 and a default of 4 gives a height of 4.
        var height = Mathf.Min(roomStyle.maxSize.y, GameManager.Config.construction.defaultNewRoomHeight);

        // Uses integer halves of maxSize to centre the room. Example: cursor (10,0) with maxSize
        // (8,6) puts min at (6,-3). The y offset uses maxSize.y even when the height was capped.
        _bounds = new BoundsInt(selectedTile.x - (roomStyle.maxSize.x / 2), selectedTile.y - (roomStyle.maxSize.y / 2),
                                0, roomStyle.maxSize.x, height, 1);
        room.Bounds = _bounds;
        room.MaxSize = roomStyle.maxSize;
        room.MinSize = roomStyle.GetMinSize();

        _previousBounds = _bounds;

        // The id returned by DrawRoom becomes the key in _rooms and in handleManager.
        _previewRoomId = GameManager.RoomManager.DrawRoom(room, RoomBuildState.Preview);

        PlannedRoom pr = new PlannedRoom()
        {
            roomId = _previewRoomId,
            styleId = roomStyle.Id,
            room = room,
            isNew = true,
            canBuildAboveGround = roomStyle.canBuildAboveGround,
            canBuildUnderground = roomStyle.canBuildUnderground,
        };

        handleManager.AddRoom(_previewRoomId, room.Bounds);
        _rooms.Add(_previewRoomId, pr);

        // _previewRoomId already equals this id, so MoveRoom skips its switch branch. The entity
        // is Null, so no NPCs are pinned.
        MoveRoom(_previewRoomId);
    }

    /// <summary>
    /// Ignored while a move or resize is in progress.
    /// </summary>
    public void StartModify()
    {
        if (_state != BuildState.None) return;

        StartConstruction();
    }

    /// <summary>
    /// Only the first call after Hide does any work, because _isActive stays true until Hide resets
    /// it.
    /// </summary>
    public void StartConstruction()
    {
        if (!_isActive)
        {
            _isActive = true;

            _previewRoomId = -1;
            _maxRoomWidth = Room.GetMaxRoomWidth();
            handleManager.Initialize(_maxRoomWidth);

            GameManager.Input.ChangeControls(GameManager.Input.Actions.Construction);
            _rooms.Clear();

            var em = World.DefaultGameObjectInjectionWorld.EntityManager;
            var query = em.CreateEntityQuery(typeof(Room));

            // The array and the query are both disposed after the loop.
            var entities = query.ToEntityArray(Allocator.TempJob);
            foreach (var entity in entities)
            {
                var roomid = em.GetComponentData<RoomRendererState>(entity).RoomId;
                var room = em.GetComponentData<Room>(entity);
                var style = GameManager.RoomManager.GetRoomStyle(room.BaseStyleId.ToString());
                // previousRoom and originalBounds snapshot the starting state. Dictionary.Add
                // throws if two entities carry the same RoomId.
                _rooms.Add(roomid, new PlannedRoom()
                {
                    roomId = roomid,
                    styleId = style.Id,
                    room = room,
                    entity = entity,
                    isNew = false,
                    previousRoom = room,
                    originalBounds = room.Bounds,
                    canBuildAboveGround = style.canBuildAboveGround,
                    canBuildUnderground = style.canBuildUnderground,
                });

                handleManager.AddRoom(roomid, room.Bounds);
            }

            entities.Dispose();
            query.Dispose();

            // Hide removes this subscription with the matching -=.
            GameManager.Input.Actions.Construction.Submit.performed += OnAccept;

            GameManager.ConstructionManager.statusPanel.UpdateStatus();
        }
    }

    /// <summary>
    /// Room is an ECS component struct, so this replaces the whole stored copy.
    /// </summary>
    public void SetRoomData(int roomId, Room room)
    {
        _rooms[roomId].room = room;
    }

    /// <summary>
    /// Set in StartConstruction from Room.GetMaxRoomWidth and passed to handleManager.Initialize.
    /// </summary>
    private int _maxRoomWidth;
    /// <summary>
    /// Puts a room into Move state. On switching to a different room, it lifts the room into the
    /// preview layer, reloads its Room data from the entity, records its bounds for cancel and sets
    /// an initial Valid or OutOfBounds state. For rooms that have an entity, it then records where
    /// each NPC standing in the room sits relative to the room's min corner.
    /// </summary>
    public void MoveRoom(int roomId)
    {
        EntityManager em = World.DefaultGameObjectInjectionWorld.EntityManager;
        if (_previewRoomId != roomId)
        {
            // we are moving a different room
            GameManager.RoomManager.MoveRoomToPreview(roomId, _rooms[roomId].room);
            _previewRoomId = roomId;
            if (_rooms[roomId].entity != Entity.Null)
            {
                // The entity can hold newer Room data than the record, for example after an
                // earlier StopMove wrote to it.
                _rooms[roomId].room = em.GetComponentData<Room>(_rooms[roomId].entity);
            }
            _previousBounds = _rooms[roomId].room.Bounds;
            bool placementValid = CheckPosition(_rooms[roomId].room.Bounds);
            GameManager.RoomManager.SetRoomConstructionState(roomId, placementValid ? RoomConstructionState.Valid : RoomConstructionState.OutOfBounds, false);
        }

        if (_rooms[roomId].entity != Entity.Null)
        {
            GameManager.ConstructionManager.roomContentBuilder.UpdateLocalPositionForMove(_rooms[roomId].entity, _rooms[roomId].room.Bounds);

            // Example: an NPC at (12.5, 3) in a room whose min is (10, 2) gets the local position
            // (2.5, 1, 0).
            var originalPosition = _rooms[roomId].room.Bounds.min;
            var npcEntities = _npcQuery.ToEntityArray(Allocator.Temp);
            var npcStates = _npcQuery.ToComponentDataArray<NPC.State>(Allocator.Temp);
            for (var i = 0; i < npcEntities.Length; i++)
            {
                if (npcStates[i].CurrentRoom == _rooms[roomId].entity)
                {
                    var translation = em.GetComponentData<Translation>(npcEntities[i]);
                    em.AddComponentData(npcEntities[i], new NPCLocalPosition
                        { Value = new float3(translation.Value.x - originalPosition.x, translation.Value.y - originalPosition.y, 0f) });
                }
            }
        }

        // Handles and content overlays stay hidden while dragging. StopMove turns both back on.
        handleManager.SetHandleState(RoomResizeManager.HandleState.Off);
        GameManager.ConstructionManager.roomContentBuilder.EnableOverlays(false);
        _isPlacementValid = CheckPosition(_rooms[roomId].room.Bounds);
        SetState(BuildState.Move);
    }

    /// <summary>
    /// An NPC's offset from the min corner of the room being moved. Added in MoveRoom and removed
    /// from all matching NPCs in StopMove.
    /// </summary>
    public struct NPCLocalPosition : IComponentData
    {
        public float3 Value;
    }

    /// <summary>
    /// Ends a move. A cancelled move of a never-placed room deletes it entirely. A cancelled move
    /// of an existing room restores _previousBounds. Otherwise the position is written back, a
    /// fresh entity is created for a new room, or an existing room is flagged as moved or not by
    /// comparing against originalBounds.
    /// </summary>
    public void StopMove(bool cancel)
    {
        Debug.Log("*** STOPMOVE " + cancel + " " + _previewRoomId);
        // Holds a copy of the whole Room struct, not only its bounds, so it must be stored back
        // into the record after changes.
        var bounds = _rooms[_previewRoomId].room;

        handleManager.SetHandleState(RoomResizeManager.HandleState.Enabled);
        GameManager.ConstructionManager.roomContentBuilder.EnableOverlays(true);

        var em = World.DefaultGameObjectInjectionWorld.EntityManager;

        GameManager.ConstructionManager.roomContentBuilder.MoveFinished = true;

        if (cancel)
        {
            SelectedStyle = null;
            if (_rooms[_previewRoomId].entity == Entity.Null)
            {
                // just destroy the room, selected new room build
                GameManager.RoomManager.DestroyRoom(_previewRoomId, false, false);
                handleManager.RemoveRoom(_previewRoomId);
                _rooms.Remove(_previewRoomId);
                _previewRoomId = -1;
                SetState(BuildState.None);
                return;
            }

            // Also moves the room's contents back to the restored bounds.
            bounds.Bounds = _previousBounds;
            _rooms[_previewRoomId].room = bounds;
            GameManager.ConstructionManager.roomContentBuilder.MovePreviewContentsWithRoom(_rooms[_previewRoomId].entity, bounds.Bounds);
        }

        // Removes the component from every entity the NPC query matches, not only NPCs in this
        // room.
        em.RemoveComponent<NPCLocalPosition>(_npcQuery);

        handleManager.UpdateBounds(_previewRoomId, bounds.Bounds);

        Entity entity = _rooms[_previewRoomId].entity;
        GameManager.RoomManager.MoveRoomOutOfPreview(_previewRoomId, bounds);

        // A new room gets its entity only now. RoomRendererState links it to the renderer id, and
        // PlannedForConstruction keeps it pending until CommitBuild.
        if (entity == Entity.Null)
        {
            // create new room entity that has yet to be applied to the world.
            entity = Room.CreateRoom(bounds);
            em.AddComponentData(entity, new RoomRendererState { RoomId = _previewRoomId });
            em.AddComponent<PlannedForConstruction>(entity);

            _rooms[_previewRoomId].entity = entity;
        }
        else
        {
            Debug.Log("update graph " + entity);

            // update existing room entity
            if (bounds.Bounds.Equals(_rooms[_previewRoomId].originalBounds))
            {
                _rooms[_previewRoomId].isMoved = false;
                em.RemoveComponent<PlannedForConstruction>(entity);

                GameManager.ConstructionManager.roomContentBuilder.RevertRoomMove(entity);
            }
            else
            {
                _rooms[_previewRoomId].isMoved = true;
                em.AddComponent<PlannedForConstruction>(entity);

                GameManager.ConstructionManager.roomContentBuilder.MarkContentsMovedWithRoom(entity);
            }

            em.SetComponentData(entity, bounds);
            // Removed together with the RoomUpdated tag added below. StopResize does the same
            // pair.
            em.RemoveComponent<RoomGraph.State>(entity);

        }

        em.AddComponent<RoomUpdated>(entity);

        GameManager.RoomManager.SetRoomConstructionState(_previewRoomId, RoomConstructionState.Valid, false);

        _previewRoomId = -1;
        SetState(BuildState.None);

        AudioManager.CheckSingleConstruction();

        GameManager.ConstructionManager.statusPanel.UpdateStatus();

        // SelectedStyle is cleared on cancel, so only a successful placement starts another room
        // of the same style.
        if (SelectedStyle != null)
        {
            // now build a new room of the same type
            BuildRoom(SelectedStyle);
        }
    }

    /// <summary>
    /// Records the bounds to restore on cancel and lifts the room into the preview layer. It does
    /// no validation here.
    /// </summary>
    public void StartResize(int roomId)
    {
        _previousBounds = _rooms[roomId].room.Bounds;
        _previewRoomId = roomId;
        GameManager.RoomManager.MoveRoomToPreview(roomId, _rooms[roomId].room);
        SetState(BuildState.Resize);
    }

    /// <summary>
    /// Ends a resize. Cancel restores the saved bounds. Otherwise both flags are recomputed against
    /// originalBounds. Example: a 6x4 room at (4,-1) dragged one tile left becomes 7x4 at (3,-1),
    /// so it is both resized and moved. The Room is written back to the entity either way.
    /// </summary>
    public void StopResize(int roomId, bool cancel)
    {
        _previewRoomId = -1;

        var em = World.DefaultGameObjectInjectionWorld.EntityManager;

        if (cancel)
        {
            _rooms[roomId].room.Bounds = _previousBounds;
        }
        else
        {
            _rooms[roomId].isResized = _rooms[roomId].room.Bounds.size != _rooms[roomId].originalBounds.size;
            _rooms[roomId].isMoved = _rooms[roomId].room.Bounds.min != _rooms[roomId].originalBounds.min;
        }

        em.RemoveComponent<RoomGraph.State>(_rooms[roomId].entity);
        em.SetComponentData(_rooms[roomId].entity, _rooms[roomId].room);

        // Only a changed size tags the entity for construction and marks its state Valid. A pure
        // position change is left to isMoved.
        if (_rooms[roomId].isResized)
        {
            em.AddComponent<PlannedForConstruction>(_rooms[roomId].entity);
            em.AddComponent<RoomUpdated>(_rooms[roomId].entity);
        }

        GameManager.RoomManager.MoveRoomOutOfPreview(roomId, _rooms[roomId].room);

        if (_rooms[roomId].isResized)
        {
            GameManager.RoomManager.SetRoomConstructionState(roomId, RoomConstructionState.Valid, false);
        }

        SetState(BuildState.None);
        GameManager.ConstructionManager.statusPanel.UpdateStatus();
    }

    /// <summary>
    /// A new room is discarded outright: entity, handles and record. An existing room only toggles
    /// isRemoved, so a second call undoes the removal. An id of -1 or an unknown id only refreshes
    /// the status panel.
    /// </summary>
    public void RemoveRoom(int roomId)
    {
        if (roomId != -1 && _rooms.ContainsKey(roomId))
        {
            if (_rooms[roomId].isNew)
            {
                World.DefaultGameObjectInjectionWorld.EntityManager.DestroyEntity(_rooms[roomId].entity);

                handleManager.RemoveRoom(roomId);
                _rooms.Remove(roomId);
            }
            else
            {
                _rooms[roomId].isRemoved = !_rooms[roomId].isRemoved;
                GameManager.RoomManager.SetRoomConstructionState(roomId, _rooms[roomId].isRemoved ? RoomConstructionState.Removed : RoomConstructionState.Valid, false);
            }
        }

        GameManager.ConstructionManager.statusPanel.UpdateStatus();
    }

    /// <summary>
    /// Math.Round with no mode rounds midpoints to even, so 2.5 gives 2 and 3.5 gives 4.
    /// </summary>
    private int Round(float f)
    {
        return (int)Math.Round(f, 0);
    }
    /// <summary>
    /// Does work only during a session in Move state, and only when the cursor has moved onto a new
    /// tile.
    /// </summary>
    private void Update()
    {
        if (!_isActive) return;

        if (_state == BuildState.Move)
        {
            var mouseTile = GameManager.UIManager.GetMouseTile();
            if (mouseTile != _previousPosition)
            {
                var room = _rooms[_previewRoomId].room;

                // move center to cursor
                int x = mouseTile.x - (room.Bounds.size.x / 2);
                int y = mouseTile.y - (room.Bounds.size.y / 2);

                var moveDirection = MoveDirection.None;
                if (mouseTile.x > _previousPosition.x)
                {
                    moveDirection |= MoveDirection.Right;
                }
                else if (mouseTile.x < _previousPosition.x)
                {
                    moveDirection |= MoveDirection.Left;
                }
                if (mouseTile.y > _previousPosition.y)
                {
                    moveDirection |= MoveDirection.Up;
                }
                else if (mouseTile.y < _previousPosition.y)
                {
                    moveDirection |= MoveDirection.Down;
                }

                // Keeps the current size and a single depth layer at z 0. Only the position
                // changes.
                BoundsInt b = new BoundsInt(x, y, 0, room.Bounds.size.x, room.Bounds.size.y, 1);
                room.Bounds = b;

                GameManager.RoomManager.MovePreviewRoom(_previewRoomId, room.Bounds);
                if (_rooms[_previewRoomId].entity != Entity.Null)
                {
                    GameManager.ConstructionManager.roomContentBuilder.MovePreviewContentsWithRoom(_rooms[_previewRoomId].entity, room.Bounds);
                }

                _rooms[_previewRoomId].room = room;
                // Validity is recomputed on every tile change and drives both the room's state
                // colour and the place or cannot-place tooltip.
                _isPlacementValid = CheckPosition(room.Bounds);
                GameManager.RoomManager.SetRoomConstructionState(_previewRoomId, _isPlacementValid ? RoomConstructionState.Valid : RoomConstructionState.OutOfBounds, false);

                if (_isPlacementValid)
                {
                    GameManager.ConstructionManager.SetTooltip(ConstructionTooltip.TooltipType.Place, ConstructionTooltip.TooltipType.Cancel);
                }
                else
                {
                    GameManager.ConstructionManager.SetTooltip(ConstructionTooltip.TooltipType.CantPlace, ConstructionTooltip.TooltipType.Cancel);
                }

                _previousPosition = mouseTile;
            }
        }

    }

    /// <summary>
    /// With the pointer off the UI and ConstructionManager not building, a click picks the planned
    /// room under the cursor and starts moving it. Otherwise, during a move with no UI hit, it
    /// places the room, but only if the last position check passed.
    /// </summary>
    public void OnSelectButton()
    {
        var pointerOverUI = GameManager.UIManager.IsPointerOverGameObject;
        var roomId = RoomAtTilePosition(GameManager.UIManager.GetMouseTile());

        if (!pointerOverUI && !GameManager.ConstructionManager.IsBuilding)
        {
            if (roomId != -1 && _rooms.ContainsKey(roomId))
            {
                MoveRoom(roomId);
            }
        }
        else if (_state == BuildState.Move && GameManager.ObjectSelector.RaycastUI() == null)
        {
            if (_isPlacementValid)
            {
                StopMove(false);
            }
        }
    }

    /// <summary>
    /// Ends the session: drops any preview room, resets every room's construction state, clears
    /// handles and records, restores main-view controls and removes the Submit subscription.
    /// </summary>
    private void Hide()
    {
        if (_previewRoomId != -1)
        {
            GameManager.RoomManager.DestroyRoom(_previewRoomId, false, false);
        }

        SetState(BuildState.None);

        foreach (var pr in _rooms)
        {
            GameManager.RoomManager.SetRoomConstructionState(pr.Key, RoomConstructionState.None, false);
        }

        _isActive = false;
        statusPanel.gameObject.SetActive(false);
        handleManager.DeleteAllHandles();
        _rooms.Clear();

        GameManager.Input.ChangeControls(GameManager.Input.Actions.MainView);

        Debug.Log("*** HIDE");

        GameManager.Input.Actions.Construction.Submit.performed -= OnAccept;
    }

    /// <summary>
    /// Returns the part of the asset name before "_Tileset", so "Brick_Tileset" gives "Brick". A
    /// null tileset gives an empty id. A name without the suffix makes IndexOf return -1, and
    /// Substring then throws.
    /// </summary>
    public string GetTilesetName(WallTileSet tileset)
    {
        if (tileset == null)
        {
            return "";
        }

        return tileset.name.Substring(0, tileset.name.IndexOf("_Tileset"));
    }

    private void OnAccept(InputAction.CallbackContext ctx)
    {

    }

    /// <summary>
    /// Applies all planned changes. It does nothing unless no drag is in progress, but
    /// SelectedStyle is cleared first either way.
    /// </summary>
    public void CommitBuild()
    {
        SelectedStyle = null;

        Debug.Log("accept " + _state);

        if (_state != BuildState.None)
        {
            return;
        }

        var em = World.DefaultGameObjectInjectionWorld.EntityManager;
        foreach (var kvp in _rooms)
        {
            handleManager.RemoveRoom(kvp.Key);
            // Unchanged rooms lose their pending tag. Removed rooms do not count as changes in
            // RoomHasChanges, so they pass through here too.
            if (!RoomHasChanges(kvp.Key))
            {
                em.RemoveComponent<PlannedForConstruction>(kvp.Value.entity);
            }

            // A removal is ordered as construction with Removal set. The room's existing
            // construction orders are cancelled, and a MoveNPCToSafety buffer is added for the
            // NPCs inside.
            if (kvp.Value.isRemoved)
            {
                em.RemoveComponent<PlannedForConstruction>(kvp.Value.entity);
                em.AddComponentData(kvp.Value.entity, new UnderConstruction { Removal = true });
                em.AddComponent<MarkedForRemoval>(kvp.Value.entity);
                em.AddComponent<ConstructionOrdered>(kvp.Value.entity);
                em.AddBuffer<MoveNPCToSafety>(kvp.Value.entity);

                ConstructionOrderPlanner.CancelRoomConstructionOrder(kvp.Value.entity);

                GameManager.RoomManager.SetRoomBackgroundBuildingState(kvp.Key, true);
                GameManager.RoomManager.SetRoomConstructionState(kvp.Key, RoomConstructionState.None, false);
            }
            else if (kvp.Value.isResized || kvp.Value.isNew || kvp.Value.isMoved)
            {
                em.RemoveComponent<PlannedForConstruction>(kvp.Value.entity);
                // Every changed room restarts at build level 1 with workload 2.
                em.AddComponentData(kvp.Value.entity, new UnderConstruction { BuildLevel = 1, Workload = 2 });

                if (kvp.Value.isNew)
                {
                    em.AddComponent<Room.Added>(kvp.Value.entity);

                    em.AddBuffer<Equipment.BaseProcessingBlock>(kvp.Value.entity);
                    em.AddBuffer<Equipment.ProcessingBlock>(kvp.Value.entity);

                    var pbMinBuffer = em.GetBuffer<Equipment.BaseProcessingBlock>(kvp.Value.entity);
                    var pbBuffer = em.GetBuffer<Equipment.ProcessingBlock>(kvp.Value.entity);

                    // A new room starts with two base and two current processing blocks, each
                    // needing an operator.
                    for (var i = 0; i < 2; i++)
                    {
                        pbMinBuffer.Add(new Equipment.BaseProcessingBlock() { NeedsOperator = true });
                        pbBuffer.Add(new Equipment.ProcessingBlock() { NeedsOperator = true });
                    }
                }
                else if (kvp.Value.isMoved)
                {
                    em.AddComponent<Room.Moved>(kvp.Value.entity);
                    em.AddBuffer<MoveNPCToSafety>(kvp.Value.entity);
                }

                GameManager.RoomManager.SetRoomBackgroundBuildingState(kvp.Key, true);
                GameManager.RoomManager.SetRoomConstructionState(kvp.Key, RoomConstructionState.None, false);

                // The ledger gets the cost with its sign flipped. Example: a cost of 140 becomes
                // Credits -140. Zero-cost changes, such as pure moves, make no transaction.
                var cost = kvp.Value.GetCost();
                if (cost != 0)
                {
                    Ledger.CreateTransaction(new Ledger.TransactionEvent { Type = Ledger.TransactionType.Construction, SubType = Ledger.TransactionSubType.Room,
                        DatabaseId = kvp.Value.styleId, Credits = -cost});
                }
            }
        }

        // Runs after the loop and before Hide, because it reads the flags in _rooms, which Hide
        // clears.
        CancelConstructionTasksForMovedRooms();

        em.AddComponent<House.RoomsUpdated>(GameManager.Singletons.GetEntity<House>());

        GameManager.UIManager.GetComponent<RoomPopupManager>().HidePopupAndButton();

        GameManager.Singletons.Get<GameTime>();

        // Must come last, since it clears _rooms and the handles that the steps above use.
        Hide();
    }

    /// <summary>
    /// Rolls back whichever drag is active. StopMove sets the state to None, so the Resize check
    /// after it cannot also fire. With exit false, the session stays open.
    /// </summary>
    public void CancelBuild(bool exit)
    {
        if (_state == BuildState.Move)
        {
            StopMove(true);
        }
        if (_state == BuildState.Resize)
        {
            StopResize(_previewRoomId, true);
        }

        if (!exit)
        {
            return;
        }

        GameManager.UIManager.GetComponent<RoomPopupManager>().HidePopupAndButton();

        Hide();
    }

    /// <summary>
    /// Returns the first matching key in dictionary order. BoundsInt.Contains includes min and
    /// excludes max. Returns -1 if no room holds the tile.
    /// </summary>
    private int RoomAtTilePosition(Vector3Int pos)
    {
        foreach (var r in _rooms)
        {
            if (r.Value.room.Bounds.Contains(pos))
            {
                return r.Key;
            }
        }
        return -1;
    }

    /// <summary>
    /// Collects each existing room that was moved, plus every entity listed in its content buffer.
    /// It then cancels any work order in the house's order list whose machine is in that set, and
    /// clears the machine's ConstructionOrdered tag.
    /// </summary>
    private void CancelConstructionTasksForMovedRooms()
    {
        var em = World.DefaultGameObjectInjectionWorld.EntityManager;

        // Gather up relevant entities
        var entityList = new NativeHashSet<Entity>(256, Allocator.Temp);
        foreach (var kvp in _rooms)
        {
            if (kvp.Value.isMoved && !kvp.Value.isNew)
            {
                entityList.Add(kvp.Value.entity);

                var content = em.GetBuffer<RoomContentEntry>(kvp.Value.entity);
                foreach (var c in content)
                {
                    entityList.Add(c.Value);
                }
            }
        }

        // Cancel build and remove orders
        var orderEntities = em.GetBuffer<WorkOrderEntry>(GameManager.Singletons.GetEntity<WorkOrderList>());
        // Changes are queued and played back after the loop, because structural changes made
        // directly through the EntityManager would invalidate the DynamicBuffer being iterated.
        EntityCommandBuffer ecb = new EntityCommandBuffer(Allocator.Temp);
        foreach (var order in orderEntities)
        {
            if (entityList.Contains(order.Machine))
            {
                ecb.AddComponent<WorkOrder.Cancel>(order.Entity);

                ecb.RemoveComponent<ConstructionOrdered>(order.Machine);
            }
        }

        ecb.Playback(em);
    }

    /// <summary>
    /// Checks placement for the preview room. If it is the only planned room, it must sit at y -1
    /// and be allowed above ground. Otherwise the style's level limits apply around row -1, and the
    /// room must not overlap any other planned room.
    /// </summary>
    private bool CheckPosition(BoundsInt bounds)
    {
        var room = _rooms[_previewRoomId];

        if (_rooms.Count <= 1)
        {
            return (bounds.y == -1 &&
                    room.canBuildAboveGround);
        }

        if (!room.canBuildAboveGround)
        {
            // Example: a room 4 tall at y -1 has max.y 3, so a style barred from building above
            // ground is rejected.
            if (bounds.max.y > -1)
            {
                return false;
            }
        }

        if (!room.canBuildUnderground)
        {
            if (bounds.min.y < -1)
            {
                return false;
            }
        }

        // shrink bounds slightly for checking the bounds
        var roomBounds = new Bounds(bounds.center, bounds.size);
        roomBounds.min = new Vector3(roomBounds.min.x, roomBounds.min.y, roomBounds.min.z);
        // Setting Bounds.size keeps the centre, so the check box loses one unit on each side
        // horizontally. This lets side-by-side rooms share an edge without counting as
        // overlapping.
        roomBounds.size = new Vector3(roomBounds.size.x - 2, roomBounds.size.y, roomBounds.size.z);

        foreach (KeyValuePair<int, PlannedRoom> r in _rooms)
        {
            if (r.Key != _previewRoomId && House.BoundsIntersect(roomBounds,
                    new Bounds(r.Value.room.Bounds.center, r.Value.room.Bounds.size)))
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// Same lookup as RoomAtTilePosition, but it can skip one room id. The default of -1 skips
    /// none.
    /// </summary>
    private int TileInsideRoom(Vector3Int pos, int ignoreRoom = -1)
    {
        foreach (var r in _rooms)
        {
            if (ignoreRoom == -1 || r.Key != ignoreRoom)
            {
                if (r.Value.room.Bounds.Contains(pos)) return r.Key;
            }
        }
        return -1;
    }
}
