/*
 * Contract for assets that expose a StaticDataId and convert themselves into a database item of
 * type T, where T must be an IDatabaseItem.
 */
using System;
using static Database;

public interface IDatabaseAsset<T>
	where T : IDatabaseItem
{
	StaticDataId Id { get; }

	T Convert();
}
