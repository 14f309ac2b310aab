/*
 * Worker list element kinds current, hire and assign, with current as zero.
 */
using UnityEngine;

public enum WorkerListElementType
{
	current,
	hire,
	assign
}
