/*
 * Defines the worker trait and trait-category enums, plus two dynamic-buffer element types: one
 * pairs a trait with its category, weight and two numeric values, the other records a trait with a
 * level.
 */
using Unity.Entities;

/// <summary>
/// Members are numbered by position, so inserting or reordering them changes the integers already
/// stored for existing values.
/// </summary>
public enum WorkerTrait
{
	None,

	Acclaimed,
	Administrator,
	Arcane_Insight,
	Connected,
	Constructor,
	Diligent,
	Dreamer,
	Enchanter,
	Endorser,
	Entrepreneur,
	Famous,
	Fear_Of_Ghosts,
	Fear_Of_Monsters,
	Fear_Of_Rats,
	Feeble,
	Fungi_Connoisseur,
	Haggler,
	Healer,
	Herbalist,
	Marketer,
	Mercenary,
	Optimizer,
	Organizer,
	Seer,
	Scholar,
	Spellbinder,
	Sprinter,
	Trader,
	Tough,
	Unmannerly,
	Welcoming,

	Hot_Pot,
	Resilient,
	Scrounger,
	Strong_Arm,

	Grinder,
	Pan_Handler,
	Preserver,

	Curing_Expert,
	Influencer,
	Gossiper,

	Potion_Whisperer,

	Magic_Touch,
	Guerilla,
	Go_Getter,

	Green_Thumb,
	Spore_Finger,
	Gardener,
	Strong_Back,
	Motivator,
	Charismatic,

	Contractor,
	Tyrant,
	Team_Spirit,
	Workhorse,

	Deep_Sleep,
	Diva,
	Cry_Baby,
	Cool,
	Tranquil,
	Zen,

	Forager,
	Hauler,
	Tag,
	Speed_Bottler,
}

public enum WorkerTraitCategory
{
	Alchemy,
	Machinery,
	Sales,
	Greasing,
	Administration,
	Innate,
	Common,
	Disabled,
	Gardening
}

[System.Serializable]
public struct WorkerTraitData : IBufferElementData
{
	public WorkerTrait Type;
	public WorkerTraitCategory Category;
	public float Weight;
	public float Value1;
	public float Value2;
}

public struct WorkerTraitEntry : IBufferElementData
{
	/// <summary>
	/// As a buffer element, an entity can hold several entries, and nothing here prevents two
	/// entries with the same Type.
	/// </summary>
	public WorkerTrait Type;
	public int Level;
}
