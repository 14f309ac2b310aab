/*
 * Floating info panel for a customer entity. UpdatePosition places it beside the customer's
 * collider, on whichever side faces the screen centre. UpdateContents rebuilds a rich-text
 * description when NeedsUpdate is set or the customer state changed this frame. The description
 * covers the title, activity and mood, wanted potions, preferred price, budget, stamina and
 * purchases, and a timed reaction bubble is then shown. Show and Hide also adjust tutorial steps
 * TB_01.8 and TB_01.14.
 */
using Unity.Entities;
using System.Text;
using UnityEngine;
using UnityEngine.UI;
using TMPro;

public class CustomerPanel : EntityUIPanel
{
    public TextMeshProUGUI text;

    public RectTransform reactionContainer;
    public TextMeshProUGUI reactionText;

    PolygonCollider2D _collider;

    public override void Show(Entity owner, GameObject targetObject, Transform parent)
    {
        base.Show(owner, targetObject, parent);

        // UpdatePosition reads this collider, so Show must run before any positioning.
        _collider = targetObject.GetComponentInChildren<PolygonCollider2D>();

        GameManager.Tutorial.EnableNextButton("TB_01.8");
        GameManager.Tutorial.EnableNextButton("TB_01.14");
        GameManager.Tutorial.SetBarkGraphicState("TB_01.8", 1);
        GameManager.Tutorial.SetBarkGraphicState("TB_01.14", 1);
    }

    public override void Hide()
    {
        GameManager.Tutorial.SetBarkGraphicState("TB_01.8", 1);
        GameManager.Tutorial.SetBarkGraphicState("TB_01.14", 1);
        base.Hide();
    }

    /// <summary>
    /// A first projection of a point 0.75 above the collider centre decides the side. In the left
    /// half of the screen the pivot becomes bottom-left and the anchor shifts 0.8 right, so the
    /// panel grows rightward; otherwise the pivot is bottom-right and the shift goes left. The null
    /// camera in the final conversion is the form Unity uses for screen-space overlay canvases.
    /// </summary>
    public override void UpdatePosition()
    {
        Bounds bounds = _collider.bounds;
        Vector3 worldPivot = new Vector3(bounds.center.x, bounds.center.y, 0.0f);
        Vector3 worldPos = worldPivot + new Vector3(0.0f, 0.75f, 0.0f);

        RectTransform rect = transform as RectTransform;
        Vector2 screenPos = RectTransformUtility.WorldToScreenPoint(Camera.main, worldPos);
        if (screenPos.x < Screen.width / 2.0f)
        {
            rect.pivot = Vector2.zero;
            worldPos = worldPivot + new Vector3(0.8f, 0.75f, 0.0f);
        }
        else
        {
            rect.pivot = new Vector2(1.0f, 0.0f);
            worldPos = worldPivot + new Vector3(-0.8f, 0.75f, 0.0f);
        }
        screenPos = RectTransformUtility.WorldToScreenPoint(Camera.main, worldPos);
        Vector2 localPos;
        RectTransformUtility.ScreenPointToLocalPointInRectangle(transform.parent as RectTransform,
            screenPos, null, out localPos);

        rect.anchoredPosition = localPos;
    }

    public override void UpdateContents(EntityManager manager)
    {
		// A state change flagged this frame forces a rebuild even when nothing else requested one.
		if (!NeedsUpdate && manager.GetComponentData<Customer.State>(Entity).ChangedThisFrame)
		{
			NeedsUpdate = true;
		}

		if (NeedsUpdate)
        {
            StringBuilder builder = new StringBuilder();

            Customer.State customerStateComponent = manager.GetComponentData<Customer.State>(Entity);
            NPC.Stamina staminaCompoment = manager.GetComponentData<NPC.Stamina>(Entity);

            Database.CustomerGroup customerGroup = Database.GetItem<Database.CustomerGroup>(customerStateComponent.CustomerGroupId);

            // Maps the profile to a title variant: Bulk gives Poor, Premium gives Rich, and any
            // other profile gives MiddleClass, producing keys such as
            // CustomerGroup_Name/Title/Rich.
            string prefix = "MiddleClass";
            if (customerStateComponent.Profile == Customer.ProfileType.Bulk)
            {
                prefix = "Poor";
            }
            else if (customerStateComponent.Profile == Customer.ProfileType.Premium)
            {
                prefix = "Rich";
            }
            string titleKey = string.Format("CustomerGroup_{0}/Title/{1}", customerGroup.Name, prefix);
            string boldFont = Localize.GetFontName("Default Bold");
            builder.Append(string.Format("<size=+2><font=\"{0}\">{1}</font></size>\n", boldFont,
                Localize.GetText(titleKey)));
            AddActivityAndMoodText(builder, customerStateComponent, manager);

            // Add information about potion requirements.
            builder.Append("\n");
            builder.Append(Localize.GetText("Customer/LookingForPotions"));
            builder.Append(" ");

            Database.PotionRecipe keyPotionRecipe = Database.GetItem<Database.PotionRecipe>(customerStateComponent.KeyPotionRecipeId);
            builder.AppendFormat("<font=\"{0}\">{1}</font>\n", boldFont, keyPotionRecipe.LocalizedNameWithIcons);

            // The null-conditional check treats a missing category array like an empty one; only
            // the first category is described.
            if (customerGroup.PotionCategories?.Length > 0)
            {
                builder.Append("\n");
                builder.Append(Localize.GetText("Customer/LookingForSecondary"));
                builder.Append(" ");
                builder.Append(Localize.GetText("PotionCategory/" + customerGroup.PotionCategories[0].ToString() + "/Tooltip"));
                builder.Append(" ");             
                builder.Append(customerGroup.PotionCategories[0].GetIconText());
                builder.Append("\n");
            }

            // Add information about profile.
            string profile = string.Format("<font=\"{0}\">{1}</font>", boldFont, Localize.GetText("Ledger/Segments/" + customerStateComponent.Profile.ToString()));
            // The localized PreferredPrice text serves as the format string, with the bold profile
            // name as its argument.
            builder.AppendFormat(Localize.GetText("Customer/PreferredPrice"), profile);
            builder.Append("\n\n");

            // Add information about credits.
            builder.Append(string.Format("{0} {1}\n", Localize.GetText("UI/Customer/BudgetLeft"), Localize.FormatCredits(customerStateComponent.Credits)));

            // Add information about stamina.
            builder.Append(Localize.FormatText("Customer/ActionPoints", staminaCompoment.CurrentStamina, staminaCompoment.MaxStamina));
            builder.Append("\n");

            // Add list of purchased items.
            Entity customerInventory = manager.GetBuffer<Inventory.InventoryEntities>(Entity)[0].Value;
            // The customer's inventory is the entity in the first slot of its InventoryEntities
            // buffer, so that buffer must not be empty.
            DynamicBuffer<InventoryUnit> inventoryUnits = manager.GetBuffer<InventoryUnit>(customerInventory);
            // Lists bought items if there are any; otherwise FoundNothing is shown only once the
            // customer is leaving, and nothing is shown while still shopping.
            if (inventoryUnits.Length > 0)
            {
                builder.Append(Localize.GetText("Customer/Purchased"));
                builder.Append("\n");
                foreach (InventoryUnit unit in inventoryUnits)
                {
                    builder.Append("  " + unit.GetDescription(true) + "\n");
                }
            }
            else if (manager.HasComponent<Customer.ExitingShop>(Entity))
            {
                builder.Append(Localize.GetText("Customer/FoundNothing"));
                builder.Append("\n");
            }

            text.text = builder.ToString();
            VerticalLayoutGroup component = GetComponent<VerticalLayoutGroup>();
            Vector2 size = text.GetPreferredValues();
            // The maximum width is set to the text's preferred width plus the layout group's
            // horizontal padding, so the panel wraps tightly around its longest line.
            GetComponent<RectSizeLimiter>().maxSize = new Vector2(size.x + component.padding.horizontal, 0.0f);

            AddReactionText(manager);
        }
    }

