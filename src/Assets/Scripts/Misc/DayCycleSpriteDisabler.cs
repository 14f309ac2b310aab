/*
 * Switches SpriteAlphaNoise on for the listed sprites at the night switch hour and off at the day
 * switch hour.
 */
using UnityEngine;
using DG.Tweening;
using System.Collections.Generic;

public class DayCycleSpriteDisabler : MonoBehaviour
{
	public List<SpriteRenderer> disabledSprites = new List<SpriteRenderer>();

	private List<SpriteAlphaNoise> _alphaNoise = new List<SpriteAlphaNoise>();
	private float _currentHour;

	private void OnEnable()
	{
		Initialize();
	}
	private void OnDisable()
	{
	}

	public void Initialize()
	{
		_alphaNoise.Clear();

		for (int i = 0; i < disabledSprites.Count; i++)
		{
			// Only sprites carrying SpriteAlphaNoise are tracked; the rest are ignored.
			if (disabledSprites[i].GetComponent<SpriteAlphaNoise>())
			{
				_alphaNoise.Add(disabledSprites[i].GetComponent<SpriteAlphaNoise>());
			}
		}
	}

	public void FadeSprites(float hour)
	{
		// Acts only when the hour has changed and equals one of the two switch hours; any other
		// hour leaves the components as they are.
		if (_currentHour == hour ||
			(hour != GameManager.DayCycle.data.Time.DaySwitch &&
			hour != GameManager.DayCycle.data.Time.NightSwitch))
		{
			return;
		}

		bool toggle = hour == GameManager.DayCycle.data.Time.NightSwitch;
		for (int i = 0; i < _alphaNoise.Count; i++)
		{
			// Skips components destroyed since Initialize.
			if (_alphaNoise[i] != null)
			{
				_alphaNoise[i].enabled = toggle;
			}
		}

		_currentHour = hour;
	}
}
