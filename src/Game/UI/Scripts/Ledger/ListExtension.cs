/*
 * Shuffles a list in place, swapping each slot from the end with a random slot at or before it.
 */
using System;
using System.Collections.Generic;

// fisher

public static class ListExtensions
{
	public static void Shuffle<T>(this IList<T> list)
	{
		int count = list.Count;
		while (count > 1)
		{
			count--;
			// Int Range excludes its max, so count + 1 lets an element keep its place.
			int i = UnityEngine.Random.Range(0, count + 1);
			T value = list[i];
			list[i] = list[count];
			list[count] = value;
		}
	}
}
