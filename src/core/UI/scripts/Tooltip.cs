/*
 * Shows a hover tooltip for a UI element or a 2D collider object. On pointer enter it instantiates
 * an Addressables prefab synchronously and fills in its text and title. A coroutine then positions
 * it one frame later, after its layout has updated. Pointer exit or disabling the component stops
 * the coroutine and releases the instance, so each component holds at most one tooltip.
 */
using System.Collections;
using TMPro;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.EventSystems;
using UnityEngine.Localization;
using UnityEngine.UI;

public class Tooltip : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler
{
	/// <summary>
	/// When this is unset or invalid, a generic prefab is loaded by address instead, with or
	/// without a title.
	/// </summary>
	public AssetReference tooltipPrefab;

	public bool useTitle;
	public LocalizedString localizedTitle = null;

	public Color tooltipColor;
	public LocalizedString localizedString = null;
	public bool useTextWidth;
	public bool useParentAnchor;
	public Vector2 parentAnchor = Vector2.zero;
	public bool overridePivot;
	public Vector2 pivot = Vector2.zero;
	
	public bool ignoreBlockPopups;

	public int overrideCanvasSorting;

	/// <summary>
	/// The gap in canvas units between the tooltip and the element, also kept from the canvas
	/// edges.
	/// </summary>
	private const float screenEdgeMargin = 8f;

	private GameObject _tooltip;

	private string _text;

	private TextAlignmentOptions _alignment = TextAlignmentOptions.Center;

	private string _titleText;

	private Coroutine _layoutRoutine;

	public bool isPointed;

	/// <summary>
	/// This is invoked before the tooltip is built. Having a handler is enough to show a tooltip
	/// even when there is no text.
	/// </summary>
	public System.Action<Tooltip> OnHover;
	
	public void SetTextAlignment(TextAlignmentOptions alignment)
	{
		_tooltip.transform.Find("Text").GetComponent<TextMeshProUGUI>();
	}

	/// <summary>
	/// Values are stored for the next instance and refresh a shown tooltip at once; a non-empty
	/// localized string still takes priority over tip.
	/// </summary>
	public void SetText(string tip, string titleText = null, TextAlignmentOptions alignment = TextAlignmentOptions.Center)
	{
		_text = tip;
		_titleText = titleText;
		_alignment = alignment;
		if (_tooltip != null)
		{
			UpdateText();
		}
	}

	private void OnDisable()
	{
		Hide();
	}

	/// <summary>
	/// Both fields are nulled, so repeated calls do nothing and the next pointer enter builds a
	/// fresh instance.
	/// </summary>
	public void Hide()
	{
		if(_layoutRoutine != null)
		{
			StopCoroutine(_layoutRoutine);
			_layoutRoutine = null;
		}
		if(_tooltip != null)
		{
			Addressables.ReleaseInstance(_tooltip);
			_tooltip = null;
		}
	}

