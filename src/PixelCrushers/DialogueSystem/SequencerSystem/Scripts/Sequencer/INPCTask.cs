/*
 * Contract for NPC tasks that report a description string.
 */
using Unity.Collections;
using UnityEngine;
using Unity.Entities;
using Unity.Mathematics;


public interface INPCTask
{
	string GetDescription();
}
