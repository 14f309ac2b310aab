/*
 * Task component holding the entrance a customer uses to enter the shop.
 */
using Unity.Entities;

public struct CustomerTaskEnterShop : IComponentData
{
    public House.Entrance Entrance;
}
