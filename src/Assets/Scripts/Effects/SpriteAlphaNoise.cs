/*
 * Drives a sprite's alpha from Perlin noise sampled along in-game time, either continuously or
 * only during random on and off intervals. Awake caches the renderer, its starting alpha and a
 * randomly seeded generator. Update recomputes alpha every frame from GameTime.Time, so the effect
 * follows game time rather than real time.
 */
using Unity.Mathematics;
using UnityEngine;
using Random = Unity.Mathematics.Random;

public class SpriteAlphaNoise : MonoBehaviour
{
    public float timeMultiplier = 0.5f;

    [Range(0, 1)]
    public float amplitude = 1;

    [Range(0, 1)]
    public float offset = 0.5f;

    public float dayCycleModifier = 1;

    public bool switchOnAndOff = false;

    public bool startOn = false;

    public bool applyNoiseWhileOn;//when deactivated the sprite will jump back to its original alpha value

    public float minOnTime;
    public float maxOnTime;

    public float minOffTime;
    public float maxOffTime;

    private SpriteRenderer _sprite;
    private float _defaultAlpha;
    private float _switchTime;
    private bool _isOn;
    private Random _random;

    private void Awake()
    {
        _sprite = GetComponent<SpriteRenderer>();
        _defaultAlpha = _sprite.color.a;
        _random = new Random((uint)UnityEngine.Random.Range(1, int.MaxValue));
        
        _isOn = startOn;

        if (switchOnAndOff)
        {
            if (!startOn)
            {
                var color = _sprite.color;
                color.a = 0;
                _sprite.color = color;
            }
        }

        // The first switch time is a bare duration compared against absolute game time, so the
        // first toggle happens once GameTime.Time passes this value.
        _switchTime = _isOn ? _random.NextFloat(minOnTime, maxOnTime) : _random.NextFloat(minOffTime, maxOffTime);
    }

    private void Update()
    {
        float t = GameManager.Singletons.Get<GameTime>().Time;

        if (switchOnAndOff)
        {
            var color = _sprite.color;

            if (_isOn && applyNoiseWhileOn)
            {
                // Alpha is noise scaled by amplitude, shifted by offset, clamped to the range 0 to
                // 1 and then multiplied by dayCycleModifier. For example, a noise value of 0.2
                // with amplitude 1 and offset 0.5 gives 0.7.
                float alpha = Mathf.Clamp(noise.cnoise(new float2(t * timeMultiplier, 0)) * amplitude + offset, 0, 1);
                color.a = alpha * dayCycleModifier;

                _sprite.color = color;
            }

            if (t > _switchTime)
            {
                _isOn = !_isOn;
                // The next switch is scheduled a random duration after the current time, drawn
                // from the on or off range that matches the new state.
                _switchTime = t + (_isOn ? _random.NextFloat(minOnTime, maxOnTime) : _random.NextFloat(minOffTime, maxOffTime));

                if (_isOn)
                {
                    if (applyNoiseWhileOn)
                    {
                        float alpha = Mathf.Clamp(noise.cnoise(new float2(t * timeMultiplier, 0)) * amplitude + offset, 0, 1);
                        color.a = alpha * dayCycleModifier;
                    }
                    else
                    {
                        color.a = _defaultAlpha * dayCycleModifier;
                    }
                }
                else
                {
                    color.a = 0;
                }

                _sprite.color = color;
            }
            else
            {
                // Between switches, an on sprite without noise is held at its starting alpha, and
                // an off sprite keeps the alpha it already has.
                if (_isOn && !applyNoiseWhileOn) color.a = _defaultAlpha * dayCycleModifier;
                _sprite.color = color;
            }
           
        }
        else
        {
            var color = _sprite.color;
            float alpha = Mathf.Clamp(noise.cnoise(new float2(t * timeMultiplier, 0)) * amplitude + offset, 0, 1);
            color.a = alpha * dayCycleModifier;

            _sprite.color = color;
        }
    }
}
