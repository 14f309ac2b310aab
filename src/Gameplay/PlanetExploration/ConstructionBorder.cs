/*
 * Lays four sprite edges around a tile bounds region and, every frame, switches all four to the
 * invalid sprite while any built room reports an out-of-bounds construction state.
 */
using UnityEngine;

public class ConstructionBorder : MonoBehaviour
{
    public SpriteRenderer left;
    public SpriteRenderer right;
    public SpriteRenderer top;
    public SpriteRenderer bottom;

    public Sprite normalSprite;
    public Sprite invalidSprite;

    public void SetBounds(BoundsInt bounds)
    {
        // The edges are one unit thick. For example, bounds at min (0,0) with size (10,8) have a
        // centre of (5,4). Left then sits at (0.5,3.5) with height 5, spanning y 1 to 6, between
        // the bottom edge (y 0 to 1) and the top edge at y 6.5 (y 6 to 7).
        left.transform.position = new Vector3(bounds.min.x + 0.5f, bounds.center.y - 0.5f, 0);
        // SpriteRenderer.size only changes the drawn size in sliced or tiled draw mode.
        left.size = new Vector2(1, bounds.size.y - 3);

        right.transform.position = new Vector3(bounds.max.x - 0.5f, bounds.center.y - 0.5f, 0);
        right.size = new Vector2(1, bounds.size.y - 3);

        top.transform.position = new Vector3(bounds.center.x, bounds.max.y - 1.5f, 0);
        top.size = new Vector2(bounds.size.x, 1);

        bottom.transform.position = new Vector3(bounds.center.x, bounds.min.y + 0.5f, 0);
        bottom.size = new Vector2(bounds.size.x, 1);
    }

    public void SetValid(bool valid)
    {
        // All four edges always share the same sprite.
        left.sprite = valid ? normalSprite : invalidSprite;
        right.sprite = valid ? normalSprite : invalidSprite;
        top.sprite = valid ? normalSprite : invalidSprite;
        bottom.sprite = valid ? normalSprite : invalidSprite;
    }

    void Update()
    {
        // check if any rooms are out of bounds
        foreach (var room in GameManager.ConstructionManager.roomBuilder.Rooms.Values)
        {
            // A single out-of-bounds room marks the border invalid for this frame; the border is
            // valid when there are no rooms or none are out of bounds.
            if (GameManager.RoomManager.GetRoomConstructionState(room.roomId) == RoomConstructionState.OutOfBounds)
            {
                SetValid(false);
                return;
            }
        }
        
        SetValid(true);
    }
}
