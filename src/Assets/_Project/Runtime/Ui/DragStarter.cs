/*
 * Tells a click from a drag on a UI element. A left press starts a coroutine that polls the mouse
 * each frame, and once the mouse has moved more than dragThreshold pixels from the press point,
 * OnDragStarted fires once with UserData. The drag flag then suppresses the following click, after
 * which OnClick works again; releasing the button stops the polling.
 */
using System;
using System.Collections;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;

public class DragStarter : MonoBehaviour, IPointerDownHandler, IPointerUpHandler, IPointerClickHandler
{
	public float dragThreshold = 10;
	public Action<DragStarter, System.Object> OnDragStarted;
	public Action<DragStarter, System.Object> OnClick;

	public bool IsMove { get; set; }

	Vector2 _clickStartPosition;
	object _userData;
	Coroutine _checkDragRoutine;
	bool _wasDragged;
	bool _allowDrag = true;

	public object UserData { get => _userData; set => _userData = value; }

	public void EnableDragging(bool enabled)
	{
		_allowDrag = enabled;
	}

	/// <summary>
	/// Clears the drag flag so the next click reaches OnClick again.
	/// </summary>
	public void EndDrag()
	{
		_wasDragged = false;
	}

	public void OnPointerDown(PointerEventData data)
	{
		if (GameManager.InfoMode.InfoModeActive || !_allowDrag)
		{
			return;
		}

		if (data.button != PointerEventData.InputButton.Left)
		{
			return;
		}

		_clickStartPosition = Mouse.current.position.ReadValue();

		// Start checking if user is dragging
		_checkDragRoutine = StartCoroutine(CheckDrag());
	}

	public void OnPointerUp(PointerEventData data)
	{
		if (GameManager.InfoMode.InfoModeActive)
		{
			return;
		}

		if (data.button != PointerEventData.InputButton.Left)
		{
			return;
		}

		// Stop checking for user is dragging
		if (_checkDragRoutine != null)
		{
			StopCoroutine(_checkDragRoutine);
			_checkDragRoutine = null;
		}
	}

	public void OnPointerClick(PointerEventData data)
	{
		if (GameManager.InfoMode.InfoModeActive)
		{
			return;
		}

		if (!_wasDragged)
		{
			OnClick?.Invoke(this, UserData);
		}

		_wasDragged = false;
	}

	IEnumerator CheckDrag()
	{
		bool maybeDragging = true;

		while (maybeDragging)
		{
			Vector2 mousePos = Mouse.current.position.ReadValue();
			Vector2 posDelta = mousePos - _clickStartPosition;

			// The test is strictly greater: from a press at (100,100), (106,108) is exactly 10
			// away and is still a click, while (107,108) is about 10.6 away and starts a drag.
			if (posDelta.magnitude > dragThreshold)
			{
				OnDragStarted?.Invoke(this, UserData);
				maybeDragging = false;
				_wasDragged = true;
			}

			yield return null;
		}

		_checkDragRoutine = null;
	}
}
