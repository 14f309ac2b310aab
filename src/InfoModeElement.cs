/*
 * Marks a UI or scene object as something info mode can explain. When info mode is toggled, it
 * enables itself and disables its object's other behaviours, keeping Images and TextMeshProUGUI so
 * the object stays visible. The listed disableableObjects are disabled as well. While info mode is
 * active, hovering shows the info panel for id, either for this element or for the element on
 * targetOther.
 */
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

public class InfoModeElement : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler
{
	public string id;

	public InfoModePosition position;

	public List<Selectable> disableableObjects = new List<Selectable>();

	public Transform targetOther;

	public bool useMouseEnter;

	/// <summary>
	/// Starts disabled and becomes enabled only while info mode is active.
	/// </summary>
	public void Initialize()
	{
		base.enabled = false;
		GameManager.InfoMode.OnInfoModeActive += OnInfoModeActive;
	}

	public void OnDestroy()
	{
		if (GameManager.HasInstance)
		{
			GameManager.InfoMode.OnInfoModeActive -= OnInfoModeActive;
		}
	}

	private void OnInfoModeActive(bool value)
	{
		base.enabled = value;
		MonoBehaviour[] components = base.gameObject.GetComponents<MonoBehaviour>();
		for (int i = 0; i < components.Length; i++)
		{
			if (components[i] != this && components[i] as Image == null && components[i] as TextMeshProUGUI == null)
			{
				components[i].enabled = !value;
			}
		}
		Selectable[] components2 = base.gameObject.GetComponents<Selectable>();
		foreach (Selectable behaviour in components2)
		{
			behaviour.enabled = !value;
		}
		// Lets Selectables on other GameObjects be turned off together with this one.
		for (int i = 0; i < disableableObjects.Count; i++)
		{
			disableableObjects[i].enabled = !value;
		}
	}

	/// <summary>
	/// Pointer events come through the EventSystem, while OnMouseEnter and OnMouseExit are Unity's
	/// collider-based mouse callbacks. useMouseEnter picks which pair responds, so the panel is not
	/// shown twice.
	/// </summary>
	public void OnPointerEnter(PointerEventData pointerEventData)
	{
		if (!useMouseEnter && GameManager.InfoMode.InfoModeActive)
		{
			// With targetOther set, the hover is forwarded to the InfoModeElement on that
			// transform. If it has none, nothing is shown.
			if ((bool)targetOther)
			{
				InfoModeElement component = targetOther.GetComponent<InfoModeElement>();
				if ((bool)component)
				{
					component.Show();
				}
			}
			else
			{
				Show();
			}
		}
	}

	public void OnPointerExit(PointerEventData pointerEventData)
	{
		if (!useMouseEnter && GameManager.InfoMode.InfoModeActive)
		{
			if ((bool)targetOther)
			{
				InfoModeElement component = targetOther.GetComponent<InfoModeElement>();
				if ((bool)component)
				{
					component.Hide();
				}
			}
			else
			{
				Hide();
			}
		}
	}

	public void OnMouseEnter()
	{
		if (useMouseEnter && GameManager.InfoMode.InfoModeActive)
		{
			if ((bool)targetOther)
			{
				InfoModeElement component = targetOther.GetComponent<InfoModeElement>();
				if ((bool)component)
				{
					component.Show();
				}
			}
			else
			{
				Show();
			}
		}
	}

	public void OnMouseExit()
	{
		if (useMouseEnter && GameManager.InfoMode.InfoModeActive)
		{
			if ((bool)targetOther)
			{
				InfoModeElement component = targetOther.GetComponent<InfoModeElement>();
				if ((bool)component)
				{
					component.Hide();
				}
			}
			else
			{
				Hide();
			}
		}
	}

	/// <summary>
	/// Uses the RectTransform overload when one exists, so UI elements and plain scene objects can
	/// take different positioning paths in the panel.
	/// </summary>
	public void Show()
	{
		AudioManager.PlayAudio("ui_hover_text_button_generic", base.gameObject);
		RectTransform rectTransform = GetComponent<RectTransform>();
		if (rectTransform != null)
		{
			GameManager.InfoMode.Show(id, position, rectTransform);
		}
		else
		{
			GameManager.InfoMode.Show(id, position, base.transform);
		}
	}

	public void Hide()
	{
		GameManager.InfoMode.Hide();
	}
}
