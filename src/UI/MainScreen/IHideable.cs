/*
 * Contract for UI parts that report their visibility and can hide.
 */
using UnityEngine;

public interface IHideable
{
	bool IsVisible { get; }

	void Hide();
}
