/*
 * One wholesale ingredient order kept in an entity buffer, holding pricing, amounts and remaining
 * deliveries, from which the cancellation fee is derived.
 */
using System;
using Unity.Entities;
using UnityEngine;

public struct WholesaleOrder : IBufferElementData
{
	public Guid IngredientGroup;
	public bool FirstDeliveryPending;
	public InventoryUnit Unit;
	public bool IsRareIngredient;
	public int Amount;
	public WholesalePriceTier PriceTier;
	public WholesalePriceTier PreviousPriceTier;
	public int UnitPrice;
	public int MaxAmount;
	public int ModifiedAmount;
	public bool IsBatchOrder;
	public int NumDeliveriesRemaining;

	public int GetCancellationFee()
	{
		// UnitPrice 10, 4 deliveries left and a 25 percent fee give 10 * 4 * 0.25 = 10.
		return Mathf.RoundToInt(UnitPrice * NumDeliveriesRemaining * (GameManager.Config.economy.wholesaleCancellationFeePercentage / 100.0f));
	}

	/// <summary>
	/// Only unit, amount, unit price and remaining deliveries feed the hash; other fields leave it
	/// unchanged.
	/// </summary>
	public override int GetHashCode()
	{
		int hash = 37 * 31;
		hash = (hash ^ Unit.GetHashCode()) * 31;
		hash = (hash ^ Amount.GetHashCode()) * 31;
		hash = (hash ^ UnitPrice.GetHashCode()) * 31;
		hash = (hash ^ NumDeliveriesRemaining.GetHashCode());
		return hash;
	}
}
