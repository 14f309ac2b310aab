/*
 * Serializable spawn settings: baseline and current customer counts, chances and caps for each
 * customer kind, and a stamina and credit profile for bulk, regular and premium customers.
 */
using System;

[Serializable]
public struct CustomerSpawnData
{
    public int NumCustomersBaseline;
    public int NumCustomers;
    public float BulkCustomerChance;
    public float RegularCustomerChance;
    public float MaxBulkCustomerChance;
    public float MaxRegularCustomerChance;
    public float MaxPremiumCustomerChance;
    public CustomerProfile BulkCustomerProfile;
    public CustomerProfile RegularCustomerProfile;
    public CustomerProfile PremiumCustomerProfile;
}
