using System;
using Unity.Entities;
using UnityEngine;

public struct MarketingDesk : IComponentData
{
    /// <summary>
    /// Category to explicitly target!
    /// </summary>
    public PotionCategory TargetCategory;

    /// <summary>
    /// Alternatively, may be told to target a specific recipe!
    /// </summary>
    public Guid TargetRecipeId;

    /// <summary>
    /// true => Only allow Q&A Actions.
    /// false => Only allow custom-defined (e.g. Giveaway) actions.
    /// </summary>
    public bool OnlyAllowSpecialActions;
    
    /// <summary>
    /// Which category is used for desk customization.
    /// </summary>
    public OfficeDeskType DeskType;

    /// <summary>
    /// A managed class, not component data. It pairs a desk entity with the category or recipe it
    /// should target.
    /// </summary>
    public class SelectionData
    {
        public Unity.Entities.Entity DeskEntity;
        public PotionCategory TargetCategory;
        public Guid TargetRecipeId;
    }
}
