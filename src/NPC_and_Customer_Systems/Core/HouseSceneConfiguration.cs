/*
 * Asset holding the per-scene settings that scene loading searches by id.
 */
using UnityEngine;

[CreateAssetMenu(menuName = "PT/House Scene Configuration")]
public class HouseSceneConfiguration : ScriptableObject
{
    public HouseSceneSettings[] sceneSettings;
}
