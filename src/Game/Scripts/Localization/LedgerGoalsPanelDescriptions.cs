/*
 * Serializable pair of Key and Value strings that Unity can save.
 */
using UnityEngine;

[System.Serializable]
public class GoalDescription
{
    public string Key;
    public string Value;
}
