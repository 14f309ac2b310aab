/*
 * Drives the day cycle from the game clock each frame. It reads the world time, sets the weights
 * of four post processing volumes from curves, moves the sun and moon, and feeds star and light
 * visibility to every registered DayCycleSpriteManager. Nothing runs until Initialize sets
 * _isInitialized. Initialize also records the celestials' starting rotations and registers a
 * post-load callback that redraws everything at once after a save loads. A graphics theme setting
 * picks between the default and winter volume sets, zeroing the previous set before switching.
 */
using UnityEngine;
using UnityEngine.Rendering.PostProcessing;
using DG.Tweening;

[System.Serializable]
public class PostProcessingVolumes
{
    public PostProcessVolume morningVolume;
    public PostProcessVolume dayVolume;
    public PostProcessVolume eveningVolume;
    public PostProcessVolume nightVolume;
}

public class DayCycleManager : MonoBehaviour
{
    public bool IsEnabled = true;

    public DayCycleData data;

    [Header("Celestials")]
    public Transform sun;
    public Transform sunRotater;
    public Transform moon;
    public Transform moonRotater;
    public Parallax celestialParallax;

    [Header("Post Processing")]
    public PostProcessingVolumes defaultVolumes;
    public PostProcessingVolumes winterVolumes;
    private PostProcessingVolumes _currentVolumes;

    private bool _isInitialized = false;
    private GameTime _gameTime;
    private WorldTime _worldTime;
    private Quaternion _sunRotation;
    private Quaternion _moonRotation;
    private float _moveHour;

    /// <summary>
    /// Filled by DayCycleSpriteManager instances as they enable and emptied as they disable;
    /// duplicates are ignored.
    /// </summary>
    private System.Collections.Generic.List<DayCycleSpriteManager> _spriteManagers = new System.Collections.Generic.List<DayCycleSpriteManager>();

    private void Start()
    {
        GameManager.Instance.OnInitialized += OnGameInitialized;
    }

    private void OnGameInitialized()
    {
        // Unsubscribes itself so the theme listener is added only once.
        GameManager.Instance.OnInitialized -= OnGameInitialized;

        GameManager.Settings.AddListener("Video/Graphics Theme", OnGraphicsThemeChanged);

        string theme = (string)GameManager.Settings.GetValue("Video/Graphics Theme");

        if (!string.IsNullOrEmpty(theme))
        {
            ChangeTheme(theme);
        }
    }

    public void Initialize()
    {
        if (!IsEnabled)
        {
            // With the cycle turned off, the component disables itself so Update never runs, and
            // the celestials are hidden.
            enabled = false;
            sun.gameObject.SetActive(false);
            moon.gameObject.SetActive(false);
            return;
        }

        // Guarded so repeated calls neither register the post-load callback twice nor overwrite
        // the saved starting rotations.
        if (!_isInitialized)
        {
            // A theme applied before Initialize has already chosen the volume set, and that choice
            // is kept.
            if (_currentVolumes == null)
            {
                _currentVolumes = defaultVolumes;
            }
            _sunRotation = sun.rotation;
            _moonRotation = moon.rotation;

            celestialParallax.parallaxStrength = data.Celestials.Parallax;

            GameManager.SaveManager.AddPostLoadCallback(OnAfterLoad);

            GetTime();
            // Passing true snaps the celestials into place instead of tweening them.
            MoveCelestials(true);

            _isInitialized = true;
        }
    }

    private void OnAfterLoad(Unity.Entities.EntityManager manager)
    {
        if (_isInitialized)
        {
            GetTime();
            FadeVolumes();
            MoveCelestials(true);
            FadeSprites();
        }
    }

    public void AddSpriteManager(DayCycleSpriteManager spriteManager)
    {
        if (!_spriteManagers.Contains(spriteManager))
        {
            _spriteManagers.Add(spriteManager);
        }
        // Pushes the current star and light values at once, so a newly enabled manager does not
        // wait for the next frame.
        FadeSprites();
    }
    public void RemoveSpriteManager(DayCycleSpriteManager spriteManager)
    {
        if (_spriteManagers.Contains(spriteManager))
        {
            _spriteManagers.Remove(spriteManager);
        }
    }

    private void Update()
    {
        if (_isInitialized)
        {
            GetTime();
            FadeVolumes();
            MoveCelestials();
            FadeSprites();
        }
    }

    private void GetTime()
    {
        _gameTime = GameManager.Singletons.Get<GameTime>();
        _worldTime = _gameTime.GetWorldTime();
    }

    public float CurrentHour()
    {
        if (!GameManager.IsInitialized)
        {
            // Returns 0 until the game has finished initializing.
            return 0;
        }

        return _worldTime.Hour;
    }


    private void OnGraphicsThemeChanged(object value)
    {
        string theme = (string)value;

        if (!string.IsNullOrEmpty(theme))
        {
            ChangeTheme(theme);
        }
    }
    private void ChangeTheme(string value)
    {
        if (_currentVolumes == null)
        {
            _currentVolumes = defaultVolumes;
        }

        // Zeroes the outgoing set first. FadeVolumes writes only to the current set, so the old
        // weights would otherwise stay where they were.
        _currentVolumes.morningVolume.weight = 0;
        _currentVolumes.dayVolume.weight = 0;
        _currentVolumes.eveningVolume.weight = 0;
        _currentVolumes.nightVolume.weight = 0;

        // Any other theme name keeps the current set, and FadeVolumes restores its weights on the
        // next frame.
        if (value == "Default")
        {
            _currentVolumes = defaultVolumes;
            return;
        }
        else if (value == "Winter")
        {
            _currentVolumes = winterVolumes;
            return;
        }
    }

