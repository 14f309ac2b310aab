/*
 * Toggles the pin state of its popup and swaps the button sprites to match. A button created while
 * a pinned popup already exists disables itself and registers no click.
 */
using UnityEngine;
using UnityEngine.UI;

[RequireComponent(typeof(Button))]
public class PopupPinButton : MonoBehaviour
{
    public PinnablePopup pinnable;
    [Header("Unpinned")]
    public SpriteState unpinnedState;
    [Header("Pinned")]
    public SpriteState pinnedState;
    private void Awake()
    {
        if (GameManager.UIManager.ledgerPanel.popupManager.PinnedPopup != null)
        {
            gameObject.SetActive(false);
        }
        else
        {
            GetComponent<Button>().onClick.AddListener(OnClick);
        }
    }

    public void OnClick()
    {
        pinnable.SetPinned(!pinnable.IsPinned);
        GetComponent<Image>().sprite =
            pinnable.IsPinned ? pinnedState.selectedSprite : unpinnedState.selectedSprite;
        GetComponent<Button>().spriteState = pinnable.IsPinned ? pinnedState : unpinnedState;
    }
}
