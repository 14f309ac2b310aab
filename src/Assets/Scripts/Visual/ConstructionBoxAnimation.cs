/*
 * Keeps a construction placeholder centred on the bounds of an ECS entity's room, and removes the
 * placeholder after a finishing animation. Initialize must run first with the entity and its
 * starting bounds. After that, Update reads RoomContent each frame and moves the object only when
 * the bounds change. FinishConstruction disables the collider and destroys the GameObject once the
 * finishing animation completes.
 */
using Spine.Unity;
using Unity.Entities;
using UnityEngine;
using Spine;

public class ConstructionBoxAnimation : MonoBehaviour
{
    private Entity _entity;
    private Bounds _bounds;

    public void Initialize(Entity entity, Bounds bounds)
    {
        _entity = entity;
        _bounds = bounds;
    }

    private void Update()
    {
        var entityManager = World.DefaultGameObjectInjectionWorld.EntityManager;
        // The update is skipped while the entity is gone or lacks RoomContent.
        if (!entityManager.Exists(_entity) || !entityManager.HasComponent<RoomContent>(_entity))
        {
            return;
        }

        var newBounds = entityManager.GetComponentData<RoomContent>(_entity).WorldBounds;
        if (!newBounds.Equals(_bounds))
        {
            _bounds = newBounds;
            // Z is forced to 0 so the placeholder stays on the 2D plane.
            transform.position = new Vector3(_bounds.center.x, _bounds.center.y, 0.0f);
        }
    }

    public void FinishConstruction()
    {
        var box = GetComponent<BoxCollider2D>();
        if (box != null)
        {
            box.enabled = false;
        }
        
        var skeleton = GetComponent<SkeletonAnimation>();
        
        TrackEntry entry = skeleton.state.SetAnimation(0, "Construction done", false);
        entry.Complete += delegate(TrackEntry entry) 
        { 
            Destroy(gameObject);
        };
    }
}
