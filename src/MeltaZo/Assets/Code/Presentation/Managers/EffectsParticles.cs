/*
 * Pairs a particle system prefab with the position where EffectsManager spawns it.
 */
using System;
using UnityEngine;

[Serializable]
public class EffectsParticles
{
	[Tooltip("Particle system to spawn")]
	public ParticleSystem ParticleSystem;
	[Tooltip("Offset for spawning the particle system from origin (position 0, 0, 0)")]
	public Vector3 SpawnedPosition;
}
