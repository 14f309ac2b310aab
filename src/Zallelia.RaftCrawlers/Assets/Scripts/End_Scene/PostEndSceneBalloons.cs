/*
 * Stops a set of balloon particle systems after a span of in-game hours, then releases its own
 * Addressables instance. Start fixes the end time as GameTimeSystem's current time plus
 * secondsPerGameHour × durationInHours; for example, 60 and 2 make it 120 time units later. Update
 * stops the balloons once that time has passed and releases the object 30 units after that, or
 * releases it at once when the game is not running.
 */
using Unity.Entities;

using UnityEngine;
using UnityEngine.AddressableAssets;

public class PostEndSceneBalloons : MonoBehaviour
{
    public float durationInHours;
    public ParticleSystem[] balloons;

    float _endTime;
    bool _stopped;

    void Start()
    {
        _endTime = World.DefaultGameObjectInjectionWorld.GetExistingSystem<GameTimeSystem>().CurrentTime;
        _endTime += GameManager.Config.time.secondsPerGameHour * durationInHours;
    }

    void Update()
    {
        if (!GameManager.IsGameRunning)
        {
            Addressables.ReleaseInstance(gameObject);
            return;
        }

        float time = World.DefaultGameObjectInjectionWorld.GetExistingSystem<GameTimeSystem>().CurrentTime;
        // _stopped makes Stop run only once. Particles already emitted stay visible for another 30
        // units before the release.
        if (!_stopped)
        {
            if (time > _endTime)
            {
                _stopped = true;

                foreach (ParticleSystem balloon in balloons)
                {
                    balloon.Stop();
                }
            }
        }
        else if (time > (_endTime + 30))
        {
            Addressables.ReleaseInstance(gameObject);
        }
    }
}
