/*
 * Positioning options normal, center, centerX and centerY, with normal as the zero default.
 */
using UnityEngine;

public enum InfoModePosition
{
	normal,
	center,
	centerX,
	centerY,
}
