/*
 * Makes a Button behave as a toggle by swapping its whole SpriteState between the on and off sets.
 * A click flips the state and reports it through onValueChanged; Toggle and SetState change it
 * without raising the event.
 */
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

[RequireComponent(typeof(Button))]
public class ToggleSpriteStateButton : MonoBehaviour
{
    public bool IsOn { get; private set; }
    [Header("On")] public SpriteState onState;
    [Header("Off")] public SpriteState offState;
    public UnityEvent<bool> onValueChanged;

    void Start()
    {
        var button = GetComponent<Button>();
        button.onClick.AddListener(OnClick);
    }

    public void Toggle()
    {
        SetState(!IsOn);
    }

    public void SetState(bool isOn)
    {
        IsOn = isOn;
        var button = GetComponent<Button>();
        button.spriteState = IsOn ? onState : offState;
        var image = GetComponent<Image>();
        // The Image takes the chosen set's selected sprite as its resting look.
        image.sprite = button.spriteState.selectedSprite;
    }

    void OnClick()
    {
        SetState(!IsOn);
        onValueChanged.Invoke(IsOn);
    }
}
