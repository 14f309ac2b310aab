/*
 * Serializable min/max integer range with outsideFirst and mirrored flags, so Unity can store it
 * in serialized fields.
 */
using System;
using UnityEngine;

[Serializable]
public struct WallCut
{
	public int min;
	public int max;
	public bool outsideFirst;
	public bool mirrored;
}
