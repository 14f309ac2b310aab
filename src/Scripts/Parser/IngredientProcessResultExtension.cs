/// <summary>
/// Maps each of the four split results to the IngredientSplit of the same side; any other result
/// becomes IngredientSplit.None.
/// </summary>
public static class IngredientProcessResultExtension
{
    public static IngredientSplit ToSplit(this IngredientProcessResult result)
    {
        return result switch
        {
            IngredientProcessResult.SplitTop => IngredientSplit.Top,
            IngredientProcessResult.SplitBottom => IngredientSplit.Bottom,
            IngredientProcessResult.SplitLeft => IngredientSplit.Left,
            IngredientProcessResult.SplitRight => IngredientSplit.Right,
            _ => IngredientSplit.None
        };
    }
}
