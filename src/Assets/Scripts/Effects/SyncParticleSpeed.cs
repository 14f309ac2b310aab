/*
 * Scales this particle system's simulation speed by the game speed every frame, and pauses or
 * resumes the system when the game's pause state changes.
 */
using UnityEngine;

public class SyncParticleSpeed : MonoBehaviour
{
    private ParticleSystem _particles;
    private float _defaultSpeed;
    private bool _wasPaused;

    private void Start()
    {
        _particles = GetComponent<ParticleSystem>();
        _defaultSpeed = _particles.main.simulationSpeed;
    }
    
    private void Update()
    {
        var gameTime = GameManager.Singletons.Get<GameTime>();

        //make particles move or still based on in-game time speed including pauses
        var mainModule = _particles.main;
        mainModule.simulationSpeed = _defaultSpeed * gameTime.CurrentGameSpeed;

        // Pause and Play are called only when the pause state changes, not every frame. _wasPaused
        // starts false, so if the game is already paused, the particles pause on the first Update.
        if (gameTime.IsPaused != _wasPaused)
        {
            if (gameTime.IsPaused)
            {
                _particles.Pause();
            }
            else
            {
                _particles.Play();
            }
        }
        
        _wasPaused = gameTime.IsPaused;
    }
}
