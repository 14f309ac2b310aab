/*
 * Gives each static data asset a persistent GUID, stored as a serialized string and created lazily
 * on first read, with equality based on that string.
 */
using System;
using UnityEngine;

[Serializable]
public struct StaticDataId : IEquatable<StaticDataId>
{
	[SerializeField] private string _guidString;
	public Guid Guid
	{
		get
		{
			// An empty string means no id yet. Reset stores a fresh GUID so later reads return the
			// same value, but only on the instance the getter runs on, since this is a struct.
			if (string.IsNullOrEmpty(_guidString))
			{
				Reset();
			}
			return new Guid(_guidString);
		}
	}

	public void Reset()
	{
		_guidString = System.Guid.NewGuid().ToString();
	}

	public bool Equals(StaticDataId other)
	{
		// Compares the stored strings, so two ids are equal only when their text matches exactly.
		return other._guidString == _guidString;
	}

	public override bool Equals(object other)
	{
		// Values of any other runtime type, including other boxed structs, never compare equal.
		if (other == null || GetType() != other.GetType())
		{
			return false;
		}
		var id = (StaticDataId) other;
		return id._guidString == _guidString;
	}

	public static bool operator ==(StaticDataId id1, StaticDataId id2)
	{
		return id1.Equals(id2);
	}

	public static bool operator !=(StaticDataId id1, StaticDataId id2)
	{
		return !id1.Equals(id2);
	}

	public override int GetHashCode()
	{
		return _guidString.GetHashCode();
	}
}

public class StaticDataAsset : ScriptableObject
{
	[SerializeField] private StaticDataId _staticDataId;

	public StaticDataId Id
	{
		get
		{
			// Touch Guid on the field itself so an empty id is assigned once and kept.
			var unused = _staticDataId.Guid;
			return _staticDataId;
		}
	}
}
