/// <summary>
/// Icon display states Normal, Hover and OnClick, with Normal as the zero default.
/// </summary>
public enum IngredientGroupIconState
{
	Normal,
	Hover,
	OnClick
}
