/*
 * Contract for showing a worker trait at a given position and hiding it again.
 */
using UnityEngine;

public interface IHoverTraitOwner
{
	void ShowHoverTrait(WorkerTrait trait, Vector3 position);
	void HideHoverTrait();
}
