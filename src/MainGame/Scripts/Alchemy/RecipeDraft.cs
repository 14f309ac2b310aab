/*
 * Mutable record of one potion recipe as it is assembled: the base product, ingredient list,
 * category, the three float stats with a potency breakdown, attribute and modifier lists, taste
 * and effect values.
 */
using System;
using System.Collections.Generic;
using Unity.Entities;
using UnityEngine;

public class RecipeDraft
{
    public Guid RecipeId;
    public Entity BaseProduct;
    public string BaseProductName;
    /// <summary>
    /// Each collection starts empty rather than null, so a fresh draft can be appended to directly.
    /// </summary>
    public List<InventoryUnit> Ingredients = new();
    public PotionCategory Category;
    public float Potency;
    public float Impurity;
    public float Toxicity;
    public bool Void;
    public List<PotionAttribute> FixedAttributes = new();
    public List<PotionAttribute> AllAttributes = new();
    public List<PotionAttribute> Modifiers = new();
    public Vector2Int Taste;
    public int NumStimulants;
    public int ChainStartIndex;
    public int ChainEndIndex;
    public PotionEffect MainEffect;
    public PotionEffect Element;
    public int NumActiveElement;
    public Dictionary<string, StatBreakdownTextEntry> PotencyBreakdownText = new();
}
