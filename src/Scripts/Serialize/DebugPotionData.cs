/*
 * Plain serializable containers for debug potion data: a DebugPotionSaveData holds potions, each
 * with price, potency, toxicity, fixed attributes and ingredients that record their process
 * results and alchemy slot.
 */
using System;
using System.IO.Compression;
using Unity.Collections;
using Unity.Entities;
using UnityEngine;

[Serializable]
public class DebugIngredientData
{
    public string IngredientName;
    public IngredientProcessResult[] Processes;
    public int AlchemySlotId;
}

[Serializable]
public class DebugPotionData
{
    public string Name;    
    public string BaseRecipeName;
    public PotionCategory Category;
    
    public int Price;
    public int PricePoint;
    public PriceSegment PriceRange;
    
    public float Potency;
    public float Toxicity;
    
    public DebugIngredientData[] Ingredients;
    
    public PotionAttribute[] FixedAttributes;
}

[Serializable]
public class DebugPotionSaveData
{
    public DebugPotionData[] Potions; 
}
