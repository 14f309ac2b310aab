/*
 * Sign component with a direction, a potion category and department or entry flags.
 */
using Unity.Entities;

public struct GuidanceSign : IComponentData
{
    public MoveDirection Direction;
    public PotionCategory Category;
    public bool IsDepartmentSign;
    public bool IsEntrySign;
}
