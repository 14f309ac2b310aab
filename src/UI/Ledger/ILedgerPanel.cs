/// <summary>
/// A page is one screen; with two pages shown, MoveDirection(1) scrolls by 2, and UpdateElements()
/// without arguments recreates all elements.
/// </summary>
public interface ILedgerPanel
{
	/// <summary>
	/// Manager of the panel's list elements
	/// </summary>
	LedgerElementManager ElementManager { get; }
	/// <summary>
	/// Whether the panel has been initialized
	/// </summary>
	bool Initialized { get; }
	/// <summary>
	/// Whether the panel is visible
	/// </summary>
	bool IsVisible { get; }
	/// <summary>
	/// Number of pages this panel has to offer
	/// A page equals one screen with list elements
	/// </summary>
	int PageCount { get; }

	/// <summary>
	/// Gets called when the panel gets flipped in
	/// </summary>
	void Initialize();
	/// <summary>
	/// Updates the elements
	/// </summary>
	/// <param name="recreate">Whether all elements should be recreated or just updated.</param>
	void UpdateElements(bool recreate = true);

	/// <summary>
	/// Moves the panel list
	/// NOTE: The number will be doubled if 2 pages are displayed at the same time
	/// </summary>
	/// <param name="direction">Number of columns/rows to scroll</param>
	void MoveDirection(int direction);
}
