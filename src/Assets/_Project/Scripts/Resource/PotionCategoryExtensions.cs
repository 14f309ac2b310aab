
/// <summary>
/// Turns a PotionCategory into UI text: its localized name from the "PotionCategory/" key, a
/// rich-text sprite tag named after the enum value, or the name and tag joined by a space.
/// </summary>
public static class PotionCategoryExtensions 
{
    public static string GetLocalizedName(this PotionCategory category)
	{
        return Localize.GetText("PotionCategory/" + category.ToString());
	}

    public static string GetIconText(this PotionCategory category)
    {
        return "<sprite name=\"" + category.ToString() + "\">";
    }

    public static string GetLocalizedNameWithIcon(this PotionCategory category)
    {
        string key = category.ToString();
        string text = "<sprite name=\"" + key + "\">";
        return Localize.GetText("PotionCategory/" + key) + " " + text;
    }
}
