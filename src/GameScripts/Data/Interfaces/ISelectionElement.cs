/*
 * Contract for selection UI entries that are initialized with a panel and data and raise
 * OnSelected.
 */
using System;
using UnityEngine;

public interface ISelectionElement
{
	bool Initialized { get; }

	void Initialize(SelectionPanel panel, object data);

	Action<ISelectionElement> OnSelected { get; set; }

	GameObject GetGameObject();
}
