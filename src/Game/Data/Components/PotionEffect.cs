using System;

public enum PotionEffect
{
	/// <summary>
	/// None is 0, so an unset effect is None.
	/// </summary>
	None, //this will be mainly used for the trait icons
	Beast,
	Bone,
	Cat,
	Soul,
	Bitter,
	Catalyst,
	Impurity,
	Stimulant,
	Sweet,
	Tasty,
	Toxin,
	Unsavory,
	Void,
	Antitoxin,
	Fire,
	Water,
	Aether,
	Earth
}
