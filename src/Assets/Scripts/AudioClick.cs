/*
 * Plays the configured sound event on this object whenever it is clicked.
 */
using UnityEngine;
using UnityEngine.EventSystems;

public class AudioClick : MonoBehaviour, IPointerClickHandler
{
	public string eventName = "ui_click_option_button_generic";
	
	public void OnPointerClick(PointerEventData eventData)
	{
		AudioManager.PlayAudio(eventName, gameObject);
	}
}
