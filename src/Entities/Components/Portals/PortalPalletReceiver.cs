/*
 * ECS component with a portal id and a per-frame flag for received items.
 */
using Unity.Entities;

public struct PortalPalletReceiver : IComponentData
{
	public int PortalId;
	public bool ReceivedItemsThisFrame;
}
