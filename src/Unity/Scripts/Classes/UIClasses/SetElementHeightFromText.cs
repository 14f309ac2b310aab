/*
 * Keeps a layout element's preferred height equal to its text's preferred height, recomputed
 * whenever TextMesh Pro reports a text change.
 */
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class SetElementHeightFromText : MonoBehaviour
{
	public TextMeshProUGUI text;
	public LayoutElement element;

	private void OnEnable()
	{
		TMPro_EventManager.TEXT_CHANGED_EVENT.Add(OnTextChanged);
	}

	private void OnDisable()
	{
		TMPro_EventManager.TEXT_CHANGED_EVENT.Remove(OnTextChanged);
	}

	void OnTextChanged(Object obj)
	{
		// The event fires for every TextMesh Pro object, so only changes to the linked text are
		// acted on.
		if (obj != text) return;
		element.preferredHeight = text.GetPreferredValues().y;
	}
}
