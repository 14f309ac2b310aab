/*
 * Plays a hover sound on pointer enter, except on a Toggle that is already on in a group that does
 * not allow switching off.
 */
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

public class AudioHover : MonoBehaviour, IPointerEnterHandler
{
    public string eventName = "ui_hover_text_button_generic";
    public void OnPointerEnter(PointerEventData eventData)
    {
	    if (CheckToggle())
	    {
		    AudioManager.PlayAudio(eventName, gameObject);
	    }
    }

    private bool CheckToggle()
    {
	    var toggle = GetComponent<Toggle>();
	    
	    if (toggle != null && toggle.isOn == true && toggle.group != null && toggle.group.allowSwitchOff == false) {
		    
		    return false;
	    }

	    return true;
    }
}
