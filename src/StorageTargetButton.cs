/*
 * Shows whether a storage target is reached by swapping a button's sprite state and its current
 * image between two configured sprite sets.
 */
using UnityEngine;
using UnityEngine.UI;
using TMPro;

public class StorageTargetButton : MonoBehaviour
{
    public Button button;

    public TextMeshProUGUI storageTargetNumber;

    [Header("Storage Target Normal State")]
    public SpriteState storageTargetNormalState = new SpriteState();

    [Header("Storage Target Disabled State")]
    public SpriteState storageTargetDisabledState = new SpriteState();

    public void SetTargetReached(bool reached)
    {
        // Works on the Button on this GameObject. The reached state uses the "disabled" sprite
        // set, and the image is set to that set's selected sprite so the change shows at once.
        var but = GetComponent<Button>();

        if (reached)
        {
            // Positive state
            but.spriteState = storageTargetDisabledState;
            but.GetComponent<Image>().sprite = storageTargetDisabledState.selectedSprite;
        }
        else
        {
            but.spriteState = storageTargetNormalState;
            but.GetComponent<Image>().sprite = storageTargetNormalState.selectedSprite;
        }
    }
}
