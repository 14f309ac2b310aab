/*
 * Bit flags for four sides, combined with OR; for example Top|Left gives 1+8 = 9.
 */
using System;
using UnityEngine;

[Flags]
public enum IngredientSplit
{
	None = 0,
	Top = 1,
	Right = 2,
	Bottom = 4,
	Left = 8
}
