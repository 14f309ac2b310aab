/*
 * Data for a customer's visit to a sales booth, plus an empty Started tag component.
 */
using Unity.Entities;

public struct CustomerActionVisitSalesBooth : IComponentData
{
    public struct Started : IComponentData
    {
    }

    public Entity Booth;
    public float AnimationTime;
    public int Position;
    public int NumCustomers;
    public bool BoothHasOperator;
}
