/*
 * Draws a coloured overlay over a room during construction. A persistent State can be covered for
 * a while by a TemporaryState. UpdateOverlay maps a state to sprite visibility and colour, the
 * label canvas and text, and the remove icon. Initialize must be called first because it caches
 * the SpriteRenderer that UpdateOverlay uses and points the canvas at the main camera.
 */
using DG.Tweening;
using TMPro;
using Unity.Entities;
using UnityEngine;

public class RoomConstructionOverlay : MonoBehaviour
{
    public Color validColor;
    public Color invalidColor;
    public Canvas canvas;
    public TextMeshProUGUI label;
    public GameObject removeIcon;
    public Transform overlay;

    /// <summary>
    /// State persists. TemporaryState overrides only what is shown until ClearTemporaryState
    /// redraws State.
    /// </summary>
    public RoomConstructionState State { get; set; }
    public RoomConstructionState TemporaryState { get; set; }

    private SpriteRenderer _sprite;

    public void Initialize()
    {
        _sprite = overlay.GetComponent<SpriteRenderer>();
        canvas.worldCamera = Camera.main;
    }

    public void SetState(RoomConstructionState state)
    {
        State = state;
        UpdateOverlay(state);
    }

    public void SetTemporaryState(RoomConstructionState state)
    {
        TemporaryState = state;
        UpdateOverlay(state);
    }

    public void ClearTemporaryState()
    {
        // Clearing leaves State unchanged and simply draws it again.
        TemporaryState = RoomConstructionState.None;
        UpdateOverlay(State);
    }

    public void UpdateOverlay(RoomConstructionState state)
    {
        // There is no default case, so any state not handled here leaves the overlay as it was.
        switch(state)
        {
            case RoomConstructionState.None:
                // None hides the whole overlay object along with the sprite.
                this.gameObject.SetActive(false);
                _sprite.enabled = false;
                break;

            case RoomConstructionState.Valid:
                this.gameObject.SetActive(true);
                _sprite.enabled = true;
                _sprite.color = validColor;
                canvas.gameObject.SetActive(false);
                label.gameObject.SetActive(false);
                removeIcon.SetActive(false);
                break;
            case RoomConstructionState.Invalid:
                this.gameObject.SetActive(true);
                _sprite.enabled = true;
                _sprite.color = invalidColor;
                canvas.gameObject.SetActive(false);
                label.gameObject.SetActive(false);
                removeIcon.SetActive(false);
                break;
            case RoomConstructionState.Inaccessible:
                this.gameObject.SetActive(true);
                _sprite.enabled = true;
                _sprite.color = invalidColor;
                canvas.gameObject.SetActive(true);
                label.gameObject.SetActive(true);
                label.text = Localize.GetText("UI/RoomInaccessible");
                removeIcon.SetActive(false);
                // The tutorial module is activated each time an inaccessible state is drawn.
                GameManager.Tutorial.ActivateModule("CM_02");
                break;
            case RoomConstructionState.Removed:
                this.gameObject.SetActive(true);
                _sprite.enabled = true;
                _sprite.color = invalidColor;
                canvas.gameObject.SetActive(false);
                label.gameObject.SetActive(false);
                removeIcon.SetActive(true);
                break;
            case RoomConstructionState.OutOfBounds:
                this.gameObject.SetActive(true);
                _sprite.enabled = true;
                _sprite.color = invalidColor;
                canvas.gameObject.SetActive(true);
                label.gameObject.SetActive(true);
                label.text = Localize.GetText($"UI/Construction/BorderBreach");
                removeIcon.SetActive(false);
                break;
        }
    }

    public void SetScale(Vector3 scale)
    {
        // Only the overlay child is scaled, so the label canvas keeps its size.
        overlay.transform.localScale = scale;
    }
}
