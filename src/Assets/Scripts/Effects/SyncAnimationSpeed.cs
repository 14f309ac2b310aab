/*
 * Makes a Spine skeleton animation follow game speed every frame by setting its time scale to the
 * current speed, or to 0 while paused.
 */
using Spine.Unity;
using UnityEngine;

public class SyncAnimationSpeed : MonoBehaviour
{
    SkeletonAnimation _animation;

    void Start()
    {
        _animation = GetComponent<SkeletonAnimation>();   
    }
    
    void Update()
    {
        var gameTime = GameManager.Singletons.Get<GameTime>();
        int currentGameSpeed = gameTime.IsPaused ? 0 : gameTime.CurrentGameSpeed;
        
        _animation.AnimationState.TimeScale = (float)currentGameSpeed;
    }
    
}
