using UnityEngine;

// The phases of the player's progression, the player's counterpart of GameConfiguration.AI.rivalPhases.
[CreateAssetMenu(menuName = "PT/Player Progression Phases")]
public class PlayerProgressionPhasesAsset : ScriptableObject
{
}
