/*
 * Contract for an overlay bound to a target entity through SetTarget, with setters for
 * availability and assignment, and click and hover callbacks that receive the overlay itself.
 */
using System;
using Unity.Entities;
using UnityEngine;

public interface IAssignmentOverlay
{
	Entity Target { get; }
	string Name { get; }

	bool IsAssigned { get; }

	void SetTarget(Entity target);
	void SetAvailable(bool available);
	void SetAssigned(bool assigned);

	Action<IAssignmentOverlay> OnClick { get; set; }
	Action<IAssignmentOverlay> OnMouseEnter { get; set; }
	Action<IAssignmentOverlay> OnMouseExit { get; set; }
}
