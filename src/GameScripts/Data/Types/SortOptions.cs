/// <summary>
/// Sort choices by name or by date, ascending or descending, with None as zero.
/// </summary>
public enum SortOptions
{
	None,
	NameAscending,
	NameDescending,
	DateAscending,
	DateDescending
}
