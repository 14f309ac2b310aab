/*
 * Panel option flags; UpdatePosition|HideOnMouseExit combine to 3, and None is 0.
 */
using System;
using UnityEngine;

[Flags]
public enum UIPanelOptions
{
	None = 0,
	UpdatePosition = 1,
	HideOnMouseExit = 2
}
