/*
 * Contract for inventory items identified by a Guid Id.
 */
using System;

public interface IInventoryItem
{
	Guid Id { get; }
}
