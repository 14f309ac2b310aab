/*
 * Editor-created asset listing customer groups, each with an enabled flag, spawn settings and two
 * customer counts, a baseline and another.
 */
using System.Collections.Generic;
using UnityEngine;

[CreateAssetMenu(menuName = "PT/Customer Group Settings")]
public class CustomerGroupSettings : ScriptableObject
{
    [System.Serializable]
    public class CustomerGroupSettingsData 
    {
        public CustomerGroupAsset CustomerGroup;
        public bool Enabled;
        public CustomerSpawnSettings SpawnSettings;
        public int NumCustomersBaseline;
        public int NumCustomers;
    }

    public List<CustomerGroupSettingsData> entries;
}
