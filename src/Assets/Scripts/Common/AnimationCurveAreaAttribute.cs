/*
 * Empty property attribute; it holds no data and only marks the fields it decorates.
 */
using UnityEngine;

public class AnimationCurveAreaAttribute : PropertyAttribute
{
}
