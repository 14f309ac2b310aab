/*
 * Copies the inspector values into a Whipper component at conversion. State and RemainingCooldown
 * are left at their defaults, None and zero.
 */
using Unity.Entities;
using Unity.Transforms;
using UnityEngine;

[RequireComponent(typeof(EntityPrefabId))]
public class WhipperAuthoring : MonoBehaviour, IConvertGameObjectToEntity
{
    /// <summary>
    /// The two radii are horizontal distances; the other values are durations or a speed bonus.
    /// </summary>
    public float wakeupRadius, hitRadius, moveSpeedBonus, moveSpeedBonusDuration, whipCooldown, workerCooldown, whipAnimationDuration, whipHitDelay;
    
    public void Convert(Entity entity, EntityManager dstManager, GameObjectConversionSystem conversionSystem)
    {
        dstManager.AddComponentData(entity, new Whipper
        {
            WakeupTriggerRadius = wakeupRadius, 
            HitTriggerRadius = hitRadius, 
            MoveSpeedBonus = moveSpeedBonus,
            MoveSpeedBonusDuration = moveSpeedBonusDuration,
            WhipCooldown = whipCooldown,
            WorkerCooldown = workerCooldown,
            WhipAnimationDuration = whipAnimationDuration,
            WhipHitDelay = whipHitDelay
        });
    }
}
