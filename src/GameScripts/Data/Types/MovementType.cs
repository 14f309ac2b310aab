/*
 * Movement modes Walk and ClimbStairs, with Walk as the zero default.
 */
using UnityEngine;

public enum MovementType
{
	Walk,
	ClimbStairs
}
