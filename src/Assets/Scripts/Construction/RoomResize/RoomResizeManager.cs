/*
 * Keeps one RoomResizeHandle per room id, shows or hides them together, chooses which handle the
 * mouse may drag, and decides whether each size a handle asks for during a drag is allowed.
 * Initialize must run first: it caches the room builder and builds an entity query over NPC.State
 * and Translation for the NPC check. A handle's StartDrag and EndDrag are forwarded to the
 * builder's StartResize and StopResize. DragUpdated runs a series of checks, each returning early
 * on failure. Only when all of them pass are the new bounds written to the builder's room record,
 * the preview room, the active handle and the status panel.
 */
using System.Collections.Generic;
using Unity.Entities;
using Unity.Entities.Serialization;
using Unity.Collections;
using Unity.Mathematics;
using Unity.Transforms;
using UnityEngine;
using UnityEngine.EventSystems;

public class RoomResizeManager : MonoBehaviour
{
    public GameObject handlePrefab;

    Dictionary<int, RoomResizeHandle> _handles = new Dictionary<int, RoomResizeHandle>();
    /// <summary>
    /// The handle being dragged, set between StartDrag and EndDrag; DragUpdated calls SetRoom on it
    /// with accepted bounds.
    /// </summary>
    RoomResizeHandle _activeHandle;
    /// <summary>
    /// The single handle whose dragging is currently enabled, chosen by CheckHandles.
    /// </summary>
    RoomResizeHandle _hoverHandle;

    RoomBuilder _builder;
    EntityQuery _npcQuery;
    int _maxRoomWidth;

    /// <summary>
    /// Off hides every handle. Visible shows them but skips the hover check in Update. Enabled also
    /// runs the hover check, so one handle can be dragged.
    /// </summary>
    public enum HandleState
    {
        Off,
        Visible,
        Enabled
    };
    HandleState _handleState;

    public void Initialize(int maxRoomWidth)
    {
        _handles.Clear();
        _maxRoomWidth = maxRoomWidth;
        _activeHandle = null;
        _hoverHandle = null;
        _builder = GameManager.ConstructionManager.roomBuilder;

        EntityManager manager = World.DefaultGameObjectInjectionWorld.EntityManager;
        _npcQuery = manager.CreateEntityQuery(typeof(NPC.State), typeof(Translation));
    }

    public void DeleteAllHandles()
    {
        foreach (var kvp in _handles)
        {
            Destroy(kvp.Value.gameObject);
        }
        _handles.Clear();
    }

    public void AddRoom(int roomId, BoundsInt bounds)
    {
        // The calls keep this order because Initialize creates the remove button and SetRoom
        // fetches the sprite renderer, and both are used by later calls. Handles start with
        // dragging off, and Dictionary.Add throws if the room id is already present.
        RoomResizeHandle handle = Instantiate(handlePrefab).GetComponent<RoomResizeHandle>();
        handle.Initialize(this);
        handle.SetRoom(roomId, bounds);
        handle.SetDragEnabled(false);
        _handles.Add(roomId, handle);
    }

    public void RemoveRoom(int roomId)
    {
        // Unknown room ids are ignored here and in UpdateBounds.
        if (_handles.ContainsKey(roomId))
        {
            Destroy(_handles[roomId].gameObject);
            _handles.Remove(roomId);
        }
    }

    public void SetHandleState(HandleState state)
    {
        _handleState = state;
        foreach (var kvp in _handles)
        {
            // Visible and Enabled both activate the handles. Through each handle's OnEnable and
            // OnDisable, this also shows or hides its remove button.
            kvp.Value.gameObject.SetActive(state != HandleState.Off);
        }
    }

    // Update bounds when resizing
    public void UpdateBounds(int roomId, BoundsInt bounds)
    {
        if (_handles.ContainsKey(roomId))
        {
            _handles[roomId].SetRoom(roomId, bounds);
        }
    }

    public void StartDrag(RoomResizeHandle handle, int roomId)
    {
        _activeHandle = handle;
        _builder.StartResize(roomId);
    }

    public void EndDrag(int roomId, bool cancelled)
    {
        _activeHandle = null;
        _builder.StopResize(roomId, cancelled);
    }

