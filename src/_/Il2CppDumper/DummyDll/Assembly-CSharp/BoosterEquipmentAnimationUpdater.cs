/*
 * Drives a booster object's on/off animation from ECS state each frame. Start finds the object's
 * entity once. Update then checks its connected machines and raises an AnimationChange event only
 * when the on/off result differs from the last one sent.
 */
using System;
using UnityEngine;
using Unity.Entities;
using Unity.Transforms;
using Spine;
using Spine.Unity;

public class BoosterEquipmentAnimationUpdater : MonoBehaviour
{
	private enum AnimationState
	{
		None = 0,
		Off = 1,
		On = 2
	}
	
	public string offAnimation;
	public string onAnimation;
	private SkeletonAnimation _skeleton;
	private Entity _entity;
	/// <summary>
	/// Starts as None, so the first Update that reaches the check always raises an event, because
	/// newState is Off or On.
	/// </summary>
	private AnimationState _state;
	
	private void Awake()
	{
		_skeleton = GetComponent<SkeletonAnimation>();
	}
	
	private void Start()
	{
		_entity = GameManager.AssetManager.GetEntity(gameObject);
	}
	
	private void Update()
	{
		EntityManager entityManager = World.DefaultGameObjectInjectionWorld.EntityManager;
		// Does nothing until the entity exists and carries a ConnectedMachine buffer.
		if (!entityManager.Exists(_entity) || !entityManager.HasComponent<ConnectedMachine>(_entity))
		{
			return;
		}
		
		AnimationState newState = AnimationState.Off;
		foreach (ConnectedMachine connected in entityManager.GetBuffer<ConnectedMachine>(_entity))
		{
			Entity machine = connected.Machine;
			// A machine counts as running when it is operating or processing and either needs no
			// operator or has one; the first match ends the loop.
			if (entityManager.HasComponent<MultiPhaseEquipment.Operating>(machine) || entityManager.HasComponent<Equipment.Processing>(machine))
			{
				if (!entityManager.HasComponent<Equipment.NeedsOperator>(machine) || entityManager.HasComponent<Equipment.HasOperator>(machine))
				{
					newState = AnimationState.On;
					break;
				}
			}
		}
		
		if (_state != newState)
		{
			GameEvent.Create(new AnimationChange
			{
				Entity = _entity,
				Flags = AnimationUpdateFlags.Animation,
				Animation = newState == AnimationState.On ? onAnimation : offAnimation
			}, true);
			_state = newState;
		}
	}
}
