/*
 * Serializable min and max ranges for a customer's stamina and credits.
 */
using System;

[Serializable]
public struct CustomerProfile
{
    public float MinStamina;
    public float MaxStamina;
    public int MinCredits;
    public int MaxCredits;
}
