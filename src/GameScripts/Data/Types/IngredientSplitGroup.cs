/// <summary>
/// Describes in what group an ingredient will be placed depending on its split type
/// </summary>
public enum IngredientSplitGroup
{
	/// <summary>
	/// None is 0, the default for ingredients that are not split.
	/// </summary>
	None,
	Horizontal, // Split Left/Right
	Vertical // Split Top/Down
}
