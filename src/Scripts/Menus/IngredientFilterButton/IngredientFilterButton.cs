/*
 * Turns a button into a potion-effect filter: a click raises OnClick with the assigned effect, the
 * tooltip text comes from the Strings table under a key built from that effect, and SetSelected
 * swaps the button's sprites between a normal and an open look.
 */
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.Events;
using UnityEngine.Localization;
using UnityEngine.Localization.Tables;

public class IngredientFilterButton : MonoBehaviour
{
    public PotionEffect effect;

    private Sprite _normalSprite;
    private Sprite _hoverSprite;
    private Sprite _openSprite;
    private bool _isInitialized;

    public UnityEvent<PotionEffect> OnClick;

    private void Awake()
    {
        GetComponent<Button>().onClick.AddListener(() =>
        {
            OnClick.Invoke(effect);
        });

        LocalizedString localizedString = new LocalizedString();
        localizedString.TableReference = $"Strings";
        // effect is read during Awake, so it must be assigned before the object wakes; an effect
        // named X gives the entry PotionEffect/X.
        localizedString.TableEntryReference = $"PotionEffect/{effect.ToString()}";

        GetComponent<Tooltip>().localizedString = localizedString;
    }

    public void SetEnabled(bool enabled)
    {
        GetComponent<Button>().interactable = enabled;
        GetComponent<Tooltip>().enabled = enabled;
    }

    public void SetSelected(bool selected)
    {
        var image = GetComponent<Image>();
        var button = GetComponent<Button>();

        // The first call records the sprites already set on the components, so later swaps always
        // return to those originals.
        if (_isInitialized == false)
        {
            _normalSprite = image.sprite;
            _hoverSprite = button.spriteState.highlightedSprite;
            _openSprite = button.spriteState.selectedSprite;

            _isInitialized = true;
        }

        image.sprite = (selected) ? _openSprite : _normalSprite;

        SpriteState spriteState = button.spriteState;
        // The pressed sprite is the opposite of the resting one: pressing a selected button shows
        // the normal sprite, and pressing an unselected one shows the open sprite.
        spriteState.pressedSprite = (selected) ? _normalSprite : _openSprite;
        button.spriteState = spriteState;
    }


}
