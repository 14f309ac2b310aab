using System;
using UnityEngine;

/// <summary>
/// Info about current Version/Build and Date.
/// BUILD_VERSION defines the current workspace version number
/// BUILD_DATE is the YYYY-mm-dd-hh:mm date.
/// </summary>
public static class VersionInfo
{
	/// <summary>
	/// const strings are inlined into callers at compile time, so rebuild dependents after changing
	/// them.
	/// </summary>
	public const string BUILD_VERSION = "1.0.6";
	public const string BUILD_DATE = "2024-09-13 11:16";
}
