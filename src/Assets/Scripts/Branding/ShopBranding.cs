using Unity.Collections;
using Unity.Entities;
using Unity.Properties;
using UnityEngine;

public struct ShopBranding
{
    // We are storing localization table keys instead of text. This is so things such as the current date can be added dynamically.
    [DontCreateProperty] public FixedString128 TitleKey;
    [DontCreateProperty] public FixedString128 AppealBonusKey;

    public float Timestamp;
    public PriceSegment PriceRange;
    public PotionCategory Category;
    public float AppealBonus;

    /// <summary>
    /// Needs a positive Timestamp. A segment or category left at None never matches, so either
    /// field alone can match.
    /// </summary>
    public bool Matches(PriceSegment priceRange, PotionCategory category)
    {
        return Timestamp > 0 &&
                ((PriceRange != PriceSegment.None && priceRange == PriceRange) ||
                 (Category != PotionCategory.None && category == Category));
    }
}
