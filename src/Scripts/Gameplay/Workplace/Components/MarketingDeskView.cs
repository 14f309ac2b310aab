/*
 * Keeps the desk's Spine screen animation in step with its entity. Each frame it resolves the
 * entity if needed and compares its phase and its Operating and HasOperator tags with cached
 * values. Only when one of them changes does it set track 0 to the looping off animation or to a
 * random looping on animation.
 */
using UnityEngine;
using Unity.Entities;

public class MarketingDeskView : MonoBehaviour
{
    public string offAnimation;
    public string[] onAnimations;
    
    Entity _entity;
    bool _operating;
    bool _hasOperator;
    int _currentPhase;
    
    private void Update()
    {
        // Until the asset manager maps this GameObject to an entity, the lookup is retried every
        // frame.
        if (_entity == Entity.Null)
        {
            _entity = GameManager.AssetManager.GetEntity(gameObject);
            if (_entity == Entity.Null)
                return;
        }

        var entityManager = World.DefaultGameObjectInjectionWorld.EntityManager;
        if (!entityManager.HasComponent<MultiPhaseEquipment>(_entity) || GetComponent<Spine.Unity.SkeletonAnimation>() == null)
            return;

        var equipment = entityManager.GetComponentData<MultiPhaseEquipment>(_entity);
        bool operating = entityManager.HasComponent<MultiPhaseEquipment.Operating>(_entity);
        bool hasOperator = entityManager.HasComponent<Equipment.HasOperator>(_entity);       
        // Returning here when nothing has changed stops the looping animation from restarting
        // every frame.
        if (equipment.Phase == _currentPhase && operating == _operating && _hasOperator == hasOperator)
            return;
        
        _currentPhase = equipment.Phase;
        _operating = operating;
        _hasOperator = hasOperator;
        var anim = GetComponent<Spine.Unity.SkeletonAnimation>().AnimationState;
        
        // If we're not operating the desk then turn the screen off
        if (!operating || !_hasOperator)
        {
            anim.SetAnimation(0, offAnimation, loop: true);
            return;
        }
        
        // Pick a random screensaver animation
        anim.SetAnimation(0, onAnimations[Random.Range(0, onAnimations.Length)], loop: true);
    }
}
