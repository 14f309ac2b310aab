using UnityEngine;
using UnityEngine.AddressableAssets;
using Unity.Mathematics;
using TMPro;
using Unity.Entities;
using Unity.Entities.UniversalDelegates;

/// <summary>
/// Each frame places a pooled button over the room under the mouse. Clicking the button opens one
/// room popup at a time.
/// </summary>
public class RoomPopupManager : MonoBehaviour
{
    /// <summary>
    /// Identifies a room by live entity or by room builder id. Entity.Null and -1 mean unset.
    /// </summary>
    public struct TargetRoom
    {
        public Entity roomEntity;
        public int roomId;
        public Room room;
        public BoundsInt mouseBounds;

        public void SetEntity(Entity e)
        {
            roomEntity = e;
            roomId = -1;
        }

        public void SetId(int id)
        {
            roomId = id;
            roomEntity = Entity.Null;
        }

        public void Clear()
        {
            roomEntity = Entity.Null;
            roomId = -1;
        }

        public bool IsEmpty()
        {
            return roomEntity == Entity.Null && roomId == -1;
        }

        /// <summary>
        /// Two targets match when either the entity or the id is set and equal. Two empty targets
        /// are never equal.
        /// </summary>
        public bool Equals(TargetRoom other)
        {
            return (roomEntity != Entity.Null && roomEntity == other.roomEntity) || 
                   (roomId != -1 && roomId == other.roomId);
        }
    }

    public AssetReference popupPrefab;
    public GameObject buttonPrefab;
    public Vector2 popupPosition;

    GameObject _button;
    RoomPopup _popup;
    TargetRoom _currentButtonRoom;

    void Awake()
    {
        // A default struct has roomId 0, which could be a real id, so it is reset to -1.
        _currentButtonRoom.Clear();
    }

    public void HidePopupAndButton()
    {
        if (_popup != null)
        {
            _popup.Hide();
        }

        if (_button != null)
        {
            ObjectPool.FreeObject(_button);
            _button = null;
            _currentButtonRoom.Clear();
        }
    }

    void Update()
    {
        if (!GameManager.IsInitialized) return;

        // While another panel, blocked popups, a dialogue or a notification is up, the button is
        // removed and no new one is placed. An open popup stays.
        if ((GameManager.UIManager.ActiveMonoPanel != null && GameManager.UIManager.ActiveMonoPanel != _popup) ||
            GameManager.UIManager.BlockPopups ||
            PixelCrushers.DialogueSystem.DialogueManager.IsConversationActive ||
            GameManager.UIManager.notificationDialogue.IsVisible)
        {
            // Kill the button if there's one
            if (_button != null)
            {
                ObjectPool.FreeObject(_button);
                _button = null;
                _currentButtonRoom.Clear();
            }

            return;
        }
        
        var mousePos = GameManager.UIManager.GetMouseTile();
        var em = World.DefaultGameObjectInjectionWorld.EntityManager;
        var roomGraph = World.DefaultGameObjectInjectionWorld.GetExistingSystem<RoomGraph>();

        TargetRoom targetRoom = FindTargetRoom(mousePos);

        // If we have a button and it's a different room than the button, remove the button
        if (!_currentButtonRoom.IsEmpty() && !targetRoom.Equals(_currentButtonRoom))
        {
            ObjectPool.FreeObject(_button);
            _button = null;
            _currentButtonRoom.Clear();                        
            
            // Update the status of the tutorial bark graphic
            GameManager.Tutorial.SetBarkGraphicState("CB_16", 2, 1);
            GameManager.Tutorial.SetBarkGraphicState("CB_16", 2, 3);
        }

        // If we don't have a button and want to, this is a new room, or one that doesn't have a button, add one
        if (!targetRoom.IsEmpty() && !targetRoom.Equals(_currentButtonRoom))
        {
            _currentButtonRoom = targetRoom;            
            _button = ObjectPool.GetObject(buttonPrefab);
            // Half a tile in from the left edge and one tile below the top of the hover bounds.
            _button.transform.position = new Vector3(targetRoom.mouseBounds.xMin + 0.5f, targetRoom.mouseBounds.yMax - 1.0f, 0);
            _button.GetComponent<SpriteButton>().OnClick = OnButtonClick;
            
            // Update the status of the tutorial bark graphic
            GameManager.Tutorial.SetBarkGraphicState("CB_16", 3, 2);
        }        
    }

