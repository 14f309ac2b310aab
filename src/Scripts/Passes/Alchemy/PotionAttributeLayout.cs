/*
 * Builds the attribute bubbles for a potion: old rows are destroyed, the attributes plus one entry
 * for the potion category are sorted by weight, and each gets a bubble laid out in rows that break
 * when the weight changes or the width would be exceeded. Each bubble then gets a tooltip chosen
 * by its tag, using appeal from GameManager.Config and, for rival tags, potion data from the
 * default ECS world, so Rival and RecipeId must be set before SetAttributes runs.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Unity.Entities;
using UnityEngine;
using static Equipment;

public class PotionAttributeLayout : MonoBehaviour
{
    public GameObject rowPrefab;
    public GameObject bubblePrefab;

    public float spacing;

    public Entity Rival;
    public Guid RecipeId;

    public void SetAttributes(IEnumerable<PotionAttribute> attributes, RecipeDraft recipe, PotionCategory category, bool addTasteScale = false)
    {
        var width = UIHelpers.GetRectTransformSize((RectTransform)transform).x;

        foreach (Transform t in transform)
        {
            // Bubbles go with their rows; Destroy takes effect at the end of the frame, so the old
            // children are still present while the new rows are added.
            foreach (Transform rt in t)
                Destroy(rt.gameObject);

            Destroy(t.gameObject);
        }

        var delayedAttributes = new List<PotionAttribute>(attributes);

        // Add an entry for the potion category
        if (category != PotionCategory.None)
            delayedAttributes.Add(new PotionAttribute { Tag = PotionTag.None, Weight = 0 });

        // Sort by weight, largest first
        delayedAttributes.Sort((PotionAttribute a, PotionAttribute b) =>
        {
            // Descending order puts the highest weights in the first rows; List.Sort is not
            // stable, so attributes of equal weight may change order.
            return b.Weight.CompareTo(a.Weight);
        });

        // Unless the first weight equals this value, the first attribute always opens a row.
        int currentWeight = -1000;
        float xs = 0.0f;
        Transform currentRow = null;
        foreach (var attribute in delayedAttributes)
        {
            var bubble = Instantiate(bubblePrefab).GetComponent<PotionAttributeBubble>();

            Vector2 ts;
            if (attribute.Tag == PotionTag.None)
            {
                ts = bubble.SetText(category.GetLocalizedName() + " <sprite name=" + category + ">", 0);
                var catTooltip = Localize.GetText($"PotionCategory/{category}/Tooltip");
                bubble.SetTooltip(Localize.FormatText($"PotionAttribute/PotionCategoryTooltip", catTooltip));
            }
            else
            {
                var key = Localize.GetText($"PotionAttribute/{attribute.Tag}");
                ts = bubble.SetText(key, attribute.Weight);
            }

            // Add a new row if we have a new weight or we're going to exceed the width of this
            // container
            if (attribute.Weight != currentWeight || xs + ts.x > width)
            {
                currentRow = Instantiate(rowPrefab).transform;
                currentRow.SetParent(transform, false);
                currentWeight = attribute.Weight;
                xs = ts.x + spacing;
            }
            else
            {
                xs += ts.x + spacing;
            }
            bubble.transform.SetParent(currentRow, false);

            // Tooltip
            int appeal = Mathf.Abs((int)GameManager.Config.GetPotionAppeal(attribute.Tag, recipe.Potency, attribute.Weight));
            if (attribute.Tag == PotionTag.Branding)
            {
                var branding = GameManager.Instance.GetGameState().Branding;
                var addValue = Localize.FormatText("Branding/AppealIncreased", appeal);
                bubble.SetTooltip(Localize.FormatText("PotionAttribute/Branding/Tooltip", Localize.GetText(branding.TitleKey.ToString()), addValue));
            }
            else if (attribute.Tag == PotionTag.Rivals_Rivaled)
            {
                if (Rival != Entity.Null)
                {
                    var manager = World.DefaultGameObjectInjectionWorld.EntityManager;
                    int rivalAppeal = (int)Potion.CalculateTotalAppeal(Rival, Entity.Null);
                    var rivalName = manager.GetComponentData<Potion>(Rival).Name;
                    bubble.SetTooltip(Localize.FormatText("PotionAttribute/Rivals_Rivaled/Tooltip", rivalName, rivalAppeal));
                }
                else if (RecipeId != Guid.Empty)
                {
                    int rivalAppeal = 0;
                    string rivalName = "";
                    var world = World.DefaultGameObjectInjectionWorld;
                    var superiorUpdateSystem = world.GetExistingSystem<UpdatePotionSuperiority>();
                    var superiorQuery = superiorUpdateSystem.superiorPotionsQuery;
                    var potionEntities = superiorQuery.ToEntityArray(Unity.Collections.Allocator.TempJob);
                    var potions = superiorQuery.ToComponentDataArray<Potion>(Unity.Collections.Allocator.TempJob);
                    // The first superior potion with the same category and base recipe is used;
                    // with no match the tooltip shows an empty name and appeal 0.
                    for (int i = 0; i < potionEntities.Length; ++i)
                    {
                        if (potions[i].Category == category && potions[i].BaseRecipeId == RecipeId)
                        {
                            var rival = potions[i];
                            rivalName = rival.Name.ToString();
                            rivalAppeal = (int)Potion.CalculateTotalAppeal(potionEntities[i], Entity.Null);
                            break;
                        }
                    }
                    // Both TempJob arrays have to be disposed here, after the loop, or they leak.
                    potionEntities.Dispose();
                    potions.Dispose();
                    bubble.SetTooltip(Localize.FormatText("PotionAttribute/Rivals_Rivaled/Tooltip", rivalName, rivalAppeal));
                }
            }
            else if (attribute.Tag != PotionTag.None)
            {
                string keyId = $"PotionAttribute/{attribute.Tag}/Tooltip";

                // Use a different variant for some tooltips
                if (attribute.Weight > 0 && Localize.ContainsKey(keyId + "/Positive"))
                    keyId += "/Positive";
                if (attribute.Weight < 0 && Localize.ContainsKey(keyId + "/Negative"))
                    keyId += "/Negative";

                // Demand tags are matched by enum name; their text gets an AppealEffect variable
                // chosen by the sign of the appeal, then expanded into the tooltip.
                if ((attribute.Tag.ToString() == "Demand_Low")
                        || (attribute.Tag.ToString() == "Demand_InDemand")
                        || (attribute.Tag.ToString() == "Demand_High"))
                {
                    var effects = new Dictionary<string, string>();
                    int signedAppeal = (int)GameManager.Config.GetPotionAppeal(attribute.Tag, recipe.Potency, attribute.Weight);
                    if (signedAppeal > 0)
                        effects.Add("AppealEffect", Localize.GetText("PotionAttribute/Demand/AppealIncrease", appeal));
                    else if (signedAppeal < 0)
                        effects.Add("AppealEffect", Localize.GetText("PotionAttribute/Demand/AppealDecrease", appeal));
                    else
                        effects.Add("AppealEffect", Localize.GetText("PotionAttribute/Demand/NoEffect", appeal));

                    bubble.SetTooltip(Utils.ExpandVariables(Localize.GetText(keyId), effects));
                }
                else  if (attribute.Tag == PotionTag.Recipe_Potency)
                {
                    // Uses the fixed base key, so the Positive/Negative variants are not applied
                    // here, and also passes the configured potency appeal cap.
                    var ttText = Localize.FormatText($"PotionAttribute/Recipe_Potency/Tooltip", appeal, GameManager.Config.alchemy.potencyTagAppealCap);
                    bubble.SetTooltip(ttText);
                }
                else
                {
                    var ttText = Localize.FormatText(keyId, appeal);
                    bubble.SetTooltip(ttText);
                }

            }

            // Add grid of tastes to the taste tooltip
            if (addTasteScale && attribute.Tag.IsTasteTag())
            {
                bubble.gameObject.AddComponent<TasteScaleTooltip>();
                var tt = bubble.GetComponent<Tooltip>();
                tt.useParentAnchor = true;
                tt.parentAnchor = new Vector2(0.5f, 0.0f);
            }
        }
    }

    /// <summary>
    /// Builds a 3x3 text grid of the nine localized taste names, bolding each entry whose text
    /// matches the localized name of tag.
    /// </summary>
    string TasteGrid(PotionTag tag)
    {
        var tagText = Localize.GetText($"PotionAttribute/{tag}");
        string[] grid = { Localize.GetText("PotionAttribute/Taste_Delicious")
            , Localize.GetText("PotionAttribute/Taste_Balanced")
            , Localize.GetText("PotionAttribute/Taste_Flavorful")
            , Localize.GetText("PotionAttribute/Taste_Fair")
            , Localize.GetText("PotionAttribute/Taste_Bland")
            , Localize.GetText("PotionAttribute/Taste_Aromatic")
            , Localize.GetText("PotionAttribute/Taste_Icky")
            , Localize.GetText("PotionAttribute/Taste_Garbage")
            , Localize.GetText("PotionAttribute/Taste_Foul") };
        for (int i = 0; i < grid.Length; ++i)
        {
            if (grid[i] == tagText)
            {
                grid[i] = $"<b>{tagText}</b>";
            }
        }
        var builder = new System.Text.StringBuilder();
        builder.Append(string.Format("\n\nTastes:"));
        builder.Append(string.Format("{0} | {1} | {2}\n", grid[0], grid[1], grid[2]));
        builder.Append(string.Format("{0} | {1} | {2}\n", grid[3], grid[4], grid[5]));
        builder.Append(string.Format("{0} | {1} | {2}", grid[6], grid[7], grid[8]));
        return builder.ToString();
    }
}
