/*
 * Plays boulder and dust particle effects with a screen shake when the ogre's Spine animation
 * fires its "Ogre Spook 2" event. Both effects load asynchronously in Start, so their fields stay
 * null until loading completes, and every use is null-checked. Update then stops them after
 * particlePlayTime of game time, matches their simulation speed to the game speed, and mirrors
 * pause and resume.
 */
using UnityEngine;
using UnityEngine.AddressableAssets;

public class OgreBoulders : MonoBehaviour
{
    public float particlePlayTime;
    public float screenShakeMagnitude;
    public float screenShakeDuration;
    
    private ParticleSystem _boulders;
    private ParticleSystem _dust;
    private bool _wasPaused;
    private float _startTime;

    private void Start()
    {
        // A negative x picks the Left variants; an x of exactly 0 picks Right.
        string boulders = transform.position.x < 0 ? "ParticleSystems/Ogre-Boulders-Left" : "ParticleSystems/Ogre-Boulders-Right";
        string dust = transform.position.x < 0 ? "ParticleSystems/Ogre-Dust-Left" : "ParticleSystems/Ogre-Dust-Right";
        
        // If the event fires before this completes, the null-conditional Play skips the missing
        // effect for that spook.
        Addressables.InstantiateAsync(boulders).Completed += result =>
        {
            _boulders = result.Result?.GetComponent<ParticleSystem>();
        };
        
        Addressables.InstantiateAsync(dust).Completed += result =>
        {
            _dust = result.Result?.GetComponent<ParticleSystem>();
        };
        
        GetComponent<Spine.Unity.SkeletonAnimation>().AnimationState.Event += OnAnimationEvent;
    }

    /// <summary>
    /// The instances are created with no parent, so they don't go away with this object and are
    /// destroyed here.
    /// </summary>
    private void OnDestroy()
    {
        if (_boulders != null)
        {
            Destroy(_boulders.gameObject);
        }
        if (_dust != null)
        {
            Destroy(_dust.gameObject);
        }
    }
    
    private void OnAnimationEvent(Spine.TrackEntry entry, Spine.Event e)
    {
        if (e.Data.Name == "Ogre Spook 2")
        {
            _startTime = GameManager.Singletons.Get<GameTime>().Time;
            _boulders?.Play();
            _dust?.Play();
            GameManager.UIManager.ShakeScreen(screenShakeMagnitude, screenShakeDuration, 0);
        }
    }

    private void Update()
    {
        var gameTime = GameManager.Singletons.Get<GameTime>();
        // While idle, the pause flag is tracked every frame so a pause state from before the
        // effect started isn't read as a change.
        if (_boulders == null || (!_boulders.isPlaying && !_boulders.isPaused))
        {
            _wasPaused = gameTime.IsPaused;
            return;
        }
        
        // Measured in game time: starting at 10 with particlePlayTime 3, the effects stop once
        // Time passes 13.
        if (gameTime.Time > _startTime + particlePlayTime)
        {
            _boulders.Stop();
            _dust?.Stop();
            return;
        }

        // MainModule is a struct view; setting a property on the copy changes the particle system
        // itself.
        var b = _boulders.main;
        b.simulationSpeed = (float)gameTime.CurrentGameSpeed;
        
        if (_dust != null)
        {
            b = _dust.main;
            b.simulationSpeed = (float)gameTime.CurrentGameSpeed;
        }
        
        // Pause and Play are issued only when the pause state flips, not on every frame.
        if (gameTime.IsPaused != _wasPaused)
        {
            _wasPaused = gameTime.IsPaused;
            if (gameTime.IsPaused)
            {
                _boulders.Pause();
                _dust?.Pause();
            }
            else
            {
                _boulders.Play();
                _dust?.Play();
            }
        }
    }
}
