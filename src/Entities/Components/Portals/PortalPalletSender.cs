/*
 * ECS component with a portal id, a linked receiver entity and a per-frame flag for sent items.
 */
using Unity.Entities;

public struct PortalPalletSender : IComponentData
{
	public int PortalId;
	public Entity LinkedToReceiver;
	public bool SentItemsThisFrame;
}
