/*
 * One row in the construction status list. A row holds either a room id or a content entity, plus
 * its name and cost labels. Its delete button reports back to the owner through OnDeleteItem, and
 * clicking the row moves the camera to the item. RoomId -1 marks a content row.
 */
using System;
using TMPro;
using Unity.Entities;
using UnityEngine;

public class ConstructionStatusElement : MonoBehaviour
{
    public TextMeshProUGUI text;
    public TextMeshProUGUI cost;

    /// <summary>
    /// Invoked when the user clicks the delete button
    /// Params: roomId, content
    /// </summary>
    public Action<int, Entity> OnDeleteItem;

    public int RoomId { get; set; }
    public Entity Content { get; set; }

    public void Initialize(int roomId, Entity content, string contentName, string costText)
    {
        RoomId = roomId;
        Content = content;
        text.text = contentName;
        cost.text = costText;
    }

    public void OnDeleteButton()
    {
        // Delete is ignored while a room build or a content placement is in progress.
        if(GameManager.ConstructionManager.roomBuilder.State == RoomBuilder.BuildState.None && !GameManager.ConstructionManager.roomContentBuilder.IsBuilding)
        {
            OnDeleteItem?.Invoke(RoomId, Content);
        }
    }

    public void OnButtonClick()
    {
        // Room rows pan to the centre of the room's bounds. Content rows pan to the entity. Both
        // keep the camera's current orthographicSize and take 0.5 seconds.
        if (RoomId != -1)
        {
            // Center the room
            var bounds = GameManager.ConstructionManager.roomBuilder.Rooms[RoomId].room.Bounds;
            GameManager.UIManager.targetCamera.MoveToPosition(bounds.center, GameManager.UIManager.MainCamera.orthographicSize, 0.5f);
        }
        else
        {
            GameManager.UIManager.targetCamera.MoveToEntity(Content, GameManager.UIManager.MainCamera.orthographicSize, 0.5f, 0f, 0f);
        }
    }
}
