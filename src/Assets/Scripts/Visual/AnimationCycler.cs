/*
 * Plays random animations from a configured list on a Spine skeleton, choosing the next one each
 * time track 0 completes. Start polls once per frame until the skeleton's AnimationState exists,
 * and then Initialize subscribes to Complete. Initialize turns cycling on unless an EquipmentView
 * is present, and can start an animation at once. On each completion the next pick is queued
 * directly, or, when intervalMax is positive, the track blends to empty, waits a random interval,
 * and only then picks again.
 */
using System.Collections;
using System.Collections.Generic;
using Spine;
using Spine.Unity;
using UnityEngine;
using AnimationState = Spine.AnimationState;
using Random = UnityEngine.Random;

public class AnimationCycler : MonoBehaviour
{
    public bool CyclingEnabled { get; set; }
    
    /// <summary>
    /// An entry containing '*' is a pattern: the text before the first '*' is matched as a prefix
    /// against the skeleton's animation names.
    /// </summary>
    public string[] animations;
    /// <summary>
    /// intervalMin and intervalMax bound the random pause in seconds, and the pause is used only
    /// when intervalMax is above zero.
    /// </summary>
    public float intervalMin;
    public float intervalMax;
    
    public bool startRandom;

    private SkeletonAnimation _skeleton;
    private bool _enabled;

    private void Start()
    {
        _skeleton = GetComponent<SkeletonAnimation>();
        
        if (_skeleton.AnimationState != null)
        {
            Initialize();
        }
        else
        {
            StartCoroutine(WaitInitialize());
        }
    }

    private IEnumerator WaitInitialize()
    {
        while (_skeleton.AnimationState == null)
        {
            yield return null;
        }
        
        Initialize();
    }

    private void Initialize()
    {
        _skeleton.AnimationState.Complete += OnAnimationEnd;

        // If the game object is not under an equipment view, we just automatically enable cycling
        if (GetComponent<EquipmentView>() == null)
        {
            CyclingEnabled = true;
        }

        if (startRandom)
        {
            // SetAnimation plays at once so that a Complete event will follow; without it, cycling
            // starts only when an animation already on the track completes.
            PickAnimation(true);
        }
    }
    
    private void OnAnimationEnd(TrackEntry entry)
    {
        // Random.Range(0, 0) returns 0, so an empty list would index out of range in
        // PickAnimation.
        if (animations.Length == 0 || !CyclingEnabled)
        {
            return;
        }

        if (intervalMax > 0.0f)
        {
            StartCoroutine(Delay());
        }
        else
        {
            PickAnimation();
        }
    }

    private IEnumerator Delay()
    {
        _skeleton.AnimationState.SetEmptyAnimation(0, 0.1f);
        // Unsubscribing stops the empty animation's own completion from starting a second Delay
        // while this one waits.
        _skeleton.AnimationState.Complete -= OnAnimationEnd;
        
        yield return new WaitForSeconds(Random.Range(intervalMin, intervalMax));
        
        _skeleton.AnimationState.Complete += OnAnimationEnd;
        PickAnimation();
    }

    private void PickAnimation(bool now = false)
    {
        // The integer Random.Range excludes its maximum, so the index stays in the range 0 to
        // Length - 1.
        var anim = animations[Random.Range(0, animations.Length)];
        
        // Does this animation name contain a '*'? Then it defines a pattern for matching animation names.
        int starIndex = anim.IndexOf('*');
        if (starIndex != -1)
        {
            // Pick a random animation that fits the pattern

            anim = anim.Substring(0, starIndex);
            
            // This local list shadows the field. For example, "idle*" gives the prefix "idle",
            // which matches "idle" and "idle_2"; when nothing matches, the bare prefix is passed
            // to Spine as the name.
            var animations = new List<string>();
            foreach (var a in _skeleton.Skeleton.Data.Animations)
            {
                if (a.Name.StartsWith(anim))
                {
                    animations.Add(a.Name);
                }
            }

            if (animations.Count > 0)
            {
                anim = animations[Random.Range(0, animations.Count)];
            }
        }

        if (now)
        {
            _skeleton.AnimationState.SetAnimation(0, anim, false);
        }
        else
        {
            // AddAnimation queues the pick behind the current entry on track 0 instead of cutting
            // it off.
            _skeleton.AnimationState.AddAnimation(0, anim, false, 0.0f);
        }
    }
}
