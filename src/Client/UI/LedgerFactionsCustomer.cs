/*
 * Holds one customer group's title, its customer counts by kind, popup lines and potion demands.
 */
using System.Collections.Generic;

public class LedgerFactionsCustomer
{
	public string title;
	public float potentialCustomers;
	public float bulkCustomers;
	public float regularCustomers;
	public float premiumCustomers;
	public List<string> popup;
	public List<ProductDemand> potionDemands;
}
