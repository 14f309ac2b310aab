using System.Collections.Generic;

// provides the container of LedgerFactionsData for a given faction.
public class LedgerFactionsList
{
	public string title; // title of the faction
	public string titleKey;
	public int reputation; // reputation value of the player in this faction
	public int endorsers; // how many npcs in this faction the player has endorsed, aka favored
	public List<LedgerFactionsData> vip; // people the player has interacted with in this faction
	
	/// <summary>
	/// vip starts empty. reputation and endorsers stay 0 until the caller sets them.
	/// </summary>
	public LedgerFactionsList(string title_, string titleKey_)
	{
		title = title_;
		titleKey = titleKey_;
		vip = new List<LedgerFactionsData>();
	}
}
