/*
 * Monster kinds Ghost, Ogre and Skeleton, with None as the zero default.
 */
using UnityEngine;

public enum MonsterType
{
	None,
	Ghost,
	Ogre,
	Skeleton
}
