/*
 * Runs the alchemy scene's background: Show and Hide swap between it and the main UI canvases with
 * 0.3 second fades, and SetElement tints the cauldron for a potion element. IsVisible makes
 * repeated Show or Hide calls do nothing. Show enables the interactive objects only after the coal
 * animation has faded in, and Hide switches the camera off only after it has faded out. The
 * cauldron saturation is tweened through a MaterialPropertyBlock by a getter and setter pair.
 */
using DG.Tweening;
using Spine.Unity;
using System;
using System.Collections.Generic;
using Unity.Entities;
using UnityEngine;

public class AlchemyBackground : MonoBehaviour
{
	public SpriteRenderer[] sprites;
	public GameObject[] activeObjects;
	public SkeletonAnimation coalAnimation;
	
	public List<ElementColor> elementColors;
	public SpriteRenderer cauldronBg;
	public Sprite cauldronBgSprite;
	public GameObject topUICanvas;
	public GameObject constructionCanvas;
	public GameObject timeCanvas;
	public bool IsVisible { get; private set; } = false;

	[Serializable]
	public class ElementColor
	{
		public PotionEffect element;
		public Color color;
		public float saturation;
		public ParticleSystem bubbleParticles;
	}

	private GameObject _alchemyCamera;
	private Tweener _colorTween;
	private Tweener _satTween;

	private MaterialPropertyBlock _propertyBlock;

	void Awake()
	{
		// Show and Hide both use this child, so Awake must run before either is called.
		_alchemyCamera = transform.Find("AlchemyCamera").gameObject;
		_propertyBlock = new();
	}

	public void Show()
	{
		if (IsVisible)
			return;

		IsVisible = true;

		gameObject.SetActive(true);
		_alchemyCamera.SetActive(true);
		topUICanvas.SetActive(false);
		constructionCanvas.SetActive(false);
		timeCanvas.SetActive(false);

		foreach (var s in sprites)
		{
			s.gameObject.SetActive(true);
			// Sprites start fully transparent so each Show fades them in from zero.
			s.color = new Color(1f, 1f, 1f, 0f);
			s.DOColor(Color.white, 0.3f);
		}

		coalAnimation.gameObject.SetActive(true);

		DOTween.To(() => coalAnimation.Skeleton.A, value => coalAnimation.Skeleton.A = value, 1f, 0.3f)
			.OnComplete(() =>
			{
				foreach (var a in activeObjects)
					a.SetActive(true);
			});
	}

	public void SetElement(PotionEffect element)
	{
		ElementColor elemColor = null;
		
		foreach (var ec in elementColors)
		{
			if (ec.element == element)
			{
				elemColor = ec;
				ec.bubbleParticles.gameObject.SetActive(true);
			}
			else
			{
				ec.bubbleParticles.gameObject.SetActive(false);
			}
		}

		// With no matching entry the first one is used, so elementColors must not be empty.
		if (elemColor == null)
		{
			elemColor = elementColors[0];
			elemColor.bubbleParticles.gameObject.SetActive(true);
		}
		
		// Running tweens are stopped so a quick second call cannot leave two tweens fighting over
		// the colour.
		if (_colorTween != null && _colorTween.IsActive())
			_colorTween.Kill();
		
		if (_satTween != null && _satTween.IsActive())
			_satTween.Kill();
		
		_colorTween = cauldronBg.DOColor(elemColor.color, 0.5f);
		_satTween = DOTween.To(PropertyGetter, PropertySetter, elemColor.saturation, 0.5f);
	}

	private float PropertyGetter()
	{
		// Reads the renderer's current block so the tween starts from the saturation now shown.
		cauldronBg.GetPropertyBlock(_propertyBlock);
		return _propertyBlock.GetFloat("_Sat");
	}

	private void PropertySetter(float v)
	{
		// Writes the sprite texture into the block together with the saturation on every step.
		_propertyBlock.SetTexture("_MainTex", cauldronBgSprite.texture);
		_propertyBlock.SetFloat("_Sat", v);
		cauldronBg.SetPropertyBlock(_propertyBlock);
	}

	public void Hide()
	{
		if (!IsVisible)
			return;

		IsVisible = false;
		_colorTween?.Kill();
		_satTween?.Kill();
		
		// Sprites are faded to transparent but stay active; the next Show resets their alpha to
		// zero.
		foreach (var s in sprites)
			s.DOColor(new Color(1f, 1f, 1f, 0f), 0.3f);
		
		topUICanvas.SetActive(true);
		constructionCanvas.SetActive(true);
		timeCanvas.SetActive(true);

		foreach (var a in activeObjects)
			a.SetActive(false);

		foreach (var ec in elementColors)
			ec.bubbleParticles.gameObject.SetActive(false);

		DOTween.To(() => coalAnimation.Skeleton.A, value => coalAnimation.Skeleton.A = value, 0f, 0.3f)
			.OnComplete(() =>
			{
				coalAnimation.gameObject.SetActive(false);
				_alchemyCamera.SetActive(false);
			});
	}
}
