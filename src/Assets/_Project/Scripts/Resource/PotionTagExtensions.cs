/// <summary>
/// Classifies PotionTag values. IsHot accepts only Trend_Hot and Trend_RedHot. IsTasteTag and
/// IsPriceSlotTag test inclusive ranges of the enum's underlying values, so they depend on the
/// order in which those tags are declared; Price_Neutral is accepted separately. GetDemandRank maps
/// demand and trend tags to ranks, from 10 for Trend_Hot or Trend_Hyped down to 0 for any unlisted
/// tag.
/// </summary>
public static class PotionTagExtensions 
{
    /// <summary>
    /// Returns true if the tag is a hot tag, otherwise false;
    /// </summary>
    /// <param name="tag"></param>
    /// <returns></returns>
    public static bool IsHot(this PotionTag tag)
    {
        return tag == PotionTag.Trend_Hot || tag == PotionTag.Trend_RedHot;
    }

    public static bool IsTasteTag(this PotionTag tag)
    {
        return (tag >= PotionTag.Taste_Delicious && tag <= PotionTag.Taste_Garbage);
    }

    public static bool IsPriceSlotTag(this PotionTag tag)
    {
        return (tag >= PotionTag.Price_Blowout && tag <= PotionTag.Price_Absurd) || (tag == PotionTag.Price_Neutral);
    }

    public static int GetDemandRank(this PotionTag tag)
    {
        switch (tag)
        {
            case PotionTag.Demand_High:
                return 7;
            case PotionTag.Trend_Hot:
            case PotionTag.Trend_Hyped:
                return 10;
            case PotionTag.Demand_InDemand:
                return 5;
            case PotionTag.Demand_Low:
                return 3;
            case PotionTag.Trend_Trivial:
                return 1;
            default:
                return 0;
        }
    }
}
