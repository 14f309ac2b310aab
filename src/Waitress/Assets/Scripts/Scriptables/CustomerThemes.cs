/*
 * Declares serializable customer theme data and a ScriptableObject, created from the PT/Customer
 * Themes menu, that stores a list of these themes for editing in the Unity inspector.
 */
using System.Collections.Generic;
using UnityEngine;

[System.Serializable]
public class CustomerTheme
{
    public string SkinMatch;
    public List<string> SkinPrefixes;
    public List<string> SkinSuffixes;
    public List<string> AnimationPrefixes;

    [Tooltip("0 is interpreted as 1, otherwise use a multiplier (1 = default speed)")]
    public float EnterShopMoveSpeed;
    [HelpBox("Use + to append an animation to EnterShop or prepend to ExitShop, example: \"Broom Fly 1+Broom Dismount 1\" or \"Broom Mount 1+Broom Fly 1\"")]
    public List<string> EnterShopAnimation;

    [Tooltip("0 is interpreted as 1, otherwise use a multiplier (1 = default speed)")]
    public float ExitShopMoveSpeed;
    public List<string> ExitShopAnimation;

}

[CreateAssetMenu(menuName = "PT/Customer Themes")]
public class CustomerThemeAsset : ScriptableObject
{
    [HelpBox("Remember leading/trailing spaces when appropriate")]
    public List<CustomerTheme> themeOverrides;
}
