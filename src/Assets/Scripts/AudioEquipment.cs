/*
 * Starts or stops this object's equipment sound, posting eventName, or eventName plus "_stop", and
 * keeping AudioManager.EquipmentPlaying in step.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.EventSystems;

[RequireComponent(typeof(AkGameObj))]
public class AudioEquipment : MonoBehaviour
{
	public bool soundEnabled = true;
	public string eventName = "";
	

	public void ToggleAudio(bool toggle)
	{
		if (soundEnabled && eventName != "")
		{
			if (toggle)
			{
				AudioManager.EquipmentPlaying.Add(gameObject);
				AudioManager.PlayAudio(eventName, gameObject);
			}
			else
			{
				AudioManager.EquipmentPlaying.Remove(gameObject);
				AudioManager.PlayAudio(eventName + "_stop", gameObject);
			}
		}
	}
}
