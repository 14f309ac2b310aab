/*
 * Fills the hover popup for a ledger product with one rich-text block. The block has these
 * sections in order: type, department and price bracket; production and stock; potency, container
 * and grade; price and appeal; attributes with appeal changes, remaining time and global bonuses;
 * recipe ingredients with availability icons; and sales history. The three-argument Initialize
 * fills the text, forces a layout rebuild and then places the popup beside the anchor row. Global
 * bonuses are read from ECS entities found by a query owned by RecalculateRoomStats, plus the
 * Acclaimed worker trait total. Hide releases the Addressables instance.
 */
using UnityEngine;
using TMPro;
using System.Collections.Generic;
using System;
using System.Text;
using UnityEngine.UI;
using Unity.Collections;
using Unity.Entities;
using UnityEngine.AddressableAssets;

public class LedgerProductsHover : MonoBehaviour, IHideable {
    public TextMeshProUGUI title;

    public TextMeshProUGUI content;

    private Coroutine _layoutRoutine;
    /// <summary>
    /// TextMesh Pro colour tags: grey for labels and black for values.
    /// </summary>
    private const string _grey = "<#3a3938>";
    private const string _black = "<#282829>";

    public bool IsVisible {
        get;
        set;
    }

    /// <summary>
    /// The offset is added to the computed x position; the default is -4.
    /// </summary>
    public void Initialize(LedgerProductsData data, RectTransform anchorRT, float offset = -4) {
        Initialize(data);
        IsVisible = true;
        RectTransform rt = (RectTransform)transform;
        // The layout is rebuilt first so the rect's size reflects the new text before the position
        // is computed from it.
        LayoutRebuilder.ForceRebuildLayoutImmediate(rt);

        rt.anchoredPosition = UIHelpers.CalculateTooltipPosition(anchorRT, rt) + new Vector2(offset, 0f);
    }

