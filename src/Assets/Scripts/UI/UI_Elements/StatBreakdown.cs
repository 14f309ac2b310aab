/*
 * Plain data for one stat breakdown line: a value and two flags.
 */
using UnityEngine;
using UnityEngine.Events;

public class StatBreakdownTextEntry
{
    public float value;
    public bool isMultiplier;
    public bool externalFactor;
}
