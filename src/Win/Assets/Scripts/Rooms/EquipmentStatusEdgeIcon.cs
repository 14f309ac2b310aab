/*
 * While enabled, keeps a button on the popup canvas that points toward this object's sprite
 * whenever the sprite is off-screen, and hides it when the sprite is visible. OnEnable creates the
 * button once through Addressables, and OnDisable or OnDestroy release it, so each enable cycle
 * builds a fresh one. LateUpdate turns the sprite's world position into canvas units, pins the
 * button to the edge it left by and rotates it toward that side. The highlight sprite shows for
 * highlightDuration seconds, then the default sprite takes over. Clicking moves the camera to the
 * sprite.
 */
using Unity.Entities;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.UI;

public class EquipmentStatusEdgeIcon : MonoBehaviour
{
	public AssetReference iconPrefab;
	public Sprite highlightSprite;
	public Sprite defaultSprite;
	public float highlightDuration;
	
	private GameObject _icon;
	private RectTransform _iconRT;
	private float _highlightTime;
	private SpriteRenderer _statusSprite;

	private void OnEnable()
	{
		if (_statusSprite == null)
		{
			_statusSprite = GetComponent<SpriteRenderer>();
		}
		// The null check keeps a second OnEnable from creating a second button while one still
		// exists.
		if (_icon == null)
		{
			_icon = Addressables.InstantiateAsync(iconPrefab).WaitForCompletion();
			_iconRT = (RectTransform) _icon.transform;
			_iconRT.SetParent(GameManager.UIManager.popupCanvas, false);
			_icon.GetComponent<Button>().onClick.AddListener(OnIconClick);
			// The highlight timer restarts only when a new button is created, which happens on
			// each enable after a disable.
			_highlightTime = highlightDuration;
			_icon.GetComponent<Image>().sprite = highlightSprite;
		}
	}

	private void OnDisable()
	{
		RemoveIcon();
	}

	private void OnDestroy()
	{
		RemoveIcon();
	}

	private void RemoveIcon()
	{
		// The null check makes the second call, when OnDisable is followed by OnDestroy, do
		// nothing.
		if (_icon != null)
		{
			Addressables.ReleaseInstance(_icon);
			_icon = null;
			_iconRT = null;
		}
	}

	private void OnIconClick()
	{
		// The camera moves to the sprite over 0.5 s and keeps its current orthographic size.
		GameManager.UIManager.targetCamera.MoveToPosition(_statusSprite.transform.position, GameManager.UIManager.MainCamera.orthographicSize, 0.5f);
	}

	private void LateUpdate()
	{
		if (_iconRT == null)
		{
			return;
		}

		// Once the timer reaches zero or below, this branch is skipped, so the default sprite is
		// set only once.
		if (_highlightTime > 0)
		{
			_highlightTime -= Time.deltaTime;
			if (_highlightTime <= 0)
			{
				_icon.GetComponent<Image>().sprite = defaultSprite;
			}
		}
		
		Vector2 screenPosition = RectTransformUtility.WorldToScreenPoint(GameManager.UIManager.MainCamera, _statusSprite.transform.position);
		RectTransform canvasRT = (RectTransform)GameManager.UIManager.popupCanvas;
		// Screen pixels are scaled by proportion into canvas units. For example, screen x 960 of
		// 1920 on an 1600-wide canvas gives 800.
		Vector2 popupPosition = new Vector2(screenPosition.x / Screen.width * canvasRT.rect.width, screenPosition.y / Screen.height * canvasRT.rect.height);
		Vector2 newAnchorValue, newAnchorPos;
		// Half the button's width sets its inset from the border, and half its height is the
		// margin used to clamp x. Only x is clamped.
		float OffScreenDistanceFromBorder = _iconRT.sizeDelta.x / 2f;
		float OffScreenClampMargin = _iconRT.sizeDelta.y / 2f;
		popupPosition.x = Mathf.Clamp(popupPosition.x, OffScreenClampMargin, canvasRT.rect.width - OffScreenClampMargin);
		// The edges are checked in the order above, below, right, left, so a point both above and
		// to the right uses the top edge. The rotations are 90, -90, 0 and 180 degrees.
		if (screenPosition.y > Screen.height)
		{
			// The top-left anchor measures x from the left edge, and the negative y pulls the
			// button down from the top.
			newAnchorValue = new Vector2(0, 1);
			newAnchorPos = new Vector2(popupPosition.x, -OffScreenDistanceFromBorder);
			_iconRT.localEulerAngles = new Vector3(0,0,90);
		}
		else if (screenPosition.y < 0)
		{
			newAnchorValue = new Vector2(0, 0);
			newAnchorPos = new Vector2(popupPosition.x, OffScreenDistanceFromBorder);
			_iconRT.localEulerAngles = new Vector3(0,0,-90);
		}
		else if (screenPosition.x > Screen.width)
		{
			// The bottom-right anchor with a negative x pulls the button in from the right edge,
			// and y is measured from the bottom.
			newAnchorValue = new Vector2(1, 0);
			newAnchorPos = new Vector2(-OffScreenDistanceFromBorder, popupPosition.y);
			_iconRT.localEulerAngles = Vector3.zero;
		}
		else if (screenPosition.x < 0)
		{
			newAnchorValue = new Vector2(0, 0);
			newAnchorPos = new Vector2(OffScreenDistanceFromBorder, popupPosition.y);
			_iconRT.localEulerAngles = new Vector3(0,0,180);
		}
		else
		{
			// When the sprite is on-screen, the button is hidden and its anchors are left as they
			// were.
			if (_icon.activeSelf)
			{
				_icon.SetActive(false);
			}
			return;
		}

		_iconRT.anchorMin = newAnchorValue;
		_iconRT.anchorMax = newAnchorValue;
		_iconRT.anchoredPosition = newAnchorPos;

		if (!_icon.activeSelf)
		{
			_icon.SetActive(true);
		}
	}
}
