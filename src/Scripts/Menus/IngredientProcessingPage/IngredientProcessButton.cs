/*
 * Shows one ingredient-processing button in one of three states, picking its icon and sprite-state
 * set by a horizontal or vertical orientation flag.
 */
using UnityEngine;
using UnityEngine.UI;

public class IngredientProcessButton : MonoBehaviour
{
    [Header("Horizontal/Default")]
    public SpriteState horizontalSpriteState;

    [Header("Vertical")]
    public SpriteState verticalSpriteState;

    public Sprite normalHorizontalIcon;
    public Sprite normalVerticalIcon;
    public Sprite activeHorizontalIcon;
    public Sprite activeVerticalIcon;

    private Button _button;
    private bool _isVertical;

    public enum ButtonState
    {
        Disabled,
        Enabled,
        Active
    }

    /// <summary>
    /// The flag is only stored here and takes effect on the next SetState call.
    /// </summary>
    public void SetVertical(bool vert)
    {
        _isVertical = vert;
    }

    public void SetState(ButtonState state)
    {
        if (_button == null)
        {
            // The Button is looked up on the first SetState and reused after that.
            _button = GetComponent<Button>();
        }

        // Disabled and Enabled share the normal icon and differ only in interactable, while Active
        // uses the active icon; the sprite-state set for the current orientation is applied in
        // every state.
        SpriteState spriteState = (_isVertical) ? verticalSpriteState : horizontalSpriteState;

        if (state == ButtonState.Disabled)
        {
            _button.image.sprite = (_isVertical) ? normalVerticalIcon : normalHorizontalIcon;
            _button.interactable = false;
        }
        else if (state == ButtonState.Enabled)
        {
            _button.image.sprite = (_isVertical) ? normalVerticalIcon : normalHorizontalIcon;
            _button.interactable = true;
        }
        else if (state == ButtonState.Active)
        {
            _button.image.sprite = (_isVertical) ? activeVerticalIcon : activeHorizontalIcon;
            _button.interactable = true;
        }

        _button.spriteState = spriteState;
    }
}
