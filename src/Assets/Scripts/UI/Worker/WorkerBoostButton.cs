/*
 * Shows a worker's boost button as normal, unavailable or boosted, and while boosted fills an
 * overlay with the share of boost time left. Update picks the state again every frame from tycoon
 * points, the worker's boost count since rest and the boost time remaining, checked in that order.
 * SetState changes the widgets only when the state differs from the last one, except that the fill
 * is updated on every Boosted call.
 */
using Skill = Worker.Skill;
using UnityEngine;
using UnityEngine.UI;
using Canvas = UnityEngine.Canvas;
using Unity.Entities;

public class WorkerBoostButton : MonoBehaviour
{
	public enum BoostState
	{
		None,
		Normal,
		Unavailable,
		Boosted
	}
	
	public Button button;
	public Image buttonImage;
	public GameObject activeImage;
	public Image activeOverlay;

	/// <summary>
	/// Starts as None, so the first SetState call with any other state always applies its widgets.
	/// </summary>
	private BoostState _state;

	public Entity Worker { get; set; }
	public BoostState State { get { return _state; } }
	
	public void SetState(BoostState state, float fill)
	{
		// The fill is set before the same-state return so the overlay keeps shrinking each frame.
		if (state == BoostState.Boosted)
			activeOverlay.fillAmount = fill;

		if (state == _state)
			return;
		
		_state = state;
		if (state == BoostState.Normal)
		{
			activeImage.SetActive(false);	
			button.enabled =  true;
			buttonImage.enabled = true;
			button.interactable = true;
		}
		else if (state == BoostState.Unavailable)
		{
			activeImage.SetActive(false);	
			button.enabled =  true;
			buttonImage.enabled = true;
			button.interactable = false;
		}
		else if (state == BoostState.Boosted)
		{
			activeImage.SetActive(true);
			button.enabled =  false;
			buttonImage.enabled = false;
			// Called once each time the button enters Boosted, because repeated Boosted calls
			// return early.
			GameManager.Tutorial.SetBarkGraphicState("CB_18", 2);
		}
	}

	private void Update()
	{
		if (Worker == Entity.Null)
		{
			SetState(BoostState.Normal,0.0f);
			return;
		}

		var manager = World.DefaultGameObjectInjectionWorld.EntityManager;
		// Too few tycoon points makes the button unavailable unless a boost is already running,
		// which is still shown as Boosted.
		if (GameManager.Instance.GetGameState().TycoonPoints < GameManager.Config.workers.workerBoostTPCost
			&& !(manager.HasComponent<Worker.State>(Worker) && manager.GetComponentData<Worker.State>(Worker).BoostTimeRemaining > 0.0f))
		{
			SetState(BoostState.Unavailable, 0.0f);
			return;
		}

		if (!manager.HasComponent<Worker.State>(Worker))
		{
			SetState(BoostState.Normal, 0.0f);
			return;
		}

		var state = manager.GetComponentData<Worker.State>(Worker);
		
		// After the configured number of boosts since rest, the button is unavailable once the
		// current boost has ended.
		if (state.NumBoostsUsedAfterRest >= GameManager.Config.workers.workerNumBoostsBeforeRest && state.BoostTimeRemaining <= 0.0f)
		{
			SetState(BoostState.Unavailable, 0.0f);
			return;
		}

		if (state.BoostTimeRemaining <= 0.0f)
		{
			SetState(BoostState.Normal,0.0f);
			return;
		}

		// For example, a 2-hour boost at 60 seconds per game hour lasts 120; with 30 remaining,
		// the fill is 0.25.
		var fill = state.BoostTimeRemaining / (GameManager.Config.workers.workerBoostDurationHours * GameManager.Config.time.secondsPerGameHour);
		SetState(BoostState.Boosted, fill);
		
	}
}
