/*
 * Editor-created asset holding a single CustomerSpawnData value.
 */
using UnityEngine;

[CreateAssetMenu(menuName = "PT/Customer Spawn Settings")]
public class CustomerSpawnSettings : ScriptableObject
{
	public CustomerSpawnData SpawnData;
}
