/*
 * UI modes, with None as the zero default and Construction as the other mode.
 */
using Unity.Collections;
using Unity.Entities;
using UnityEngine;

public enum UIState
{
	None,
	Construction,
}