    public void DragUpdated(RoomResizeHandle handle, int roomId, BoundsInt targetBounds)
    {
        EntityManager manager = World.DefaultGameObjectInjectionWorld.EntityManager;
        // The Room component is read from the room's entity. Its Bounds give the current size for
        // the growth test below, and the same value, carrying the new bounds, is stored into the
        // builder's record at the end.
        Room room = manager.GetComponentData<Room>(_builder.Rooms[roomId].entity);

        // Staircases are also held to their own MaxSize.x. For every room, the width is capped by
        // _maxRoomWidth below and the height by MaxSize.y.
        if (_builder.Rooms[roomId].room.IsStaircase)
        {
            if (targetBounds.size.x > room.MaxSize.x)
            {
                return;
            }
        }

        // Boundaries
        if (targetBounds.size.x < room.MinSize.x
            || targetBounds.size.x > _maxRoomWidth
            || targetBounds.size.y < room.MinSize.y
            || targetBounds.size.y > room.MaxSize.y)
        {
            return;
        }

        // Bounds must stay inside the scene's construction area, but only when the width or height
        // grows. Shrinking a room that already lies partly outside the area is still allowed.
        BoundsInt construction = GameManager.HouseSceneManager.Scene.constructionBounds;
        if (targetBounds.size.x > room.Bounds.size.x
            || targetBounds.size.y > room.Bounds.size.y)
        {
            if (targetBounds.xMin < construction.xMin
                || targetBounds.xMax > construction.xMax
                || targetBounds.yMin < construction.yMin
                || targetBounds.yMax > construction.yMax)
            {
                return;
            }
        }

        // A room whose bottom row is below -1 must keep its exclusive top below 0: max.y -1 (top
        // row -2) passes, while max.y 0 is rejected.
        if (room.Bounds.min.y < -1)
        {
            if (targetBounds.max.y >= 0)
            {
                return;
            }
        }

        // Check overlap with all other rooms
        Bounds newBounds = new Bounds(targetBounds.center, targetBounds.size);
        newBounds.min = new Vector3(newBounds.min.x, newBounds.min.y, newBounds.min.z);
        // Setting Bounds.size keeps the centre, so the tested area loses one unit on each side
        // horizontally before it is compared with every other room. The room's own id is skipped.
        newBounds.size = new Vector3(newBounds.size.x - 2, newBounds.size.y, newBounds.size.z);
        foreach(var other in _builder.Rooms)
        {
            if (other.Key == roomId)
            {
                continue;
            }

            Bounds otherBounds = new Bounds(other.Value.room.Bounds.center, other.Value.room.Bounds.size);
            if (House.BoundsIntersect(newBounds, otherBounds))
            {
                return;
            }
        }

        // Check overlap with fixed contents of the room
        foreach (var content in GameManager.ConstructionManager.roomContentBuilder.Contents)
        {
            // Contents whose room is this room's entity must lie strictly inside the target. The
            // test rejects as soon as any target edge reaches or passes the matching content edge;
            // for example, content with min.x 3 rejects a target with xMin 3.
            if (content.Value.room == _builder.Rooms[roomId].entity)
            {
                Bounds bounds = content.Value.bounds;
                if (targetBounds.xMin >= bounds.min.x || targetBounds.xMax <= bounds.max.x
                    || targetBounds.yMin >= bounds.min.y || targetBounds.yMax <= bounds.max.y)
                {
                    return;
                }
            }
        }

        // Check if npcs in this room would be outside of the bounds
        NativeArray<NPC.State> states = _npcQuery.ToComponentDataArray<NPC.State>(Allocator.TempJob);
        // Both arrays come from the same query, so index i refers to the same NPC in each. The
        // TempJob memory is disposed below, before any return.
        NativeArray<Translation> translations = _npcQuery.ToComponentDataArray<Translation>(Allocator.TempJob);
        bool allFit = true;
        for (int i = 0; i < states.Length; ++i)
        {
            if (states[i].CurrentRoom != _builder.Rooms[roomId].entity)
            {
                continue;
            }

            float3 pos = translations[i].Value;
            // The test includes xMax and yMax, so an NPC standing exactly on the outer edge still
            // counts as inside.
            if ((pos.x < targetBounds.xMin) || (pos.x > targetBounds.xMax) ||
                (pos.y < targetBounds.yMin) || (pos.y > targetBounds.yMax))
            {
                allFit = false;
                break;
            }
        }
        states.Dispose();
        translations.Dispose();

        if (!allFit)
        {
            return;
        }

        // Everything is OK for the new size, moving walls there
        room.Bounds = targetBounds;
        // The builder's record gets the new bounds here. The handle's SetRoom also resets its
        // pending request to match.
        _builder.Rooms[roomId].room = room;
        GameManager.RoomManager.MovePreviewRoom(roomId, targetBounds);
        _activeHandle.SetRoom(roomId, targetBounds);
        GameManager.ConstructionManager.statusPanel.UpdateStatus();
    }

    public void OnRemoveButton(int roomId)
    {
        GameManager.ConstructionManager.RemoveRoom(roomId);
        // After removing the room, the builder returns to its None state.
        _builder.SetState(RoomBuilder.BuildState.None);
    }

    void Update()
    {
        // Hovering is only checked while handles are Enabled and the builder is not in its Move
        // state.
        if (_handleState != HandleState.Enabled || GameManager.ConstructionManager.roomBuilder.State == RoomBuilder.BuildState.Move)
        {
            return;
        }

        Vector3Int tilePos = GameManager.UIManager.GetMouseTile();
        CheckHandles(tilePos);
    }

    void CheckHandles(Vector3Int tilePos)
    {
        RoomResizeHandle newHoverHandle = null;
        int highestId = -1;
        // A pointer over a UI object leaves no handle hovered, so clicks on UI do not start a room
        // drag.
        if (!EventSystem.current.IsPointerOverGameObject())
        {
            foreach (var kvp in _handles)
            {
                var bounds = kvp.Value.Bounds;
                // && binds tighter than ||. A tile qualifies if it is on the left or right column
                // within the room's rows, or on the top row within its columns, which are the same
                // edges StartDrag recognises.
                if ((tilePos.x == bounds.min.x || tilePos.x == bounds.max.x - 1)
                    && tilePos.y >= bounds.min.y && tilePos.y < bounds.max.y
                    || tilePos.y == bounds.max.y - 1
                    && tilePos.x >= bounds.min.x && tilePos.x < bounds.max.x)
                {
                    // When rooms share an edge tile, the handle with the highest room id wins: a
                    // tile on the wall between rooms 2 and 5 hovers room 5.
                    if (kvp.Key > highestId)
                    {
                        highestId = kvp.Key;
                        newHoverHandle = kvp.Value;
                    }
                }
            }
        }

        // Dragging is switched only when the hovered handle changes, turning the old one off
        // before turning the new one on.
        if (newHoverHandle != _hoverHandle)
        {
            if (_hoverHandle != null)
            {
                _hoverHandle.SetDragEnabled(false);
            }

            _hoverHandle = newHoverHandle;

            if (_hoverHandle != null)
            {
                _hoverHandle.SetDragEnabled(true);
            }
        }
    }
}
