/*
 * Plays an audio event when the Spine animation on track 0 changes to one that matches a
 * configured pattern, optionally filtered by tags taken from the entity's skin. Start turns each
 * match's Animation pattern into an anchored regex and splits its Tags, so Update relies on Start
 * having run. On an animation change, Update stops the previous event unless that match asked to
 * keep it, looks up skin tags through AssetManager.GetEntity, and plays the first match whose
 * pattern and tags fit.
 */
using System.Collections.Generic;
using System.Text.RegularExpressions;
using Spine;
using Spine.Unity;
using Unity.Entities;
using UnityEngine;
using Event = Spine.Event;

public class AudioAnimationTrigger : MonoBehaviour
{
	public AnimationMatch[] animationsAndEvents;
	
	SkeletonAnimation _skeletonAnim;
	/// <summary>
	/// Playing id returned by AudioManager.PlayAudio; 0 means nothing is tracked.
	/// </summary>
	uint _currentEvent;
	string _currentAnimation;
	/// <summary>
	/// Copied from the match that started _currentEvent; it decides whether the next animation
	/// change stops that event.
	/// </summary>
	bool _dontStop;
	
	[System.Serializable]
	public class AnimationMatch
	{
		public string Animation;
		public string Tags;
		public string AudioEvent;
		public bool DontStopOnAnimationChange;
		[System.NonSerialized] public string[] tagsArray;
		[System.NonSerialized] public Regex regex;
	}

	void Awake()
	{
		_skeletonAnim = GetComponent<SkeletonAnimation>();
	}

	void Start()
	{
		// Registering here lets AudioManager.ResetAudio stop this object's sounds.
		AudioManager.EquipmentPlaying.Add(gameObject);
		foreach (var anim in animationsAndEvents)
		{
			anim.tagsArray = anim.Tags.Split(new[] { ',' }, System.StringSplitOptions.RemoveEmptyEntries);
			// Only * is turned into a wildcard, e.g. "walk*" becomes ^walk.*$ and matches
			// "walk_fast"; other characters keep their regex meaning.
			string p = anim.Animation.Replace("*", ".*");
			anim.regex = new Regex("^" + p + "$");
		}
	}

	void OnDisable()
	{
		AudioManager.EquipmentPlaying.Remove(gameObject);
	}

	void Update()
	{
		var track = _skeletonAnim.AnimationState.GetCurrent(0);
		
		// With no animation on track 0, the event is stopped whatever DontStopOnAnimationChange
		// says, and the name is cleared so the next animation counts as a change.
		if (track == null)
		{
			_currentAnimation = null;
			AudioManager.StopEventId(_currentEvent);
			_currentEvent = 0;
			return;
		}

		if (track.Animation.Name != _currentAnimation)
		{
			if (_currentEvent != 0 && !_dontStop)
			{
				AudioManager.StopEventId(_currentEvent);
			}
			_currentAnimation = track.Animation.Name;
			string[] skinTags = new string[] { };
			var em = World.DefaultGameObjectInjectionWorld.EntityManager;
			var obj = GameManager.AssetManager.GetEntity(gameObject);
			if (obj != Entity.Null && em.HasComponent<AnimationSkin>(obj))
			{
				var skinComponent = em.GetComponentData<AnimationSkin>(obj);
				var skinString = skinComponent.DefaultSkinName.ToString();
				// The first config key found that prefixes the skin name supplies the tags; if
				// none does, skinTags stays empty.
				foreach (var tag in GameManager.Config.skinTags.Keys)
				{
					if (skinString.StartsWith(tag))
					{
						skinTags = GameManager.Config.skinTags[tag];
						break;
					}
				}
			}
			
			foreach (var match in animationsAndEvents)
			{
				if (!string.IsNullOrEmpty(match.Animation) && !string.IsNullOrEmpty(match.AudioEvent)
					&& match.regex.Match(_currentAnimation).Success && TagsMatch(skinTags, match.tagsArray))
				{
					// Only the first matching entry plays, so array order sets priority.
					_currentEvent = AudioManager.PlayAudio(match.AudioEvent, gameObject);
					_dontStop = match.DontStopOnAnimationChange;
					return;
				}
			}
		}
	}

	/// <summary>
	/// Every required tag must be in tags, and an empty requirement always passes; e.g. required
	/// {"a"} against tags {"a","b"} is true, and against {} it is false.
	/// </summary>
	bool TagsMatch(string[] tags, string[] required)
	{
		if (required.Length == 0)
		{
			return true;
		}
		if (tags.Length == 0)
		{
			return false;
		}
		foreach (var tag in required)
		{
			if (System.Array.IndexOf(tags, tag) == -1)
			{
				return false;
			}
		}
		return true;
	}
}
