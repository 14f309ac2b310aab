/*
 * ECS component linking an entity to a player both by index and by Entity.
 */
using Unity.Collections;
using Unity.Entities;
using UnityEngine;

public struct Owner : IComponentData
{
    public int PlayerIndex;
	public Entity Player;
}
