/*
 * Shows the cauldron's current recipe draft: potency with a fade and shake, the recipe name typed
 * out letter by letter, ingredient rows, the appeal percentage and the attribute layout. SetRecipe
 * drives all of it and calls both tooltip builders. Animations start only while the panel is
 * active in the hierarchy. The running name coroutine is kept in _textAnimator so that a new draft
 * can stop it.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using DG.Tweening;
using TMPro;
using Unity.Collections;
using Unity.Entities;
using UnityEngine;

public class RecipePanel : MonoBehaviour
{
	public TextMeshProUGUI potency;
	public TextMeshProUGUI recipeName;
	public TextMeshProUGUI baseAppeal;
	public Tooltip baseAppealArea;
	public PotionAttributeLayout attributeLayout;
    public RecipeRow[] rows;
    
    public float textAnimationTimePerCharacter;

    private Coroutine _textAnimator;

    private RectTransform _potencyRT;
    /// <summary>
    /// Rest position captured in Awake. Each shake starts from here so that repeated shakes don't
    /// drift.
    /// </summary>
    private Vector2 _potencyPosition;
    private Tweener _potencyTween;
    
    public void SetRecipe(RecipeDraft draft)
    {   
        // "0.#" keeps at most one decimal: 12.34 shows 12.3, and 5 shows 5.
        potency.text = draft.Potency.ToString("0.#");
        // StartCoroutine fails on an inactive object, so all animation is gated on
        // activeInHierarchy. The text values still update.
        if (gameObject.activeInHierarchy)
        {
	        // Kill the previous shake and reset the position; otherwise a shake started mid-shake
	        // would begin from an offset.
	        if (_potencyTween != null && _potencyTween.IsActive())
		        _potencyTween.Kill();
	        var group = potency.GetComponent<CanvasGroup>();
	        group.alpha = 0;
	        group.DOFade(1f, 1f);
	        _potencyRT.anchoredPosition = _potencyPosition;
	        _potencyTween= _potencyRT.DOShakeAnchorPos(1, new Vector2(0, 5), 8, 90f, false, true);        
        }

        // Clear the name and stop any typing still in progress, so two coroutines never write
        // recipeName at once.
        recipeName.text = "";

		//clear recipe animator if it's running
		if (_textAnimator != null)
			StopCoroutine(_textAnimator);
		_textAnimator = null;

		potency.GetComponent<Tooltip>().SetText(GetPotencyTooltipText(draft));
		
		var category = PotionCategory.None;
		// A valid recipe plays a sound, types its name and then swaps to the icon version. An
		// empty RecipeId types the invalid-recipe text with no swap.
		if (draft.RecipeId != Guid.Empty)
        {
            var recipe = Database.GetItem<Database.PotionRecipe>(draft.RecipeId);
            if (gameObject.activeInHierarchy)
            {
				_textAnimator = StartCoroutine(AnimateRecipeName(recipe.LocalizedName, recipe.LocalizedNameWithIcons));
            }
			category = recipe.Category;

			AudioManager.PlayAudio("ui_viable_recipe", gameObject);
			
			recipeName.GetComponent<Tooltip>().SetText(GetRecipeTooltipText(draft), Localize.GetText("Recipe_" + recipe.RecipeName + "/Name"));
        }
        else if (gameObject.activeInHierarchy)
        {
	        _textAnimator = StartCoroutine(AnimateRecipeName(Localize.GetText("Alchemy/InvalidRecipe"), null));
        }

        var totalCost = 0;
        for (var i = 0; i < this.rows.Length; ++i)
        {
            var row = this.rows[i];
            if (i >= draft.Ingredients.Count)
                row.SetData(Guid.Empty, null, 0);
            else
            {
                var ingredient = Database.GetItem<Database.Ingredient>(draft.Ingredients[i].ItemId);
                row.SetData(draft.Ingredients[i].ItemId, draft.Ingredients[i].GetDescription(true), ingredient.BasePrice);
                totalCost += ingredient.BasePrice;
            }
        }

        var alchemyView = GameManager.UIManager.alchemyView;
		// Fixed attributes and modifiers are merged so that appeal and the attribute layout see
		// one list.
		var allAttributes = new List<PotionAttribute>(draft.FixedAttributes);
		allAttributes.AddRange(draft.Modifiers);

		var appeal = alchemyView.productView.CalculateTotalAppeal(draft, default(Bottle), allAttributes, out var breakdown, true);
		// Appeal is treated as a percentage: 42.6 rounds to 43, shows "43%", and the tooltips
		// receive 0.43.
		var appealNumber = Mathf.RoundToInt(appeal);
		this.baseAppeal.text = $"{appealNumber}%";
		this.baseAppeal.GetComponent<Tooltip>().SetText(alchemyView.productView.GetAppealTooltipText(breakdown, appealNumber / 100f, true));
		this.baseAppealArea.SetText(alchemyView.productView.GetAppealTooltipText(breakdown, appealNumber / 100f, true));

        attributeLayout.RecipeId = draft.RecipeId;
        // Rivals_Superior is added only when the name input still matches the base product's name
        // and that entity has Potion.Superior. It is added after appeal is calculated, so it shows
        // in the layout but does not change the appeal number.
        if (draft.RecipeId != Guid.Empty && alchemyView.Cauldron.Recipe.BaseProduct != Entity.Null && alchemyView.productView.potionNameInput.text == alchemyView.Cauldron.Recipe.BaseProductName)
        {
	        if (World.DefaultGameObjectInjectionWorld.EntityManager.HasComponent<Potion.Superior>(alchemyView.Cauldron.Recipe.BaseProduct))
	        {
		        allAttributes.Add(new PotionAttribute { Tag = PotionTag.Rivals_Superior, Weight = 1 });
	        }
        }

        attributeLayout.SetAttributes(allAttributes, draft, category);
    }

    private void Awake()
    {
	    // Cached for SetRecipe's shake, which runs only while the panel is active, by which point
	    // Awake has already run.
	    _potencyRT = (RectTransform)potency.transform;
	    _potencyPosition = _potencyRT.anchoredPosition;
    }

    /// <summary>
    /// Entries are applied in order to two running values: basePotency takes only internal entries,
    /// while sum takes all of them. A multiplier scales whatever came before it, so order matters.
    /// For example, +10 internal, x1.5 internal and +2 external give basePotency 15 and sum 17,
    /// printed as "+10", "x1.5", "----- =15 -----", "+2", then a total of 17.
    /// </summary>
    public string GetPotencyTooltipText(RecipeDraft draft)
    {
        var multipliers = new StringBuilder();
        var externalEffects = new List<string>(); //break these out and show them separately

        var basePotency = 0f;
        var sum = 0f;
        foreach (var entry in draft.PotencyBreakdownText)
        {
	        var key = Localize.ContainsKey(entry.Key) ? Localize.GetText(entry.Key) : entry.Key;
            
            if (entry.Value.isMultiplier)
            {
	            if (entry.Value.externalFactor)
	            {
		            //external reaction
		            sum *= entry.Value.value;
		            var roundedExternal = Math.Round(entry.Value.value, 2);
		            externalEffects.Add($"x{roundedExternal} ({key})\n");
	            }
	            else
	            {
		            //internal multiplier
		            basePotency *= entry.Value.value;
		            sum *= entry.Value.value;
		            var rounded = Math.Round(entry.Value.value, 2);
		            multipliers.Append($"x{rounded} ({key})\n");
	            }
            }
            else
            {
	            if (entry.Value.externalFactor)
	            {
		            sum += entry.Value.value;
		            // "+0.##;-0.##;0" prints 3 as +3, -2.5 as -2.5 and zero as 0.
		            externalEffects.Add($"{entry.Value.value:+0.##;-0.##;0} ({key})\n");
	            }
	            else
	            {
		            basePotency += entry.Value.value;
		            sum += entry.Value.value;
		            multipliers.Append($"{entry.Value.value:+0.##;-0.##;0} ({key})\n");
	            }
            }
        }

        // External effects follow a separator that shows the internal-only subtotal. When there
        // are none, the separator is left out.
        if (externalEffects.Count > 0)
        {
	        multipliers.Append($"----- ={Math.Round(basePotency, 1)} -----\n");
	        
	        foreach (var s in externalEffects)
	        {
		        multipliers.Append(s);
	        }
        }
        
        multipliers.Append($"{Localize.GetText("UI/MoneyWidget/Total")}: {Math.Round(sum, 1)}\n");

        multipliers.Append("\n");
        multipliers.Append(Localize.FormatText("UI/Alchemy/Potency/Tooltip", GameManager.Config.alchemy.appealPerPointOfPotency / 10, GameManager.Config.alchemy.potencyTagAppealCap));

        return multipliers.ToString();
    }

    /// <summary>
    /// Impure is always detrimental. The toxic and antidote entries swap sides depending on whether
    /// PreferredToxicity is above 0. Tag preferences are sorted by the sign of their weight, and
    /// zero weights are left out. Needs a valid RecipeId, which SetRecipe checks before calling.
    /// </summary>
    public string GetRecipeTooltipText(RecipeDraft draft)
    {
	    var recipe = Database.GetItem<Database.PotionRecipe>(draft.RecipeId);
	    
	    var beneficial = new List<string>();
	    var detrimental = new List<string>();
	    
	    detrimental.Add(Localize.GetText("PotionAttribute/Recipe_Impure"));
	    if (recipe.PreferredToxicity > 0)
	    {
		    beneficial.Add(Localize.GetText("PotionAttribute/Recipe_Toxic"));
		    beneficial.Add(Localize.GetText("PotionAttribute/Recipe_HighlyToxic"));
		    detrimental.Add(Localize.GetText("PotionAttribute/Recipe_Antidote"));
		    detrimental.Add(Localize.GetText("PotionAttribute/Recipe_AntidotePlus"));
	    }
	    else
	    {
		    detrimental.Add(Localize.GetText("PotionAttribute/Recipe_Toxic"));
		    detrimental.Add(Localize.GetText("PotionAttribute/Recipe_HighlyToxic"));
		    beneficial.Add(Localize.GetText("PotionAttribute/Recipe_Antidote"));
		    beneficial.Add(Localize.GetText("PotionAttribute/Recipe_AntidotePlus"));
	    }

	    foreach (var tag in recipe.TagPreferences)
	    {
		    if (tag.Weight > 0)
			    beneficial.Add(Localize.GetText($"PotionAttribute/{tag.Tag}"));
		    else if ( tag.Weight < 0)
			    detrimental.Add(Localize.GetText($"PotionAttribute/{tag.Tag}"));
	    }
	    
	    var result = new StringBuilder();
	    result.Append($"{Localize.GetText("Potion/Properties/Beneficial")}:\n");
	    foreach (var s in beneficial)
	    {
		    result.Append($"<color=#6f7849><sprite name=\"SmallBullet\"> {s}</color>\n");
	    }
	    
	    result.Append($"{Localize.GetText("Potion/Properties/Detrimental")}:\n");
	    foreach (var s in detrimental)
	    {
		    result.Append($"<color=#7a2b24><sprite name=\"SmallBullet\"> {s}</color>\n");
	    }

	    return result.ToString();
    }
    
    /// <summary>
    /// Reveals one more character per step: "Elixir" shows E, El, Eli and so on, waiting
    /// textAnimationTimePerCharacter after each step. Afterwards it swaps to iconText if given and
    /// clears _textAnimator.
    /// </summary>
    private IEnumerator AnimateRecipeName(string text, string iconText)
    {
	    recipeName.text = "";
	    WaitForSeconds wait = new WaitForSeconds(this.textAnimationTimePerCharacter);

	    if (string.IsNullOrEmpty(text))
		    yield break;

	    for  (int i = 1; i <= text.Length; i++)
	    {
		    recipeName.text = text.Substring(0, i);
		    yield return wait;
	    }

	    this._textAnimator = null;
	    if (!string.IsNullOrEmpty(iconText))
		    this.recipeName.text = iconText;
    }
}
