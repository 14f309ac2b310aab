using System;
using Unity.Entities;

// Links an active prefab instance to a DB instance (set of attributes associated with that instance)
public struct PrefabInstanceId : IComponentData
{
	/// <summary>
	/// Defaults to 0 if the component is added without an explicit Id.
	/// </summary>
	public Int32 Id;
}
