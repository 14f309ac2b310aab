/*
 * Asset bundling a post-processing profile, particle systems to spawn and the default fade-in
 * duration used by EffectsManager.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering.PostProcessing;

[CreateAssetMenu(fileName = "New Effects Container", menuName = "PT/Effects Container")]
public class EffectsContainer : ScriptableObject
{
	public PostProcessProfile PostProcessProfile;
	public List<EffectsParticles> SpawnableParticles;
	public float FadeDuration;
}
