using UnityEngine;
using System.Collections.Generic;

public class LedgerFactionsData
{
	public Sprite portrait; // which portrait the npc uses here
	public string title; // the name of the npc here
	public string description; // a long description of the npc here
	public int endorsements; // number of times the player has favored this an NPC
	public int tier; // what faction they belong to
	public bool seen; // if this npc has been seen by the player yet.
	
	/// <summary>
	/// The endorsement line is appended once, here in the constructor, on top of the given
	/// description.
	/// </summary>
	public LedgerFactionsData(Sprite portrait_, string title_, string description_, int tier_, int endorsements_, bool seen_)
	{
		portrait = portrait_;
		title = title_;
		description = description_;
		tier = tier_;
		endorsements = endorsements_;
		seen = seen_;
		// Reaching numFavorsNeeded marks an endorser. Otherwise the remainder is shown: with 3
		// needed and 1 endorsement, RequestsToDo is "2".
		if (endorsements >= GameManager.Config.vips.numFavorsNeeded)
		{
			description += "\n" + Localize.GetText("Ledger/Factions/VIPstatus/Endorser");
		}
		else
		{
			int requestsToDo = GameManager.Config.vips.numFavorsNeeded - endorsements;
			Dictionary<string, string> variables = new Dictionary<string, string>()
			{
				{ "RequestsToDo", requestsToDo.ToString() },
			};
			description += "\n" + Utils.ExpandVariables(Localize.GetText("Endorsement/RequestsToComplete"), variables);
		}
	}
}
