/*
 * Per-category department data as a buffer element, plus DepartmentFormed and
 * DepartmentSizeChanged components that each carry a category and size.
 */
using Unity.Entities;

public struct Department : IBufferElementData
{
    public PotionCategory Category;
    public int Size;
    public float LastUpdateTime;
    public int NumPotionsStocked;
}

public struct DepartmentFormed : IComponentData
{
    public PotionCategory Category;
    public int Size;
}

public struct DepartmentSizeChanged : IComponentData
{
    public PotionCategory Category;
    public int Size;
}
