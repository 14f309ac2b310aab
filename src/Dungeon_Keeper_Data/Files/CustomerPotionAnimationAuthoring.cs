/*
 * Editor asset listing, for each potion recipe asset, the drink and walk-off animation names,
 * whether the customer disappears afterward, and a walk speed multiplier.
 */
using static Database;
using UnityEngine;

[System.Serializable]
public class CustomerPotionAnimationData
{
	public RecipeAsset potion;
	public string drinkAnimation;
	public string walkOffAnimation;
	public bool disappearAfterAnimation;
	public float walkSpeedMultiplier = 1;
}

[CreateAssetMenu(menuName = "PT/Customer Potion Animations")]
[System.Serializable]
public class CustomerPotionAnimationAuthoring : ScriptableObject
{
	public CustomerPotionAnimationData[] animations;
}