    public void Initialize(LedgerProductsData data) {
        // Null data blanks both texts and skips everything else.
        if (data == null) {
            title.SetText("");
            content.SetText("");
            return;
        }
        title.SetText(data.title);

        // Opens the bold font used for section headings; each heading closes it with </font>.
        var monoTag = $"<font=\"{Localize.GetFontName("Default Bold")}\">";

        var builder = new StringBuilder();
        builder.Append(DoubleColumn(Localize.GetText("Ledger/Products/Type"), data.description));
        builder.Append(DoubleColumn(Localize.GetText("Ledger/Products/Department"), Localize.GetText("PotionCategory/" + data.department.ToString())));
        builder.Append(DoubleColumn(Localize.GetText("Ledger/Products/PriceBracket"), data.priceRange));

        if (data.unitsInProduction > 0) {
            builder.AppendFormat("{0}{1}{2} {3}{4} <sprite name=\"Crate\">\n", _grey, Localize.GetText("Ledger/Products/InProduction"), Localize.GetColon(), _black, data.unitsInProduction);
        } else {
            builder.AppendFormat("{0}{1}\n", _grey, Localize.GetText("Ledger/Products/OutOfProduction"));
        }
        
        if (data.unitsInStock > 0) {
            builder.AppendFormat("{0}{1}\n", _grey, Localize.GetText("Ledger/Products/InStock", data.unitsInStock));
        } else {
            builder.AppendFormat("{0}{1}\n", _grey, Localize.GetText("Ledger/Products/OutOfStock"));
        }

        builder.Append("\n");

        // The "0.#" format keeps at most one decimal, so 3.0 shows as "3" and 2.5 as "2.5".
        builder.Append(DoubleColumn(Localize.GetText("Ledger/Products/Potency"), data.potency.ToString("0.#")));
        builder.Append(DoubleColumn(Localize.GetText("Ledger/Products/Container"), data.container.ToString("0.#")));
        builder.Append(DoubleColumn(Localize.GetText("Ledger/Products/Grade"), data.grade.ToString("0.#")));

        builder.Append("\n");

        // The price is truncated to an int before it is formatted as credits.
        builder.Append(DoubleColumn(Localize.GetText("Ledger/Products/Price"), Localize.FormatCredits((int)data.price)));
        builder.Append(DoubleColumn(Localize.GetText("Ledger/Products/Appeal"), $"{Utils.RoundToInt(data.appeal)}{Localize.GetPercentSign()}"));

        if (data.attributes != null && data.attributes.Count > 0) {
            builder.AppendFormat("\n{0}{1}</font>\n", monoTag, Localize.GetText("Ledger/Products/Attributes"));
            for (int i = 0; i < data.attributes.Count; i++) {
                // Positive weight gets one colour, negative weight another, and zero stays grey.
                string color = _grey;
                if (data.attributes[i].weight > 0) {
                    color = "<#6f7849>";
                }
                if (data.attributes[i].weight < 0) {
                    color = "<#7a2b24>";
                }
                
                float currentTime = GameManager.Singletons.Get<GameTime>().Time;
                // Remaining time is the attribute's end time minus the current game time,
                // converted to WorldTime.
                WorldTime makeTimeFun = GameTime.GetWorldTime(data.attributes[i].endTime - currentTime);
                string attributeName;
                int somethingWithAppeal = 0;
                // The tag is parsed case-insensitively. A tag that is not a PotionTag leaves the
                // appeal at 0, so no percentage is shown.
                if (Enum.TryParse(data.attributes[i].tag, true, out PotionTag potionTag)) {
                    somethingWithAppeal = (int)GameManager.Config.GetPotionAppeal(potionTag, data.potency, data.attributes[i].weight);
                }

                if (somethingWithAppeal != 0) {
                    // The "+#;-#;0" format forces a sign, so 5 gives "+5" and -3 gives "-3".
                    attributeName = string.Format("{0} {1:+#;-#;0}{2}", data.attributes[i].name, somethingWithAppeal, Localize.GetPercentSign());
                } else {
                    attributeName = data.attributes[i].name;
                }
                
                // An end time above 0 marks a timed attribute; under one day shows hours,
                // otherwise whole days.
                if (data.attributes[i].endTime > 0) {
                    if (makeTimeFun.Day < 1) {
                        builder.AppendFormat("{0}{1} ({2})\n", color, attributeName, Localize.Pluralize((int)makeTimeFun.Hour, "hour"));
                    } else {
                        builder.AppendFormat("{0}{1} ({2})\n", color, attributeName, Localize.Pluralize((int)makeTimeFun.Day, "day"));
                    }
                } else {
                    builder.Append(color + attributeName + "\n");
                }
            }

            // Global bonuses are appended only when the product has at least one attribute.
            AddGlobalAppealBonuses(data, builder);
        }

        if (data.ingredients != null && data.ingredients.Count > 0) {
            builder.AppendFormat("\n{0}{1}{2}</font>{3}\n", _black, monoTag, Localize.GetText("Ledger/Products/Recipe"), "<line-height=125%>");

            // we need to get the latest data to properly highlight ingredients which are unable to perform a mix.
            LedgerIngredientsPanel ingredientsPanel = GameManager.UIManager.ledgerPanel.ingredientsPanel;
            ingredientsPanel.UpdateIngredientData();
            List<LedgerIngredientData> ingredientPanelData = ingredientsPanel.IngredientData;

            for (int i = 0; i < data.ingredients.Count; i++) {
                string icon = null;

                // does this ingredient in the recipe have sufficient quantity to create a mix.
                Ingredient ingredient = data.ingredients[i].ToIngredient();
                int ingredientIndex = -1;
                // Linear search by Equals; with no match the index stays -1 and the line gets no
                // icon.
                for (int j = 0; j < ingredientPanelData.Count; j++) {
                    if (ingredientPanelData[j].ingredient.Equals(ingredient)) {
                        ingredientIndex = j;
                        break;
                    }
                }

                if (ingredientIndex != -1) {
                    LedgerIngredientData ingredientData = ingredientPanelData[ingredientIndex];
                    // Not produced gives a cross; produced with amount above 0 gives a check;
                    // produced with none left gives a warning.
                    if (!ingredientData.isProduced) {
                        icon = "<sprite name=\"RedCross\">";
                    } else if (ingredientData.amount > 0) {
                        icon = "<sprite name=\"GreenCheckmark\">";
                    } else {
                        icon = "<sprite name=\"YellowWarning\">";
                    }
                }

                if (icon != null) {
                    // The icon is drawn at -22 to the left of the text start, then <pos=0> puts
                    // the description back at the margin.
                    builder.Append($"<pos=-22><color=#ffffff>{icon}<pos=0>{_grey}{data.ingredients[i].GetDescription(true)}\n");
                } else {
                    builder.Append(_grey + data.ingredients[i].GetDescription(true) + "\n");
                }
            }

            builder.Append("</line-height>");
        }
        
        // History uses the localized texts with today's sales, total sold, revenue and days on the
        // market as arguments.
        builder.AppendFormat("\n{0}{1}{2}</font>\n", _black, monoTag, Localize.GetText("Ledger/Products/History"));
        builder.AppendFormat("{0}{1}\n", _black, Localize.GetText("Ledger/Products/SalesToday", data.salesToday));
        builder.AppendFormat("{0}{1}\n", _black, Localize.GetText("Ledger/Products/TotalSold", data.salesTotal));
        builder.AppendFormat("{0}{1}\n", _black, Localize.GetText("Ledger/Products/TotalRevenue", data.salesRevenue));
        builder.AppendFormat("{0}{1}\n", _black, Localize.GetText("Ledger/Products/DaysOnTheMarket", data.salesMarket));

        content.text = builder.ToString();
    }