    #region PostProcessing
    private void FadeVolumes()
    {
        if (!GameManager.IsInitialized)
        {
            return;
        }

        _currentVolumes.morningVolume.weight = Evaluate(data.PostProcessing.morningCycle, "Morning");
        _currentVolumes.dayVolume.weight = Evaluate(data.PostProcessing.dayCycle, "Day");
        _currentVolumes.eveningVolume.weight = Evaluate(data.PostProcessing.eveningCycle, "Evening");
        _currentVolumes.nightVolume.weight = Evaluate(data.PostProcessing.nightCycle, "Night");
    }

    private float Evaluate(AnimationCurve curve, string name)
    {
        return Mathf.Clamp(curve.Evaluate(TimeConversion(_worldTime.Hour, _worldTime.Minute)), 0, 1);
    }
    #endregion

    private float TimeConversion(float hour, float minute)
    {
        // Turns minutes into a fraction of an hour: 6 h 30 min gives 6 + 30 × 100 / 60 / 100 =
        // 6.5.
        return hour + (minute * 100f / 60f / 100f);
    }

    #region Celestials
    private void MoveCelestials(bool load = false)
    {
        switch (data.Celestials.Movement)
        {
            case DayCycleData.CelestialData.CelestialTypes.rotate:
                Rotate();
                break;
            case DayCycleData.CelestialData.CelestialTypes.rotateHourly:
                Rotate(true);
                break;
            case DayCycleData.CelestialData.CelestialTypes.stylized:
                if (load)
                {
                    StylizedLoad();
                }
                else
                {
                    Stylized();
                }
                break;
            default:
                break;
        }
    }

    private void Rotate(bool rotateHourly = false)
    {
        // Rotates the parent pivots. Continuous mode uses minute precision with RotateSmoothing as
        // the tween time; hourly mode uses whole hours with a one second tween.
        sunRotater.DORotate(CalculateRotation(!rotateHourly), rotateHourly ? 1 : data.Celestials.RotateSmoothing);
        moonRotater.DORotate(CalculateRotation(!rotateHourly), rotateHourly ? 1 : data.Celestials.RotateSmoothing);

        // Resetting the children to their stored world rotation keeps the sun and moon sprites at
        // their starting orientation while the pivots turn.
        sun.rotation = _sunRotation;
        moon.rotation = _moonRotation;
    }
    private Vector3 CalculateRotation(bool useMinutes)
    {
        // The fraction from AngleConversion maps onto 0–360 degrees and is negated, so a larger
        // fraction turns the pivots further in the negative z direction.
        return new Vector3(0, 0, -Mathf.Lerp(0f, 360f, AngleConversion(useMinutes)));
    }
    private float AngleConversion(bool useMinutes)
    {
        if (useMinutes)
        {
            // Subtracts Day × 24 × secondsPerGameHour from the game time and divides the remainder
            // by 360.
            return (_gameTime.Time - _worldTime.Day * GameManager.Config.time.secondsPerGameHour * 24f) / 360f;
        }
        else
        {
            // Whole hours only: hour 6 gives 21600 / 86400 = 0.25, a 90 degree turn.
            return (_worldTime.Hour * 3600f) / 86400f;
        }
    }

    private void Stylized()
    {
        // Runs at most once per hour change; _moveHour records the last hour handled.
        if (_moveHour == _worldTime.Hour)
        {
            return;
        }

        // Stylized mode keeps the pivots unrotated and moves the celestials by position instead.
        sunRotater.eulerAngles = Vector3.zero;
        moonRotater.eulerAngles = Vector3.zero;

        if (_worldTime.Hour == data.Time.DaySwitch)
        {
            sun.DOLocalMove(data.Celestials.Sun.DayPosition, data.Celestials.Sun.MoveDuration);
            moon.DOLocalMove(data.Celestials.Moon.DayPosition, data.Celestials.Moon.MoveDuration);
        }
        else if (_worldTime.Hour == data.Time.NightSwitch)
        {
            sun.DOLocalMove(data.Celestials.Sun.NightPosition, data.Celestials.Sun.MoveDuration);
            moon.DOLocalMove(data.Celestials.Moon.NightPosition, data.Celestials.Moon.MoveDuration);
        }

        _moveHour = _worldTime.Hour;
    }
    private void StylizedLoad()
    {
        sunRotater.eulerAngles = Vector3.zero;
        moonRotater.eulerAngles = Vector3.zero;

        // If DaySwitch were above NightSwitch, no hour could satisfy both tests, so every hour
        // would take the night branch.
        if (_worldTime.Hour >= data.Time.DaySwitch && _worldTime.Hour < data.Time.NightSwitch)
        {
            sun.localPosition = data.Celestials.Sun.DayPosition;
            moon.localPosition = data.Celestials.Moon.DayPosition;
        }
        else
        {
            sun.localPosition = data.Celestials.Sun.NightPosition;
            moon.localPosition = data.Celestials.Moon.NightPosition;
        }
    }
    #endregion

    #region Sprites
    private void FadeSprites()
    {
        // Sampled at the same hour plus minute fraction as the post processing curves and clamped
        // to 0–1.
        float _stars = Mathf.Clamp(data.BackgroundSprites.stars.Evaluate(TimeConversion(_worldTime.Hour, _worldTime.Minute)), 0, 1);
        float _lights = Mathf.Clamp(data.BackgroundSprites.lights.Evaluate(TimeConversion(_worldTime.Hour, _worldTime.Minute)), 0, 1);

        for (int i = 0; i < _spriteManagers.Count; i++)
        {
            _spriteManagers[i].FadeStars(_stars);
            _spriteManagers[i].FadeLights(_lights);
        }
    }
    #endregion
}
