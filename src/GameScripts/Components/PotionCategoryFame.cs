/*
 * Buffer element storing a fame value for each PotionCategory.
 */
using Unity.Entities;

public struct PotionCategoryFame : IBufferElementData
{
	public PotionCategory Category;
	public float Fame;
}