    /// <summary>
    /// Lists every Appeal modifier in each global modifier buffer that fits this potion. A modifier
    /// fits when its recipe is Guid.Empty or matches the potion's base recipe, and its category is
    /// None or matches the potion's category. Each modifier's label comes from the
    /// "&lt;AssetId&gt;/Name" key of its entity's MonoPrefab.
    /// </summary>
    void AddGlobalAppealBonuses(LedgerProductsData data, StringBuilder builder) {
        var _entityManager = World.DefaultGameObjectInjectionWorld.EntityManager;
        Entity entity = Inventory.Database.GetUnit(data.id).entity;
        Potion potion = _entityManager.GetComponentData<Potion>(entity);

        EntityQuery query = World.DefaultGameObjectInjectionWorld.GetExistingSystem<RecalculateRoomStats>().globalContentStatModifierQuery;
        // The entity array is allocated with Allocator.Temp, a short-lived allocation.
        NativeArray<Entity> statModEntities = query.ToEntityArray(Allocator.Temp);
        foreach (Entity statModEntity in statModEntities) {
            DynamicBuffer<RoomContent.GlobalStatModifier> buffer = _entityManager.GetBuffer<RoomContent.GlobalStatModifier>(statModEntity);
            foreach (RoomContent.GlobalStatModifier statMod in buffer) {
                if (statMod.Stat == StatType.Appeal &&
                    (statMod.BaseRecipeId == Guid.Empty || statMod.BaseRecipeId == potion.BaseRecipeId) &&
                    (statMod.Category == PotionCategory.None || statMod.Category == potion.Category)
                    ) {
                    string key;
                    MonoPrefab prefab = _entityManager.GetComponentData<MonoPrefab>(statModEntity);
                    key = prefab.AssetId.ToString();
                    builder.AppendFormat("<color=#6f7849>{0} {1:+#;-#;0}{2}\n", Localize.GetText($"{key}/Name"), (int)statMod.Value, Localize.GetPercentSign());
                }
            }
        }

        // Only the first total is used; the second out value is discarded, and the line is added
        // only when the total is positive.
        WorkerTraits.GetTotalValues(WorkerTrait.Acclaimed, out float acclaimed, out float _);
        if (acclaimed > 0) {
            builder.AppendFormat("<color=#6f7849>{0} {1:+#;-#;0}{2}\n", Localize.GetText("Trait/Acclaimed/Name"), (int)acclaimed, Localize.GetPercentSign());
        }
    }

    /// <summary>
    /// Produces one "label: value" line with a grey label and a black value.
    /// </summary>
    string DoubleColumn(string text1, string text2) {
        return _grey + text1 + ": <#282829>" + text2 + "\n";
    }

    /// <summary>
    /// Releases the Addressables instance, which removes this popup object.
    /// </summary>
    public void Hide() {
        Addressables.ReleaseInstance(gameObject);
    }
}
