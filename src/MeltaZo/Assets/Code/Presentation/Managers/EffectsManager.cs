/*
 * Cross-fades post-processing and particle effects between two PostProcessVolume slots.
 * ChangeEffects flips the active slot, gives it the new container's profile at weight zero and
 * moves the current particles to a removed list. Update then ramps the new slot up over the fade
 * duration and the old slot down over fadeOutDuration, releasing the old Addressables container
 * and destroying its particles once it has fully faded. LoadEffects resolves a container key
 * asynchronously, preferring a variant for the current scene. The active key goes into save data,
 * and particle speed and pausing follow GameTime.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.ResourceManagement.AsyncOperations;
using UnityEngine.ResourceManagement.ResourceLocations;
using UnityEngine.AddressableAssets;
using UnityEngine.Rendering.PostProcessing;

public class EffectsManager : MonoBehaviour, ISaveDataOwner
{
	[Header("Do not touch these")]
	public PostProcessVolume volume1;
	public PostProcessVolume volume2;
	/// <summary>
	/// Fade-out time for the outgoing slot, measured on the GameTime.Time clock used by Update; it
	/// is separate from the fade-in duration.
	/// </summary>
	public float fadeOutDuration = 15.0f;
	public Transform particlesParent;

	bool _isInitialized = false;
	/// <summary>
	/// Index of the slot that is fading in or shown, either 0 or 1; the outgoing slot is 1 -
	/// _activeVolume.
	/// </summary>
	int _activeVolume = 0;
	string _activeContainerKey = null;

	PostProcessVolume[] _volumes = new PostProcessVolume[2];
	EffectsContainer[] _containers = new EffectsContainer[2];
	List<ParticleSystem> _currentParticles = new List<ParticleSystem>();
	List<ParticleSystem> _removedParticles = new List<ParticleSystem>();
	bool volumeToggle = false;
	float _fadeStartTime = 0.0f;
	float _fadeDuration = 0.0f;
	/// <summary>
	/// Last frame's pause state, so particles get Pause or Play only on the frame the pause state
	/// changes instead of every frame.
	/// </summary>
	bool _wasPaused = false;

	static EffectsManager _instance;
	/// <summary>
	/// Falls back to finding the scene instance when accessed before Awake, and initializes it so
	/// it is registered for saving.
	/// </summary>
	public static EffectsManager Instance
	{
		get
		{
			if (_instance == null)
			{
				_instance = GameObject.FindObjectOfType<EffectsManager>();
				_instance.Initialize();
			}

			return _instance;
		}
	}

	public void Initialize()
	{
		if (!_isInitialized)
		{
			Debug.Log("EffectsManager.Initialize");

			GameManager.SaveManager.AddSaveDataOwner(this);

			_isInitialized = true;
		}
	}

	/// <summary>
	/// The array must be filled before Update or ChangeEffects index into it.
	/// </summary>
	void Awake()
	{
		// Cache the two post process volumes as a list
		_volumes[0] = volume1;
		_volumes[1] = volume2;

		if (_instance == null)
		{
			_instance = this;
			Initialize();
		}
	}

	public void WriteSaveData(SaveData data)
	{
		data.ActiveEffectsContainer = _activeContainerKey;
	}

	public void ReadSaveData(SaveData data)
	{
		// Skipped on partial loads, which keeps the current effects.
		if (GameManager.SaveManager.PartialLoad) return;

		if (data.ActiveEffectsContainer != null)
		{
			// A short 0.1 fade makes restored effects appear almost at once.
			LoadEffects(data.ActiveEffectsContainer, 0.1f);
		}
		else
		{
			ResetEffects();
		}
	}

	void Update()
	{
		GameTime gameTime = GameManager.Singletons.Get<GameTime>();

		if (_volumes[_activeVolume].HasInstantiatedProfile())
		{
			// Fade-in weight: with a start of 100 and a duration of 4, time 102 gives 0.5, and
			// after 104 the weight holds at 1.
			if (gameTime.Time <= _fadeStartTime + _fadeDuration)
			{
				_volumes[_activeVolume].weight = (gameTime.Time - _fadeStartTime) / _fadeDuration;
			}
			else
			{
				_volumes[_activeVolume].weight = 1.0f;
			}

			for (int i = 0; i < _currentParticles.Count; i++)
			{
				ParticleSystem particleSystem = _currentParticles[i];
				ParticleSystem.MainModule main = particleSystem.main;
				main.simulationSpeed = (float)gameTime.CurrentGameSpeed;

				if (gameTime.IsPaused != _wasPaused)
				{
					if (gameTime.IsPaused)
					{
						particleSystem.Pause();
					}
					else
					{
						particleSystem.Play();
					}
				}
			}
		}

		if (_volumes[1 - _activeVolume].HasInstantiatedProfile())
		{
			// With the default of 15 and a start at 100, time 106 gives a weight of 1 - 6/15 =
			// 0.6.
			if (gameTime.Time <= _fadeStartTime + fadeOutDuration)
			{
				// Fade out old volume while fading up new one
				_volumes[1 - _activeVolume].weight = 1.0f - (gameTime.Time - _fadeStartTime) / fadeOutDuration;

				// Fade out old particles
				for (int i = 0; i < _removedParticles.Count; i++)
				{
					ParticleSystem.MainModule main = _removedParticles[i].main;
					main.simulationSpeed = (float)gameTime.CurrentGameSpeed;

					if (gameTime.IsPaused != _wasPaused)
					{
						if (gameTime.IsPaused)
						{
							_removedParticles[i].Pause();
						}
						else
						{
							_removedParticles[i].Play();
						}
					}
				}
			}
			else
			{
				// Turn off the post process volume once it is completely faded out
				if (_containers[1 - _activeVolume] != null)
				{
					Addressables.Release(_containers[1 - _activeVolume]);
					_containers[1 - _activeVolume] = null;
				}

				_volumes[1 - _activeVolume].profile = null;

				// Remove the old particle systems once they are completely faded out
				for (int i = 0; i < _removedParticles.Count; i++)
				{
					Destroy(_removedParticles[i].gameObject);
				}
				_removedParticles.Clear();
			}
		}

		_wasPaused = gameTime.IsPaused;
	}

	public void ResetEffects()
	{
		_activeContainerKey = null;

		// Clear out effects
		for (int i = 0; i < _volumes.Length; i++)
		{
			if (_volumes[i].HasInstantiatedProfile())
			{
				_volumes[i].profile = null;
				if (_containers[i] != null)
				{
					Addressables.Release(_containers[i]);
					_containers[i] = null;
				}
			}
		}

		// Clean up old particle systems
		foreach (ParticleSystem particleSystem in _currentParticles)
		{
			Destroy(particleSystem.gameObject);
		}

		foreach (ParticleSystem particleSystem in _removedParticles)
		{
			Destroy(particleSystem.gameObject);
		}

		// Clean up the lists
		_currentParticles.Clear();
		_removedParticles.Clear();

		_fadeStartTime = 0.0f;
		_fadeDuration = 0.0f;
	}

	public void LoadEffects(string containerKey, float fade = 0.0f)
	{
		// A null or empty key switches to no effects and lets the previous slot fade out, without
		// going through Addressables.
		if (string.IsNullOrEmpty(containerKey))
		{
			_activeContainerKey = null;
			ChangeEffects(null, 0.0f);
			return;
		}

		string currentSceneId = GameManager.HouseSceneManager.CurrentSceneId;
		// Looks up "key/sceneId" first, and loads the plain key when no resource location exists
		// for the scene variant.
		string sceneKey = $"{containerKey}/{currentSceneId}";
		Addressables.LoadResourceLocationsAsync(sceneKey).Completed += (AsyncOperationHandle<IList<IResourceLocation>> result) =>
		{
			if (result.Status == AsyncOperationStatus.Succeeded && result.Result.Count > 0)
			{
				LoadContainer(sceneKey, fade);
			}
			else
			{
				LoadContainer(containerKey, fade);
			}
		};
	}

	void LoadContainer(string key, float fade)
	{
		// Load new container
		Addressables.LoadAssetAsync<EffectsContainer>(key).Completed += (AsyncOperationHandle<EffectsContainer> result) =>
		{
			// On failure the key is cleared, so saving does not record a container that never
			// loaded.
			if (result.IsValid())
			{
				_activeContainerKey = key;
				Debug.Log("Change effects: " + key);
				ChangeEffects(result.Result, fade);
			}
			else
			{
				Debug.LogError($"Error loading EffectsContainer {key}: {result.OperationException}");
				_activeContainerKey = null;
				ChangeEffects(null);
			}
		};
	}

	public void ChangeEffects(EffectsContainer container, float fade = 0.0f)
	{
		// Flipping first means the slot about to be reused is the one that was fading out, or
		// still is if changes come quickly.
		_activeVolume = 1 - _activeVolume;
		_fadeStartTime = GameManager.Singletons.Get<GameTime>().Time;

		// If that slot still holds a profile, its fade-out is cut short: leftover removed
		// particles are destroyed and its container is released before the slot is reused.
		if (_volumes[_activeVolume].HasInstantiatedProfile())
		{
			// Get rid of previously faded out particle systems
			foreach (ParticleSystem particleSystem in _removedParticles)
			{
				Destroy(particleSystem.gameObject);
			}
			_removedParticles.Clear();

			if (_containers[_activeVolume] != null)
			{
				Addressables.Release(_containers[_activeVolume]);
				_containers[_activeVolume] = null;
			}
		}

		if (container != null)
		{
			_containers[_activeVolume] = container;

			// If we're fading in a new volume, assign new profile
			_volumes[_activeVolume].profile = container.PostProcessProfile;
			// and set the weight to zero to get ready for fade
			_volumes[_activeVolume].weight = 0.0f;

			// A positive fade argument overrides the container's own FadeDuration; with a null
			// container, _fadeDuration keeps its previous value.
			_fadeDuration = fade > 0.0f ? fade : container.FadeDuration;
		}
		else
		{
			_volumes[_activeVolume].profile = null;
		}

		// Change particle systems
		for (int i = 0; i < _currentParticles.Count; i++)
		{
			// Stop existing particles
			StopParticles(_currentParticles[i]);

			//remove existing particles from active list, add to old particle lists to be handled later
			_removedParticles.Add(_currentParticles[i]);
		}

		// Leftovers are very bad, so really make sure the list is empty...
		_currentParticles.Clear();

		// If we have new ones to spawn, handle those as well
		if (container != null)
		{
			for (int i = 0; i < container.SpawnableParticles.Count; i++)
			{
				ParticleSystem particleSystem = Instantiate(container.SpawnableParticles[i].ParticleSystem, container.SpawnableParticles[i].SpawnedPosition, Quaternion.identity, particlesParent);
				if (particleSystem != null)
				{
					_currentParticles.Add(particleSystem);
				}
			}

			for (int i = 0; i < _currentParticles.Count; i++)
			{
				// Each spawned system is started only if it is not already playing.
				StartParticles(_currentParticles[i]);
			}
		}
	}

	void StartParticles(ParticleSystem particleSystem)
	{
		if (!particleSystem.isPlaying)
		{
			particleSystem.Play();
		}
	}

	void StopParticles(ParticleSystem particleSystem)
	{
		particleSystem.Stop();
	}

	/// <summary>
	/// Stops emission, then waits twice the start lifetime before destroying the system, using the
	/// maximum in two-constant mode; a lifetime of 3 waits 6 seconds.
	/// </summary>
	IEnumerator StopParticleSystem( ParticleSystem particleSystem )
	{
		particleSystem.Stop();

		var main = particleSystem.main;
		float lifetime = main.startLifetime.constant;

		if (main.startLifetime.mode == ParticleSystemCurveMode.TwoConstants)
		{
			lifetime = main.startLifetime.constantMax;
		}
		yield return new WaitForSeconds(lifetime * 2.0f);
		Destroy(particleSystem.gameObject);
	}
}
