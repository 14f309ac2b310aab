/*
 * Bit flags for four directions; All is 15, which equals Up|Right|Down|Left (1+2+4+8).
 */
using System;
using UnityEngine;

[Flags]
public enum MoveDirection
{
	None = 0,
	Up = 1,
	Right = 2,
	Down = 4,
	Left = 8,
	All = 15
}
