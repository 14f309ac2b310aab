/*
 * Keeps this object at the mouse position every frame. It places the tooltip on the side of the
 * cursor that faces the screen centre by mirroring its designed x offset.
 */
using UnityEngine;
using UnityEngine.UI;
using Random = UnityEngine.Random;

public class FollowMouseTooltip : MonoBehaviour
{
	public RectTransform tooltip;
	
	private float _defaultXOffset;
	
	private void Awake()
	{
		_defaultXOffset = tooltip.anchoredPosition.x;
	}
	
	void OnEnable()
    {
		UpdatePosition();
	}
	
	void Update()
    {
        UpdatePosition();
    }
	
	private void UpdatePosition()
	{
		transform.position = Input.mousePosition;

		// Right of the screen centre the offset flips sign, e.g. 20 becomes -20.
		float defaultXPos = Input.mousePosition.x > Screen.width / 2f ? -_defaultXOffset : _defaultXOffset;
		
		tooltip.anchoredPosition = new Vector2(defaultXPos, tooltip.anchoredPosition.y);
	}
}
