/*
 * Pairs a customer entity with the cash register entity for its purchase.
 */
using Unity.Entities;

public struct CustomerTaskPurchase : IComponentData
{
    public Entity Customer;
    public Entity CashRegister;
}
