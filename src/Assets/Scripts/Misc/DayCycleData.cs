/*
 * Holds the designer-set tuning for the day cycle in one asset. This covers the day and night
 * switch hours, curves for post processing strength and background sprite visibility over a 0–24
 * hour, and how the sun and moon move. DayCycleManager reads it every frame. The background and
 * sprite disabler scripts compare the current hour against its switch hours.
 */
using UnityEngine;

[CreateAssetMenu(menuName = "PT/DayCycle Data")]
public class DayCycleData : ScriptableObject
{
    public TimeData Time;
    public PostProcessingData PostProcessing;
    public CelestialData Celestials;
    public SpriteData BackgroundSprites;

    [System.Serializable]
    public class TimeData
    {
        /// <summary>
        /// Other scripts compare the current hour against these for exact equality. Day counts from
        /// DaySwitch up to but not including NightSwitch.
        /// </summary>
        [Tooltip("Set this to somewhere between 0 and 24")]
        public float DaySwitch;
        [Tooltip("Set this to somewhere between 0 and 24")]
        public float NightSwitch;
    }

    [System.Serializable]
    public class PostProcessingData
    {
        /// <summary>
        /// Each curve is sampled at the hour plus a minute fraction, e.g. 6.5 for 6:30, and the
        /// result is clamped to 0–1 before becoming a volume weight.
        /// </summary>
        [Tooltip("Strength of morning post processing profile (horizontal axis is time 0-24 and vertical axis is strength 0-1)")]
        public AnimationCurve morningCycle;
        [Tooltip("Strength of day post processing profile (time is 0-24 and strength value is 0-1)")]
        public AnimationCurve dayCycle;
        [Tooltip("Strength of evening post processing profile (time is  0-24 and strength value is 0-1)")]
        public AnimationCurve eveningCycle;
        [Tooltip("Strength of night post processing profile (time is 0-24 and strength value is 0-1)")]
        public AnimationCurve nightCycle;
    }

    [System.Serializable]
    public class CelestialData
    {
        public enum CelestialTypes
        {
            rotate,
            rotateHourly,
            stylized
        }
        [Tooltip("Celestial movement type: simple rotation, rotate once hour changes, move vertically (up/down) or move vertically (up/down) once hour changes")]
        public CelestialTypes Movement;
        [Tooltip("Smoothing to apply to 'rotate' movement type (too much smoothing will make the celestials get out of sync with time)")]
        public float RotateSmoothing;
        [Tooltip("Strength of the parallxing for sun and moon")]
        public Vector2 Parallax;
        [Space]
        [Tooltip("Sun positioning information for vertical movement")]
        public CelestialInfo Sun;
        [Tooltip("Moon positioning information for vertical movement")]
        public CelestialInfo Moon;
    }

    [System.Serializable]
    public class SpriteData
    {
        /// <summary>
        /// Sampled like the post processing curves and clamped to 0–1, then passed to every
        /// registered sprite manager.
        /// </summary>
        [Tooltip("When will the building lights be visible")]
        public AnimationCurve lights;
        [Tooltip("When will the stars be visible")]
        public AnimationCurve stars;
    }
}

[System.Serializable]
public class CelestialInfo
{
    [Tooltip("Position during the day")]
    public Vector2 DayPosition;
    [Tooltip("Position during the night")]
    public Vector2 NightPosition;
    /// <summary>
    /// Tween duration used at a switch hour; loading a save places the celestial directly, without
    /// a tween.
    /// </summary>
    [Tooltip("How long will movement from one position to the next last (in seconds)")]
    public float MoveDuration;
}
