/*
 * Groups the star and light sprites of one scene piece so DayCycleManager can scale their
 * SpriteAlphaNoise through dayCycleModifier. On enable it collects the noise components and
 * registers with the manager, which then pushes the current values every frame. On disable it
 * unregisters.
 */
using UnityEngine;
using DG.Tweening;

public class DayCycleSpriteManager : MonoBehaviour
{
	public System.Collections.Generic.List<SpriteRenderer> stars = new System.Collections.Generic.List<SpriteRenderer>();
    public System.Collections.Generic.List<SpriteRenderer> lights = new System.Collections.Generic.List<SpriteRenderer>();

    private System.Collections.Generic.List<SpriteAlphaNoise> _alphaNoiseStars = new System.Collections.Generic.List<SpriteAlphaNoise>();
    private System.Collections.Generic.List<SpriteAlphaNoise> _alphaNoiseLights = new System.Collections.Generic.List<SpriteAlphaNoise>();

    private void OnEnable()
    {
        // Without a GameManager instance it neither collects components nor registers, so it
        // receives no values.
        if (GameManager.HasInstance)
        {
            Initialize();
            GameManager.DayCycle.AddSpriteManager(this);
        }
    }
    private void OnDisable()
    {
        if (GameManager.HasInstance)
        {
            GameManager.DayCycle.RemoveSpriteManager(this);
        }
    }

    public void Initialize()
	{
		_alphaNoiseStars.Clear();
		for (int i = 0; i < stars.Count; i++)
		{
			// Sprites without SpriteAlphaNoise are skipped and are unaffected by the fades.
			if (stars[i].GetComponent<SpriteAlphaNoise>())
			{
				_alphaNoiseStars.Add(stars[i].GetComponent<SpriteAlphaNoise>());
			}
		}
		_alphaNoiseLights.Clear();
		for (int i = 0; i < lights.Count; i++)
		{
			if (lights[i].GetComponent<SpriteAlphaNoise>())
			{
				_alphaNoiseLights.Add(lights[i].GetComponent<SpriteAlphaNoise>());
			}
		}
	}

	public void FadeStars(float value)
    {
		for (int i = 0; i < _alphaNoiseStars.Count; i++)
		{
			// DayCycleManager clamps value to 0–1 before passing it in.
			_alphaNoiseStars[i].dayCycleModifier = value;
		}
	}

	public void FadeLights(float value)
	{
		for (int i = 0; i < _alphaNoiseLights.Count; i++)
		{
			_alphaNoiseLights[i].dayCycleModifier = value;
		}
	}
}
