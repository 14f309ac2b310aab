/*
 * Shows an equipment piece's working state either by swapping between two sprites or by queuing
 * AnimationChange events on an EntityCommandBuffer for its entity. It also switches its
 * AnimationCycler and AudioEquipment to match. Awake caches those components, all of which may be
 * absent.
 */
using Unity.Collections;
using Unity.Entities;
using UnityEngine;

public class EquipmentView : MonoBehaviour
{
	public enum ProcessingState
	{
		None,
		Working,
		Starting,
		Stopping
	}

	public string offAnimation;
	public string onAnimation;

	public string startAnimation;
	public string stopAnimation;

	public bool useSprites;
	public Sprite offSprite;
	public Sprite onSprite;

	private SpriteRenderer _spriteRenderer;
	private AudioEquipment _eq;
	private ProcessingState _state;
	private AnimationCycler _cycler;

	private void Awake()
	{
		_spriteRenderer = GetComponent<SpriteRenderer>();
		_eq = GetComponent<AudioEquipment>();
		_cycler = GetComponent<AnimationCycler>();
	}

	private void Start()
	{
		if (_cycler != null)
		{
			// This applies any state set before Start ran.
			_cycler.CyclingEnabled = _state == ProcessingState.Working;
		}
	}

	public void SetProcessingState(EntityCommandBuffer ecb, ProcessingState state)
	{
	    if (useSprites)
	    {
	        // Any state other than None shows onSprite. The early return skips the cycler and
	        // audio updates in sprite mode.
	        _spriteRenderer.sprite = state != ProcessingState.None ? onSprite : offSprite;
	        _state = state;
	        return;
	    }

	    // Events are queued only on a state change. Starting or Stopping with an empty start or
	    // stop animation falls through to the plain case. For example, Stopping without
	    // stopAnimation is not None, so it sends onAnimation.
	    if (_state != state)
	    {
		    Entity entity = GameManager.AssetManager.GetEntity(gameObject);
		    if (state == ProcessingState.Starting && !string.IsNullOrEmpty(startAnimation))
			    GameEvent.Create(ecb, new AnimationChange
			    {
				    Entity = entity,
				    Flags = AnimationUpdateFlags.Animation | AnimationUpdateFlags.NoLoop,
				    Animation = onAnimation,
				    StartAnimation = startAnimation,
				    HorizontalFlip = false
			    });
		    else if (state == ProcessingState.Stopping && !string.IsNullOrEmpty(stopAnimation))
			    GameEvent.Create(ecb, new AnimationChange
			    {
				    Entity = entity,
				    Flags = AnimationUpdateFlags.Animation | AnimationUpdateFlags.NoLoop,
				    Animation = offAnimation,
				    StartAnimation = stopAnimation,
				    HorizontalFlip = false
			    });
		    else
			    GameEvent.Create(ecb, new AnimationChange
			    {
				    Entity = entity,
				    Flags = AnimationUpdateFlags.Animation,
				    Animation = state != ProcessingState.None ? onAnimation : offAnimation,
				    HorizontalFlip = false
			    });
	    }

        _state = state;

		if (_cycler != null)
		{
			// Cycling runs only in Working, so Starting and Stopping turn it off.
			_cycler.CyclingEnabled = state == ProcessingState.Working;
		}

		if (_eq != null)
		{
			// Audio is on for every state except None, including Stopping.
			_eq.ToggleAudio(state != ProcessingState.None);
		}
	}
}
