/*
 * Plain data carriers for the products ledger. LedgerProductsData holds one product's display
 * values, stats, sales figures and production and stock counts, which the row element and the
 * hover popup read. LedgerProductAttributes describes one attribute line. The long constructor
 * sets only identity, display and stat fields; sales, production, stock, owner index, potion and
 * creation time keep their defaults unless assigned directly.
 */
using System;
using System.Collections.Generic;
using DG.Tweening;
using Unity.Entities;
using Unity.Collections;
using UnityEngine;
using UnityEngine.Playables;
using TMPro;

using Button = UnityEngine.UI.Button;
using Image = UnityEngine.UI.Image;
using Toggle = UnityEngine.UI.Toggle;

public class LedgerProductsData {
    public Guid id;
    public int ownerIndex;
    public Sprite bottle;
    public string title;
    public PotionCategory department;
    public string description;
    public List<LedgerProductAttributes> attributes;
    public List<InventoryUnit> ingredients;
    public Potion potion;
    public string priceRange;
    public float price;
    public float container;
    public PriceSegment priceSegment;
    public float grade;
    public float potency;
    public float appeal;
    public float toxicity;
    public int salesToday;
    public int salesTotal;
    public int salesRevenue;
    public int salesMarket;
    public int unitsInProduction;
    public int unitsInStock;
    public float timeCreated;
    public LedgerProductsData() { }

    /// <summary>
    /// Ingredients default to null, and the hover then leaves out the recipe section.
    /// </summary>
    public LedgerProductsData(Guid id_, Sprite bottle_, string title_, PotionCategory department_, string priceRange_, float price_, float container_, PriceSegment priceSegment_, string description_, float grade_, float potency_, float appeal_, float toxicity_, List<LedgerProductAttributes> attributes_, List<InventoryUnit> ingredients_ = null) {
        id = id_;
        bottle = bottle_;
        title = title_;
        department = department_;
        priceRange = priceRange_;
        price = price_;
        container = container_;
        priceSegment = priceSegment_;
        description = description_;
        grade = grade_;
        potency = potency_;
        appeal = appeal_;
        toxicity = toxicity_;
        attributes = attributes_;
        ingredients = ingredients_;
    }
}

public class LedgerProductAttributes {
    public string tag;
    public string name;
    /// <summary>
    /// The sign of the weight picks the attribute's colour and is passed to the appeal lookup.
    /// </summary>
    public int weight;
    /// <summary>
    /// Compared with game time; a value of 0 or less marks an attribute with no time limit.
    /// </summary>
    public float endTime;

    public LedgerProductAttributes(string tag_, string name_, int weight_, float endTime_) {
        tag = tag_;
        name = name_;
        weight = weight_;
        endTime = endTime_;
    }
}
