/*
 * ECS component linking product, strategy, campaign and VIP ids with a sales count, a trigger
 * threshold and a trigger time.
 */
using System;
using Unity.Collections;
using Unity.Entities;
using UnityEngine;

public struct LaunchMarketing : IComponentData
{
	public Guid ProductId;
	public Guid StrategyId;
	public Guid CampaignId;
	public Guid EndorsementVIPId;
	public int NumSales;
	public int NumSalesToTrigger;
	public float TriggerTime;
}
