/*
 * NPC movement states, including entering and leaving stairs, with None as zero.
 */
using UnityEngine;

public enum NPCMovingState
{
	None,
	Walking,
	StairsIn,
	StairsOut
}
