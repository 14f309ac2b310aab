/*
 * Plain struct of three float tycoon-point bonuses: admin skill, perks and room content.
 */
using TMPro;
using Unity.Collections;
using Unity.Entities;
using UnityEngine;
using UnityEngine.UI;

public struct TycoonPointBonuses
{
	public float AdminSkill;
	public float Perks;
	public float RoomContent;
}
