/*
 * Replaces event-system wheel scrolling with scrolling driven from Update. While the wheel reads a
 * nonzero y, incoming OnScroll calls are dropped, and Update instead passes the wheel's y value to
 * the base handler each frame, but only while the pointer is over the view.
 */
using UnityEngine.InputSystem;
using UnityEngine.EventSystems;
using UnityEngine.UI;

public class HungryScrollRect : ScrollRect, IPointerEnterHandler, IPointerExitHandler
{
	private bool _isMouseOver;
	private bool _swallowScroll = true;

	public void OnPointerEnter(PointerEventData data)
	{
		_isMouseOver = true;
	}

	public void OnPointerExit(PointerEventData data)
	{
		_isMouseOver = false;
	}

	private void Update()
	{
		if (_isMouseOver && IsMouseWheelRolling())
		{
			float scrollY = Mouse.current.scroll.ReadValue().y;
			PointerEventData fake_data = new PointerEventData(EventSystem.current);
			fake_data.scrollDelta = new UnityEngine.Vector2(0f, scrollY);
			// Lowering the flag lets this one call through the OnScroll filter; it is raised again
			// right after.
			_swallowScroll = false;
			OnScroll(fake_data);
			_swallowScroll = true;
		}
	}

	public override void OnScroll(PointerEventData data)
	{
		if (!IsMouseWheelRolling() || !_swallowScroll)
		{
			base.OnScroll(data);
		}
	}

	private bool IsMouseWheelRolling()
	{
		return Mouse.current.scroll.ReadValue().y != 0f;
	}
}
