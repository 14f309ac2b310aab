/*
 * Builds a day variant of each listed background object and switches between the night and day
 * versions. Initialize treats the listed objects' sprites as the night set and instantiates a
 * clone of each under this transform as the day set. The clones are drawn one sorting step lower
 * and faded out instantly. LoadSprites snaps whichever set matches the hour to full alpha.
 * SetSprites acts once per hour change, turning the SpriteAlphaNoise on night sprites on at the
 * night switch hour and off at the day switch hour.
 */
using UnityEngine;
using DG.Tweening;
using System.Collections.Generic;

public class DayCycleBackgroundManager : MonoBehaviour
{
	public List<GameObject> clonedObjects = new List<GameObject>();

	private List<SpriteRenderer> _nightSprites = new List<SpriteRenderer>();
	private List<SpriteRenderer> _daySprites = new List<SpriteRenderer>();
	private List<AlphaNoiseContainer> _alphaNoises = new List<AlphaNoiseContainer>();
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
		_nightSprites.Clear();
		_daySprites.Clear();

		for (int i = 0; i < clonedObjects.Count; i++)
		{
			// Sprites are gathered before cloning, so the night list holds only the originals and
			// not the clone's copies.
			_nightSprites.AddRange(clonedObjects[i].GetComponentsInChildren<SpriteRenderer>());

			GameObject clone = Object.Instantiate(clonedObjects[i], transform);

			_daySprites.AddRange(clone.GetComponentsInChildren<SpriteRenderer>());
		}

		for (int i = 0; i < _nightSprites.Count; i++)
		{
			if (_nightSprites[i].GetComponent<SpriteAlphaNoise>())
			{
				_alphaNoises.Add(new AlphaNoiseContainer(_nightSprites[i].GetComponent<SpriteAlphaNoise>(), _nightSprites[i]));
			}
		}

		for (int i = 0; i < _daySprites.Count; i++)
		{
			_daySprites[i].sortingOrder -= 1;
			// Clones carrying SpriteAlphaNoise are deactivated, so noise-driven sprites exist only
			// in the night set.
			_daySprites[i].gameObject.SetActive(!_daySprites[i].GetComponent<SpriteAlphaNoise>());
		}

		FadeSprites(_daySprites, 0, 0);
	}

	public void FadeSprites(List<SpriteRenderer> list, float value, float duration)
	{
		for (int i = 0; i < list.Count; i++)
		{
			list[i].DOFade(value, duration);
		}
	}

	public void SetSprites(float hour)
	{
		if (_currentHour == hour)
		{
			return;
		}

		if (hour == GameManager.DayCycle.data.Time.DaySwitch)
		{
			ToggleAlphaNoises(false);
		}
		else if (hour == GameManager.DayCycle.data.Time.NightSwitch)
		{
			ToggleAlphaNoises(true);
		}

		_currentHour = hour;
	}

	public void LoadSprites(float hour)
	{
		// Day is the half-open range from DaySwitch up to NightSwitch: with 6 and 18, hour 12
		// shows day sprites and hour 18 shows night sprites.
		if (hour >= GameManager.DayCycle.data.Time.DaySwitch && hour < GameManager.DayCycle.data.Time.NightSwitch)
		{
			FadeSprites(_daySprites, 1, 0);
			FadeSprites(_nightSprites, 0, 0);
		}
		else
		{
			FadeSprites(_daySprites, 0, 0);
			FadeSprites(_nightSprites, 1, 0);
		}

		_currentHour = hour;
	}

	private void ToggleAlphaNoises(bool toggle)
	{
		for (int i = 0; i < _alphaNoises.Count; i++)
		{
			_alphaNoises[i].Toggle(toggle);
		}
	}
}

public class AlphaNoiseContainer
{
	public SpriteAlphaNoise alphaNoise;
	public SpriteRenderer spriteRenderer;

	public AlphaNoiseContainer(SpriteAlphaNoise _alphaNoise, SpriteRenderer _spriteRenderer)
	{
		alphaNoise = _alphaNoise;
		spriteRenderer = _spriteRenderer;
	}

	public void Toggle(bool toggle)
	{
		alphaNoise.enabled = toggle;
		// Enabling the noise sets alpha to 0 instantly; disabling it restores full alpha, also
		// instantly.
		spriteRenderer.DOFade(toggle ? 0 : 1, 0);
	}
}
