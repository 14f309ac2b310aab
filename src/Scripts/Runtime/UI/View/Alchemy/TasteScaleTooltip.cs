/*
 * On hover, loads the TasteScalePopup through Addressables and parents it to the nearest canvas.
 * It places the popup at this element's top-left corner, clamped inside that canvas, and fills it
 * from the cauldron's current recipe. The instance is released on pointer exit or when the
 * component is disabled, so only one exists at a time.
 */
using UnityEngine.AddressableAssets;
using UnityEngine;
using UnityEngine.EventSystems;

public class TasteScaleTooltip : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler
{
    private GameObject _tooltip;

    public void OnPointerEnter(PointerEventData data)
    {
        if (_tooltip != null)
            return;

        // WaitForCompletion blocks until the instance is loaded, so the code below can use it at
        // once.
        _tooltip = Addressables.InstantiateAsync("Alchemy/TasteScalePopup").WaitForCompletion();
        RectTransform tooltipRT = (RectTransform)_tooltip.transform;

        RectTransform uiRoot;
        
        // Attach to root if the Canvas is the root transform
        if (transform.root.GetComponent<Canvas>() != null)
        {
            uiRoot = (RectTransform)transform.root;
            tooltipRT.SetParent(transform.root, false);
        }
        else // Otherwise we're probably being displayed inside the pause menu which has its own Canvas
        {
            Canvas tippingCanvas = transform.root.GetComponentInChildren<Canvas>();
            uiRoot = (RectTransform)tippingCanvas.transform;
            tooltipRT.SetParent(tippingCanvas.transform, false);
        }
        
        // Determine the position
        Vector3[] worldCorners = new Vector3[4];
        ((RectTransform)transform).GetWorldCorners(worldCorners);
        // Corner 1 of GetWorldCorners is the top-left. With a null camera, the world point is used
        // as the screen point, as for an overlay canvas.
        var pos = RectTransformUtility.WorldToScreenPoint(null, worldCorners[1]);
        // Scales screen pixels into root rect units: x 960 on a 1920-wide screen with a 1280-wide
        // root becomes 640.
        pos = new Vector2(pos.x / Screen.width * uiRoot.rect.width, pos.y / Screen.height * uiRoot.rect.height);
        var size = tooltipRT.rect.size;
        // These limits keep the whole popup, plus 8 units of padding, inside the root, allowing
        // for its pivot. For example, a 200-wide popup with pivot 0.5 has x clamped to
        // 108..width-108.
        float tLeft = size.x * tooltipRT.pivot.x;
        float tRight = uiRoot.rect.width - size.x * (1f - tooltipRT.pivot.x);
        float tBottom = size.y * tooltipRT.pivot.y;
        float tTop = uiRoot.rect.height - (size.y * (1f - tooltipRT.pivot.y));
        float padding = 8f;
        pos.x = Mathf.Clamp(pos.x, tLeft + padding, tRight - padding);
        pos.y = Mathf.Clamp(pos.y, tBottom + padding, tTop - padding);
        
        tooltipRT.anchoredPosition = pos;

        var popup = tooltipRT.GetComponent<TasteScalePopup>();

        popup.Show(GameManager.UIManager.alchemyView.Cauldron.Recipe);
        
    }

    public void OnPointerExit(PointerEventData data)
    {
	    if (_tooltip != null)
	    {
		    Addressables.ReleaseInstance(_tooltip);
		    _tooltip = null;
	    }
    }

    private void OnDisable()
    {
	    if (_tooltip != null)
	    {
		    Addressables.ReleaseInstance(_tooltip);
		    _tooltip = null;
	    }
    }
}
