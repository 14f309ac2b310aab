/*
 * Plain data holders for the ingredients ledger. LedgerIngredientData carries what one list row
 * and its hover popup show, and the three small classes pair a Guid with an amount or a potion
 * name, or an inventory unit with a potion.
 */
using System;
using System.Collections.Generic;

public class LedgerIngredientData
{
    public Ingredient ingredient;
    public string ingredientName;
    public string ingredientGroup;
    public int price;
    public int amount;
    public int seeds;
    public int planted;
    public bool isProduced;

    /// <summary>
    /// These lists start empty rather than null, so the row and popup code can read Count directly.
    /// </summary>
    public List<string> potions = new List<string>();
    public List<int> orders = new List<int>();
    public List<int> crops = new List<int>();

    /// <summary>
    /// Gives an empty name, so the hover popup's IndexOf finds no bracket and bolds an empty title.
    /// </summary>
    public LedgerIngredientData()
    {
        this.ingredientName = "";
        this.amount = 0;
        this.planted = 0;
    }

    /// <summary>
    /// Leaves price, seeds, ingredientGroup and isProduced at their defaults; callers set them
    /// afterwards.
    /// </summary>
    public LedgerIngredientData(Ingredient ingredient_, string ingredientName_, int amount_, int planted_)
    {
        this.ingredient = ingredient_;
        this.ingredientName = ingredientName_;
        this.amount = amount_;
        this.planted = planted_;
    }
}

public class LedgerIngredientAmount
{
    public Guid id;
    public int amount;

    public LedgerIngredientAmount(Guid id_, int amount_)
    {
        this.id = id_;
        this.amount = amount_;
    }
}

public class LedgerIngredientPotion
{
    public Guid id;
    public string potion;

    public LedgerIngredientPotion(Guid id_, string potion_)
    {
        this.id = id_;
        this.potion = potion_;
    }
}

public class LedgerIngredientUsed
{
    public InventoryUnit unit;
    public Potion potion;

    public LedgerIngredientUsed(InventoryUnit unit_, Potion potion_)
    {
        this.unit = unit_;
        this.potion = potion_;
    }
}
