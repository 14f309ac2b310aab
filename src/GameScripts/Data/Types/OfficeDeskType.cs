/*
 * Desk flags Marketing (1) and Sales (2), which combine to 3; a zeroed value matches neither flag.
 */
using System;

[Flags]
public enum OfficeDeskType
{
	Marketing = 1,
	Sales = 2
}
