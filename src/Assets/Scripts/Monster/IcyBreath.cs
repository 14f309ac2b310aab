/*
 * Keeps a breath particle effect on the parent skeleton's "Mouth" bone and lets it emit only while
 * it stands outside every room and the game is unpaused. If the bone can't be found, the object
 * destroys itself on its first Update.
 */
using Spine.Unity;
using Unity.Entities;
using UnityEngine;

public class IcyBreath : MonoBehaviour
{
    private EntityManager _manager;
    private RoomGraph _graph;
    private ParticleSystem _particles;
    private Spine.Bone _bone;
    
    private void Awake()
    {
        _manager = World.DefaultGameObjectInjectionWorld.EntityManager;
        _graph = World.DefaultGameObjectInjectionWorld.GetExistingSystem<RoomGraph>();
        _particles = GetComponent<ParticleSystem>();

        var skeleton = transform.parent.GetComponent<SkeletonAnimation>();
        _bone = skeleton.Skeleton.FindBone("Mouth");
    }

    private void Update()
    {
        if (_bone == null)
        {
            Destroy(gameObject);
            return;
        }
        
        var gameTime = GameManager.Singletons.Get<GameTime>();
        
        var p = House.WorldToTile(transform.position);
        var roomEntity = House.RoomAtTilePosition(p, _graph.Rooms);

        // Pause is checked first, so a paused game freezes the particles even inside a room. The
        // effect resumes through the Play branch only once the game is unpaused and no room lies
        // under it.
        if (gameTime.IsPaused && _particles.isPlaying) 
            _particles.Pause();
        else if (roomEntity != Entity.Null && _particles.isPlaying)
            _particles.Stop();
        else if (roomEntity == Entity.Null && !gameTime.IsPaused && !_particles.isPlaying)
            _particles.Play();

        // Skeleton-space bone position is written as the local position, and only while emitting.
        if (_particles.isPlaying)
            transform.localPosition = _bone.GetSkeletonSpacePosition();
    }
}
