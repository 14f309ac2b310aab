/*
 * Holds a bottle's part costs, quality, layering flag and four sprite paths, and works out its
 * quality by looking up each sprite path's part in the bottle library from the UI's bottle icon
 * manager.
 */
using Unity.Collections;
using Unity.Entities;
using Unity.Properties;
using UnityEngine;

public struct Bottle : IComponentData
{
	public float BottleCost;

	public float CapCost;

	public float TrinketCost;

	public float Quality;

	public bool BodyOnTop;

	/// <summary>
	/// Sprite paths are the keys that CalculateQuality passes to the bottle library.
	/// </summary>
	[DontCreateProperty]
	public FixedString512 BodySprite;

	[DontCreateProperty]
	public FixedString512 NeckSprite;

	[DontCreateProperty]
	public FixedString512 CapSprite;

	[DontCreateProperty]
	public FixedString512 DecalSprite;

	/// <summary>
	/// Quality is the body's base quality plus the decal's (only when a decal is set) plus the
	/// cap's, multiplied by the cap's quality modifier and rounded to one decimal; for example body
	/// 2.0, decal 0.5, cap 1.0 and modifier 1.25 give 4.375, then 43.75, rounded to 44, so 4.4.
	/// </summary>
	public float CalculateQuality()
	{
		BottleLibrary bottleLibrary = GameManager.UIManager.bottleIconManager.BottleLibrary;
		BottleData.BottleAlchemyDataEntry partForSpritePath = bottleLibrary.GetPartForSpritePath(BodySprite.ToString());
		BottleData.BottleAlchemyDataEntry partForSpritePath2 = bottleLibrary.GetPartForSpritePath(NeckSprite.ToString());
		BottleData.BottleAlchemyDataEntry partForSpritePath3 = bottleLibrary.GetPartForSpritePath(CapSprite.ToString());
		float num = partForSpritePath.BaseQuality;
		if (!DecalSprite.IsEmpty)
		{
			BottleData.BottleAlchemyDataEntry partForSpritePath4 = bottleLibrary.GetPartForSpritePath(DecalSprite.ToString());
			num += partForSpritePath4.BaseQuality;
		}
		num += partForSpritePath3.BaseQuality;
		num *= partForSpritePath3.QualityModifier;
		return Utils.RoundToInt(num * 10f) / 10f;
	}
}
