/*
 * Bakes a portal pallet GameObject into an entity. Every pallet gets animation components, then
 * sender or receiver components chosen by `type`. Senders and receivers with equal `portalId` are
 * paired at runtime by UpdatePortalPalletLinks.
 */
using static Equipment;
using UnityEngine;
using Unity.Entities;
using Unity.Mathematics;


public class PortalPalletAuthoring : MonoBehaviour, IConvertGameObjectToEntity
{
    public string defaultAnimation;
    public string defaultAnimationSkin;

    /// <summary>
    /// Sender and Receiver are the only values handled. Any other value gets just the animation
    /// components.
    /// </summary>
    public PortalType type;
    /// <summary>
    /// Pairs this pallet with the portal of the opposite type that has the same id.
    /// </summary>
    public int portalId;
    
    public void Convert(Entity entity, EntityManager dstManager, GameObjectConversionSystem conversionSystem)
    {
        dstManager.AddComponentData(entity, new AnimationState()
        {
            Animation = defaultAnimation
        });
        
        dstManager.AddComponentData(entity, new AnimationSkin()
        {
            DefaultSkinName = defaultAnimationSkin,
            FixedSortingGroup = true
        });

        if (type == PortalType.Sender)
        {
            dstManager.AddComponentData(entity, new PortalPalletSender()
            {
                PortalId = portalId
            });
            
            // Senders join the machine connection and loading pallet setup as input-only pallets,
            // so their storage can be filled before ProcessPortalPallets empties it into the
            // receiver.
            dstManager.AddComponent<HasMachineConnections>(entity);
            dstManager.AddBuffer<ConnectedMachine>(entity);
            
            dstManager.AddComponent<LoadingPallet>(entity);
            dstManager.AddComponent<LoadingPallet.InputOnly>(entity);
        }
        else if (type == PortalType.Receiver)
        {
            dstManager.AddComponentData(entity, new PortalPalletReceiver()
            {
                PortalId = portalId
            });
            // Receivers get the Artifact tag and none of the connection components that senders
            // get.
            dstManager.AddComponent<Artifact>(entity);
        }
    }

    public enum PortalType
    {
        Sender,
        Receiver
    }
}