    /// <summary>
    /// Returns the first room whose trimmed bounds contain the tile, or an empty target.
    /// </summary>
    TargetRoom FindTargetRoom(Vector3Int mousePos)
    {
        TargetRoom ret = new TargetRoom();
        ret.Clear();

        BoundsInt bounds = new BoundsInt();

        if (GameManager.ConstructionManager.IsActive)
        {
            // We have a construction zone going on, so we're in build mode.

            // The room builder does not have the "Marked for Demolition" rooms, so remove them not necessary
            // We also don't worry if the room is finished, as it won't be showing the UI popup.
            if (GameManager.ConstructionManager.roomBuilder.IsPreviewModeOn())
            {
                // Prevent looking up the rooms when we're in preview mode. The rooms do not exist yet. 
                return ret;
            }

            foreach (var kvp in GameManager.ConstructionManager.roomBuilder.Rooms)
            {
                bounds = kvp.Value.room.Bounds;
                // The hover area drops one column on the left and two on the right.
                bounds.xMin++;
                bounds.xMax -= 2;
                bounds.yMin++;
                bounds.yMin--;
                if (bounds.Contains(mousePos))
                {
                    // SetId clears the entity, so the entity is assigned after it to keep both.
                    ret.SetId(kvp.Key);
                    ret.roomEntity = kvp.Value.entity;
                    ret.room = kvp.Value.room;
                    ret.mouseBounds = bounds;
                    break;
                }
            }
        }
        else
        {
            // Live mode, not build mode.            
            // When doing this, remove anything that is marked for demolition
            EntityManager em = World.DefaultGameObjectInjectionWorld.EntityManager;
            var roomGraph = World.DefaultGameObjectInjectionWorld.GetExistingSystem<RoomGraph>();            
            foreach (var kvp in roomGraph.Rooms)
            {
                // Rooms still planned or under construction get no button in live mode.
                if (em.HasComponent<PlannedForConstruction>(kvp.Key)) continue;
                if (em.HasComponent<UnderConstruction>(kvp.Key)) continue;
                
                bounds = kvp.Value.Bounds;
                bounds.xMin++;
                bounds.xMax -= 2;
                bounds.yMin++;
                bounds.yMin--;
                if (bounds.Contains(mousePos))
                {
                    ret.SetEntity(kvp.Key);
                    ret.room = kvp.Value;
                    ret.mouseBounds = bounds;
                    break;
                }
            }
        }

        return ret;
    }

    /// <summary>
    /// Clicking the button of the room whose popup is open closes that popup. Otherwise a popup is
    /// created and shown for the button's room.
    /// </summary>
    void OnButtonClick()
    {
        if (_popup != null)
        {
            // If we had a popup for this room, just toggle it.
            if (_popup.TargetRoom.Equals(_currentButtonRoom))
            {
                _popup.Hide();
                _popup = null;
                return;
            }
        }

        // WaitForCompletion blocks until the prefab is instantiated.
        _popup = Addressables.InstantiateAsync("UI/RoomPopup").WaitForCompletion().GetComponent<RoomPopup>();
        Transform canvasTransform = GameManager.UIManager.popupCanvas;
        RectTransform rt = (RectTransform)canvasTransform;        
        RectTransform myRT = (RectTransform)_popup.transform;
        myRT.SetParent(rt, false);
        myRT.anchoredPosition = popupPosition;        
        _popup.OnHide = OnPopupHide;
        _popup.Show(_currentButtonRoom);
    }

    /// <summary>
    /// Called from RoomPopup.Hide. Only the current popup clears _popup, but the button is always
    /// removed.
    /// </summary>
    void OnPopupHide(RoomPopup popup)
    {
        if (_popup == popup)
        {
            _popup = null;
            _currentButtonRoom.Clear();
        }

        if (_button != null)
        {
            ObjectPool.FreeObject(_button);
            _button = null;
            _currentButtonRoom.Clear();
        }
    }

}
