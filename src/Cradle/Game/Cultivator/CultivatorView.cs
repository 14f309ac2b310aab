/*
 * Drives the Spine animation of a cultivator's view from its entity's multi-phase equipment state.
 * Each frame it resolves the entity once and compares the item id, phase and operator presence
 * with cached copies. Only when one of them changes does it replace the animation on track 0.
 */
using System;
using Spine.Unity;
using Unity.Entities;
using UnityEngine;
using UnityEngine.Assertions;

public class CultivatorView : MonoBehaviour
{
    Entity _entity;
    Guid _itemId;
    int _currentPhase;
    bool _operating;

    void Update()
    {
        if (_entity == Entity.Null)
        {
            _entity = GameManager.AssetManager.GetEntity(gameObject);

            if (_entity == Entity.Null)
            {
                return;
            }
        }

        var entityManager = World.DefaultGameObjectInjectionWorld.EntityManager;
        
        if (!entityManager.HasComponent<MultiPhaseEquipment>(_entity))
        {
            return;
        }
        
        var mpe = entityManager.GetComponentData<MultiPhaseEquipment>(_entity);
        var operatorHere = entityManager.HasComponent<MultiPhaseEquipment.Operating>(_entity);

        // The cached values keep animations from restarting every frame while nothing has changed.
        if (mpe.ItemId == _itemId && mpe.Phase == _currentPhase && operatorHere == _operating)
        {
            return;
        }

        _itemId = mpe.ItemId;
        _currentPhase = mpe.Phase;
        _operating = operatorHere;

        var skeletonAnimation = GetComponent<SkeletonAnimation>();
        var animationState = skeletonAnimation.AnimationState;

        if (!entityManager.HasComponent<MultiPhaseEquipment.Operating>(_entity))
        {
            animationState.SetAnimation(0, "Off", true);

            return;
        }

        var plantData = Database.GetItem<Database.Ingredient>(_itemId);
        var loopBase = plantData.IngredientName;
        
        // Phase 0 loops "<name> Grow State 1". A later phase, for example 2, plays "<name> Grow
        // State 3" once and then loops "<name> Idle 3", since the animation names are one-based.
        if (_currentPhase == 0)
        {
            animationState.SetAnimation(0, $"{loopBase} Grow State 1", true);
        }
        else
        {
            animationState.SetAnimation(0, $"{loopBase} Grow State {_currentPhase + 1}", false);
            animationState.AddAnimation(0, $"{loopBase} Idle {_currentPhase + 1}", true, 0.0f);
        }
    }
}
