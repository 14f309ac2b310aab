using UnityEngine;

/// <summary>
/// Describes the availability state of a research solution
/// </summary>
public enum ResearchState
{
	/// <summary>
	/// None is 0 and comes first, so default values mean no state set.
	/// </summary>
	None,
	/// <summary>
	/// State is available.
	/// </summary>
	Available,
	/// <summary>
	/// State is completed.
	/// </summary>
	Completed,
	/// <summary>
	/// State is ongoing.
	/// </summary>
	Ongoing,
	/// <summary>
	/// State is unavailable.
	/// </summary>
	Unavailable
}
