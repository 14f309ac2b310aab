/*
 * Swims a Spine-animated fish back and forth along x, paced by game time. At random intervals it
 * picks a new target speed of up to maxVelocity and a new acceleration, keeping its direction
 * unless a flipChance roll reverses it and stops it. Velocity then ramps toward the target.
 * Passing 5 units beyond the customer spawn x turns the fish around, and the skeleton is mirrored
 * to face the way it is heading.
 */
using Spine.Unity;
using Unity.Mathematics;
using UnityEngine;
using Random = UnityEngine.Random;

public class Fish : MonoBehaviour
{
    public float maxVelocity;

    public float minAcceleration;

    public float maxAcceleration;

    public float minInterval;

    public float maxInterval;

    public float flipChance;

    private SkeletonAnimation _animation;

    private float _minX;
    private float _maxX;

    private float _targetVelocity;

    private float _velocity;
    private float _acceleration;

    private float _time;
    private float _duration;

    private void Awake()
    {
        _animation = GetComponent<SkeletonAnimation>();
    }

    private void Start()
    {
        _minX = -GameManager.HouseSceneManager.Scene.customerSpawnXPosition - 5;
        _maxX = GameManager.HouseSceneManager.Scene.customerSpawnXPosition + 5;
        _time = GameManager.Singletons.Get<GameTime>().Time;
        // A negative target makes the first interval head left. _duration starts at 0, so that
        // interval is chosen on the first update in which time advances.
        _targetVelocity = -1.0f;
    }

    private void Update()
    {
        var gameTime = GameManager.Singletons.Get<GameTime>();
        var deltaTime = gameTime.Time - _time;

        // Nothing changes while game time stands still, for example while the game is paused.
        if (deltaTime == 0)
            return;

        _duration -= deltaTime;
        _time = gameTime.Time;

        if (_duration < 0.0f)
        {
            _duration = Random.Range(minInterval, maxInterval);
            float sign = math.sign(_targetVelocity);
            if ((Random.value < flipChance))
            {
                sign = -sign;
                _velocity = 0.0f;
            }

            _targetVelocity = Random.Range(0.0f, maxVelocity) * sign;
            _acceleration = Random.Range(minAcceleration, maxAcceleration);
        }

        if (math.abs(_velocity) < math.abs(_targetVelocity))
        {
            // Below the target speed it accelerates, otherwise it slows down, so the speed swings
            // around the target rather than settling on it.
            _velocity += deltaTime * _acceleration * math.sign(_targetVelocity);
        }
        else
        {
            _velocity -= deltaTime * _acceleration * math.sign(_targetVelocity);
        }

        var position = transform.position;
        // Movement uses the frame's real delta scaled by game speed, while velocity changes use
        // game-time deltas.
        position.x += _velocity * Time.deltaTime * gameTime.CurrentGameSpeed;
        // It only turns when it is outside the range and still heading further out, so it cannot
        // flip back and forth at the edge.
        if (position.x < _minX && _targetVelocity < 0.0f || position.x > _maxX && _targetVelocity > 0.0f)
        {
            _targetVelocity = -_targetVelocity;
            _velocity = 0.0f;
        }
        transform.position = position;

        // A ScaleX of -1 mirrors the fish while its target is to the right.
        _animation.Skeleton.ScaleX = _targetVelocity > 0.0f ? -1 : 1;
    }
}
