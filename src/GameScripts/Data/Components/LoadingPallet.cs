using Unity.Entities;

// A pallet beside machines that workers load their outputs onto.
public struct LoadingPallet : IComponentData
{
    // The pallet only takes items in (a portal's pallet).
    public struct InputOnly : IComponentData
    {
    }
}
