/*
 * Kinds of request items, from Ingredient to LoanPayment, with None as zero.
 */
using UnityEngine;

public enum RequestItemType
{
	None,	
	Ingredient,
	Potion,
	Artifact,
	ArtifactFinish,
	LoanPayment
}
