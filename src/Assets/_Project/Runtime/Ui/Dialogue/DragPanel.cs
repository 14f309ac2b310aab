/*
 * Moves a UI panel by the pointer's drag delta and, when a message target is set, sends it
 * "OnDrag" through SendMessage with the moved transform; dragging can be switched off per panel.
 */
using UnityEngine;
using UnityEngine.EventSystems;

public class DragPanel : MonoBehaviour, IDragHandler
{
	public bool disableDragging;
	public GameObject messageTarget;

	public RectTransform rect;

	public void OnDrag(PointerEventData eventData)
	{
		if (!disableDragging)
		{
			transform.position += (Vector3)eventData.delta;

			if (messageTarget != null)
			{
				messageTarget.SendMessage("OnDrag", transform);
			}
		}
	}

	/// <summary>
	/// Clamps the anchored position so the rect stays inside the screen; for example, a 1920-wide
	/// screen and a 400-wide rect keep x within -760..760.
	/// </summary>
	void BlockScreenEdges()
    {
		Vector2 pos = rect.anchoredPosition;
		if (rect.anchoredPosition.x < -Screen.width / 2f + rect.rect.width / 2f)
        {
			pos.x = -Screen.width / 2f + rect.rect.width / 2f;
		}
		if (rect.anchoredPosition.y < -Screen.height / 2f + rect.rect.height / 2f)
		{
			pos.y = -Screen.height / 2f + rect.rect.height / 2f;
		}
		if (rect.anchoredPosition.x > Screen.width / 2f - rect.rect.width / 2f)
		{
			pos.x = Screen.width / 2f - rect.rect.width / 2f;
		}
		if (rect.anchoredPosition.y > Screen.height / 2f - rect.rect.height / 2f)
		{
			pos.y = Screen.height / 2f - rect.rect.height / 2f;
		}
		rect.anchoredPosition = pos;
	}
}