    /// <summary>
    /// Writes nothing when the customer has no current task. The task's component picks the
    /// activity, in this order: entering, leaving, then purchase, with Browsing as the fallback.
    /// </summary>
    public void AddActivityAndMoodText(StringBuilder builder, Customer.State customer, EntityManager manager)
    {
        if (!manager.HasComponent<NPC.CurrentTask>(Entity))
        {
            return;
        }

        string activityText = null;
        Entity task = manager.GetComponentData<NPC.CurrentTask>(Entity).Task;
        if (manager.HasComponent<CustomerTaskEnterShop>(task))
        {
            activityText = Localize.GetText("Customer/Entering");
        }
        else if (manager.HasComponent<CustomerTaskExitShop>(task))
        {
            activityText = Localize.GetText("Customer/Leaving");
        }
        else if (manager.HasComponent<CustomerTaskPurchase>(task))
        {
            activityText = Localize.GetText("Customer/GoingToCashRegister");
        }
        else
        {
            activityText = Localize.GetText("Customer/Browsing");
        }

        // Happy is checked before Sad, so if both flags are set the customer reads as happy; with
        // neither flag only the activity is written.
        if (customer.Mood.HasFlag(Customer.Mood.Happy))
        {
            builder.Append(string.Format("{0}{1} {2}\n", activityText, Localize.GetSemiColon(), Localize.GetText("Customer/Happy")));
        }
        else if (customer.Mood.HasFlag(Customer.Mood.Sad))
        {  
            builder.Append(string.Format("{0}{1} {2}\n", activityText, Localize.GetSemiColon(), Localize.GetText("Customer/Sad")));
        }
        else
        {
            builder.Append(activityText + "\n");
        }
    }

    /// <summary>
    /// Hides the bubble when the reaction has expired or has no text key.
    /// </summary>
    public void AddReactionText(EntityManager manager)
    {
        CustomerReaction reaction = manager.GetComponentData<CustomerReaction>(Entity);
        if (reaction.Duration <= 0.0f || reaction.TextKey.IsEmpty)
        {
            reactionContainer.gameObject.SetActive(false);
            return;
        }

        // Create tutorial graphic.
        GameManager.Tutorial.Graphics.AddGraphicRect("TB_01.8", "customerreaction", reactionContainer, false);
        GameManager.Tutorial.Graphics.AddGraphicRect("TB_01.14", "customerreaction", reactionContainer, false);

        reactionContainer.gameObject.SetActive(true);

        string text;
        // With no value, the key is shown as is. Otherwise each value is localized when it is
        // itself a text key and passed raw when it isn't, and the second value is added only when
        // it is non-empty.
        if (reaction.Value.IsEmpty)
        {
            text = Localize.GetText(reaction.TextKey.ToString());
        }
        else
        {
            string valueText1 = reaction.Value.ToString();
            string valueText2 = reaction.Value2.ToString();
            if (string.IsNullOrEmpty(valueText2))
            {
                text = Localize.GetText(reaction.TextKey.ToString(),
                    Localize.ContainsKey(valueText1) ? Localize.GetText(valueText1) : valueText1);
            }
            else
            {
                text = Localize.GetText(reaction.TextKey.ToString(),
                    Localize.ContainsKey(valueText1) ? Localize.GetText(valueText1) : valueText1,
                    Localize.ContainsKey(valueText2) ? Localize.GetText(valueText2) : valueText2);
            }
        }
        reactionText.text = "\"" + text + "\"";
    }
}
