/*
 * Stat kinds used by stat modifiers, with None as 0. Members are numbered in order, so inserting
 * one shifts every later value, which matters wherever these values are stored as integers.
 */
using UnityEngine;

public enum StatType
{
	None,
	ArcanePower,
	RoomRating,
	Stamina,
	ActionPoints,
	Appeal,
	CrewCapacity,
	Marketing,
	HarvestCropSize,
	HarvestGrowthRate,
	StaminaBoost,
	Fame,
	TycoonPoints,
	XPGain,
	ResearchWorkloadDecrease,
	HarvestShroomsCropSize,
	HarvestHerbsCropSize,
	HarvestShroomsGrowthRate,
	HarvestHerbsGrowthRate,
	WorkloadDecrease,
	NumPurchaseRolls,
	MoveSpeed,
	MoodChange,
	Sales,
	RestStaminaRecoveryBonus,
	NumCustomersAdditionalBaseline,
	NumCustomers,
	EquipmentOutputBonusChance
}