	public void OnPointerEnter(PointerEventData data)
	{
		// Bails out when a tooltip already exists, when there is nothing to show and no OnHover
		// handler, or when popups are blocked and ignoreBlockPopups is off.
		if (_tooltip != null || ((localizedString.IsEmpty && string.IsNullOrEmpty(_text) && OnHover == null) || !ignoreBlockPopups && GameManager.UIManager.BlockPopups))
		{
			return;
		}
		OnHover?.Invoke(this);
		if(tooltipPrefab != null && tooltipPrefab.RuntimeKeyIsValid())
		{
			// instance the tooltip even if it's not visible yet so wwise can 
			// get position data for any 3d spatial sound stuff
			_tooltip = tooltipPrefab.InstantiateAsync(null, false).WaitForCompletion();
		}
		else
		{
			var tooltipPath = useTitle ? "UI/TooltipWithTitle" : "UI/Tooltip";
			// WaitForCompletion blocks until the load finishes, so _tooltip exists before
			// UpdateText runs.
			_tooltip = Addressables.InstantiateAsync(tooltipPath, null, false).WaitForCompletion();
		}

		UpdateText();
		// The title separator's width is the title's preferred width plus 16, capped at 420, so a
		// 300 title gives 316. Other elements use 420, or -1 to size to content when useTextWidth
		// is set.
		foreach (var elementLayouts in _tooltip.GetComponentsInChildren<LayoutElement>())
		{
			if (useTitle && elementLayouts.gameObject.name == "Separator")
			{
				var titleTextElement = _tooltip.transform.Find("Title")?.GetComponent<TextMeshProUGUI>();
				elementLayouts.preferredWidth = Mathf.Min(titleTextElement.GetPreferredValues().x + 16, 420);
			}
			else
			{
				elementLayouts.preferredWidth = useTextWidth ? -1 : 420;
			}
		}

		if(_layoutRoutine == null)
		{
			_layoutRoutine = StartCoroutine(Layout());
		}

		isPointed = true;

	}
	private void UpdateText()
	{
		var textElement = _tooltip.transform.Find("Text").GetComponent<TextMeshProUGUI>();
		textElement.alignment = _alignment;
		// localized string overrides what was previously set
		if (localizedString is not null && !localizedString.IsEmpty)
		{
			textElement.text = Utils.ExpandLocalizedText(localizedString.GetLocalizedString());
		}
		else
		{
			textElement.text = _text;
		}
		
		if (useTitle)
		{
			var titleTextElement = _tooltip.transform.Find("Title")?.GetComponent<TextMeshProUGUI>();
			if (titleTextElement != null)
			{
				if (localizedTitle is not null && !localizedTitle.IsEmpty)
				{
					titleTextElement.text = localizedTitle.GetLocalizedString();
				}
				else
				{
					titleTextElement.text = _titleText;
				}
			}
		}

		// Layout starts only when no handle is stored; Layout never clears the handle, only Hide
		// does.
		if(_layoutRoutine == null)
		{
			_layoutRoutine = StartCoroutine(Layout());
		}
	}
	private IEnumerator Layout()
	{
		// Have to wait a frame for the child elements to update
		// or else the tooltip will show where it was last place
		yield return null;

		_tooltip.GetComponent<Image>().color = tooltipColor;


		var tooltipRect = (RectTransform)_tooltip.transform;
		Canvas canvas = null;

		var corners = new Vector3[4];
		// UI elements use their RectTransform corners. Anything else has its BoxCollider2D bounds
		// projected to screen, with corners ordered bottom-left, top-left, top-right,
		// bottom-right.
		var rectTransform = transform as RectTransform;
		if (rectTransform != null)
		{
			// Parents to the root canvas, or to the first canvas below a root that has none, and
			// moves the tooltip last so it draws above its siblings.
			if (transform.root.GetComponent<Canvas>() != null)
			{
				tooltipRect.SetParent(transform.root, false);
			}
			else
			{
				canvas = transform.root.GetComponentInChildren<Canvas>();
				tooltipRect.SetParent(canvas.transform, false);
			}
			tooltipRect.SetAsLastSibling();
			rectTransform.GetWorldCorners(corners);
		}
		else
		{
			tooltipRect.SetParent(GameManager.UIManager.popupCanvas, false);
			// If it's a 2d Thing like a map tile, objects only have BoxCollider2d
			var collider = GetComponent<BoxCollider2D>();
			Vector2 min = RectTransformUtility.WorldToScreenPoint(Camera.main, collider.bounds.min);
			corners[0] = min;
			Vector2 max = RectTransformUtility.WorldToScreenPoint(Camera.main, collider.bounds.max);
			corners[2] = max;
			corners[1] = new Vector3(min.x, max.y);
			corners[3] = new Vector3(max.x, min.y);
		}

		if (canvas == null)
		{
			canvas = tooltipRect.root.GetComponent<Canvas>();
		}

		var center = (corners[0] + corners[2]) / 2;

		// This canvas name always gets sorting order 10, which takes precedence over
		// overrideCanvasSorting.
		if (tooltipRect.root.gameObject.name == "AlchemyViewCanvas")
		{
			Canvas sortingCanvas = tooltipRect.gameObject.AddComponent<Canvas>();
			sortingCanvas.overrideSorting = true;
			sortingCanvas.sortingOrder = 10;
		}
		else if (overrideCanvasSorting != 0)
		{
			Canvas sortingCanvas = tooltipRect.gameObject.AddComponent<Canvas>();
			sortingCanvas.overrideSorting = true;
			sortingCanvas.sortingOrder = overrideCanvasSorting;
		}

		var offset = Vector2.zero;

		Vector2 tooltipLocation;
		// place the tooltip beside the element, and adjust the pivot so that the edge of the box falls on the element border
		if(useParentAnchor)
		{
			// Anchor (0,0) is the element's bottom-left corner. The default pivot mirrors the
			// anchor, so anchor (1,0.5) puts the tooltip's left edge on the element's right edge,
			// 8 units further right.
			tooltipLocation.x = corners[0].x + ((corners[2].x - corners[0].x) * parentAnchor.x);
			tooltipLocation.y = corners[0].y + ((corners[2].y - corners[0].y) * parentAnchor.y);

			if (overridePivot)
				tooltipRect.pivot = pivot;
			else
				tooltipRect.pivot = new Vector2(1f - parentAnchor.x, 1f - parentAnchor.y);

			if (parentAnchor.x != 0.5f)
				offset.x = parentAnchor.x < 0.5 ? -screenEdgeMargin : screenEdgeMargin;
			if (parentAnchor.y != 0.5f)
				offset.y = parentAnchor.y < 0.5 ? -screenEdgeMargin : screenEdgeMargin;
		}
		else 
		if (RectTransformUtility.WorldToScreenPoint(null, center).x > (Screen.width / 2f))
		{
			tooltipRect.pivot = overridePivot ? pivot : new Vector2(1, 0.5f);
			tooltipLocation = ((corners[0] + corners[1]) / 2);
			offset.x = -screenEdgeMargin;
			
		}
		else
		{
			tooltipRect.pivot = overridePivot ? pivot : new Vector2(0, 0.5f);
			tooltipLocation = ((corners[2] + corners[3]) / 2);
			offset.x = screenEdgeMargin;
		
		}
		

		var location = RectTransformUtility.WorldToScreenPoint(null, tooltipLocation);

		var canvasRect = (RectTransform)canvas.transform;
		var canvasRectSize = canvasRect.rect;

		// Screen pixels are scaled to canvas units: on a 1920-wide screen with a 960-wide canvas,
		// x 1000 becomes 500, and then the offset is added.
		var cursorTransform = new Vector2(
			((location.x / Screen.width) * canvasRectSize.width) + offset.x,
			((location.y / Screen.height) * canvasRectSize.height) + offset.y);

		var tooltipSize = tooltipRect.sizeDelta;
		var tooltipPivot = tooltipRect.pivot;

		// These limits keep the whole box plus the margin inside the canvas for the pivot used. A
		// 200-wide box with pivot x 1 on an 800-wide canvas is clamped to x between 208 and 792.
		var lowx = tooltipSize.x * tooltipPivot.x;
		var highx = canvasRectSize.width - (tooltipSize.x * (1 - tooltipPivot.x));
		var lowy = tooltipSize.y * tooltipPivot.y;
		var highy = canvasRectSize.height - (tooltipSize.y * (1 - tooltipPivot.y));

		cursorTransform.x = Mathf.Clamp(cursorTransform.x, lowx + screenEdgeMargin, highx - screenEdgeMargin);
		cursorTransform.y = Mathf.Clamp(cursorTransform.y, lowy + screenEdgeMargin, highy - screenEdgeMargin);

		tooltipRect.anchoredPosition = cursorTransform;
	}
	public void OnPointerExit(PointerEventData data)
	{
		isPointed = false;
		Hide();
	}
}
