/*
 * Shows the panel for a marketing desk, with the running campaign and its operator status. A click
 * opens a popup where the user picks a marketing action, then a recipe or an ingredient if the
 * action needs one. Confirming assigns the work through WorkPhaseManager, deducts the action's
 * TPCost in tycoon points and writes the target onto the MarketingDesk component. One
 * OnElementSelected subscription serves every step: _pickingRecipe and _pickingIngredient route
 * each selection, and _selectedAction carries the chosen action into the second step.
 */
using static Database;
using System;
using System.Collections.Generic;
using System.Linq;
using Unity.Entities;
using UnityEngine;

public class MarketingDeskPanel : EquipmentPanel, IHideable
{
    public GameObject marketingElementPrefab;
    public GameObject recipeListElementPrefab;
    public GameObject ingredientListElementPrefab;

    bool _pickingRecipe;
    bool _pickingIngredient;
    MarketingAction _selectedAction; // pick recipe or pick ingredient, depending on action requirements

    protected override string BuildMachineText(EntityManager manager, Entity product)
    {
        MultiPhaseEquipment marketingCampaign = manager.GetComponentData<MultiPhaseEquipment>(Entity);

        // No campaign item means the desk is idle. The product text is cleared and the idle text
        // becomes the status.
        if (marketingCampaign.ItemId == Guid.Empty)
        {
            productText.text = "";
            return Localize.GetText("Worker/Idle");
        }

        if (manager.HasComponent<Equipment.NeedsOperator>(Entity))
        {
            MarketingAction action = Database.GetItem<MarketingAction>(marketingCampaign.ItemId);
            productText.text = action.LocalizedName;
        }

        // An operator-wait message is returned only when the desk also has a RequiredSkill.
        // Otherwise null is returned, meaning no status text.
        if (manager.HasComponent<Equipment.NeedsOperator>(Entity) && !manager.HasComponent<Equipment.HasOperator>(Entity))
        {
            string waitingText = Localize.GetText("Equipment/WaitingForOperator");
            if (manager.HasComponent<Equipment.RequiredSkill>(Entity))
            {
                Equipment.RequiredSkill skill = manager.GetComponentData<Equipment.RequiredSkill>(Entity);
                waitingText = waitingText.Replace("{Rank}", Worker.GetWorkerRankText(skill.MinimumLevel));
                waitingText = waitingText.Replace("{WorkerType}", Worker.GetWorkerSkillText(skill.Skill));
                return waitingText;
            }
        }

        return null;
    }

    public override void OnClick()
    {
        // Ignores clicks while a selection popup already exists.
        if (_selectionPanel != null)
        {
            return;
        }

        ShowMarketingActions();
    }

    void ShowMarketingActions()
    {
        GameObject panelPrefab = GameManager.AssetManager.GetAsset<GameObject>("GenericSelectionPanel");
        _selectionPanel = Instantiate(panelPrefab).GetComponent<SelectionPanel>();
        _selectionPanel.transform.SetParent(GameManager.UIManager.popupCanvas, false);
        // UserData carries the desk entity. It is read back as SelectionData when an action is
        // confirmed, and its TargetCategory is copied onto the desk.
        _selectionPanel.UserData = new MarketingDesk.SelectionData() { DeskEntity = Entity };

        FillMarketingActions();

        _selectionPanel.Show();

        _selectionPanel.OnElementSelected += OnMarketingActionSelected;
    }

    /// <summary>
    /// Also used by OnRecipeSelected to return to the action list inside the same popup.
    /// </summary>
    void FillMarketingActions()
    {
        EntityManager manager = World.DefaultGameObjectInjectionWorld.EntityManager;

        MarketingDesk campaignDesk = manager.GetComponentData<MarketingDesk>(Entity);
        EntityPrefab entityPrefab = manager.GetComponentData<EntityPrefab>(Entity);

        IList<MarketingAction> actions = Database.GetItems<MarketingAction>();
        List<MarketingAction> availableActions = new List<MarketingAction>();

        foreach (var action in actions)
        {
            if (action.Enabled == false)
            {
                continue;
            }

            // A desk limited to special actions offers only actions whose RequiredEquipment is
            // this desk's prefab id. Actions tied to their equipment follow the same rule on any
            // desk.
            if(campaignDesk.OnlyAllowSpecialActions)
            {
                if (action.RequiredEquipment == entityPrefab.Id)
                { 
                    availableActions.Add(action);
                }
                continue;
            }

            if (action.OnlyAllowedOnRequiredEquipment)
            {
                if (action.RequiredEquipment == entityPrefab.Id)
                {
                    availableActions.Add(action);
                }
                continue;
            }

            // A combined Marketing|Sales desk is matched as Marketing only. For example, an action
            // whose DeskType is just Sales gives (Marketing & Sales) == 0 and is left out.
            OfficeDeskType desk = campaignDesk.DeskType == (OfficeDeskType.Marketing | OfficeDeskType.Sales) ? OfficeDeskType.Marketing : campaignDesk.DeskType;

            // if there is no DB config given for DeskType, assume its for Marketing
            bool validDeskType = (desk & action.DeskType) != 0;

            if (validDeskType && MarketingCampaign.HasRequirements(action))
            {
                availableActions.Add(action);
            }
        }

        // Actions are shown in ascending UIOrder. List.Sort is not stable, so actions with equal
        // UIOrder have no fixed order.
        availableActions.Sort((MarketingAction a, MarketingAction b) => { return a.UIOrder.CompareTo(b.UIOrder); });

        object[] elementData = new object[availableActions.Count];
        for (int i = 0; i < availableActions.Count; i++)
        {
            elementData[i] = availableActions[i];
        }

        _selectionPanel.Initialize(marketingElementPrefab, elementData, Localize.GetText("UI/ProductCreation/Marketing"));
    }

    void OnMarketingActionSelected(int index, object data)
    {
        if (_pickingRecipe)
        {
            OnRecipeSelected(index, data);
            return;
        }

        if (_pickingIngredient)
        {
            OnIngredientSelected(index, data);
            return;
        }

        if (index != -1)
        {
            MarketingAction action = (MarketingAction)data;

            // The recipe check comes first, so an action that needs both a recipe and an
            // ingredient follows only the recipe path.
            if (action.NeedsRecipe)
            {
                // if this action requires a potion, then start the flow of choosing said potion
                ShowRecipes();
                _selectedAction = action;
                _pickingRecipe = true;
                return;
            }

            if (action.NeedsIngredient)
            {
                // if this action requires an ingredient, then start the flow of choosing said ingredient
                ShowIngredients();
                _selectedAction = action;
                _pickingIngredient = true;
                return;
            }

            WorkPhaseManager.AssignWork(Entity, action.Id, true);

            GameState gameState = GameManager.Instance.GetGameState();
            // The cost is negated, so a TPCost of 5 calls ChangeTycoonPoints(-5). The changed
            // state is then passed back through SetGameState.
            gameState.ChangeTycoonPoints(-action.TPCost);
            GameManager.Instance.SetGameState(gameState);

            var selectionData = (MarketingDesk.SelectionData)_selectionPanel.UserData;

            var m = World.DefaultGameObjectInjectionWorld.EntityManager;
            var desk = m.GetComponentData<MarketingDesk>(Entity);

            desk.TargetCategory = selectionData.TargetCategory;

            m.SetComponentData(Entity, desk);
        }

        // Hide the selection panel
        _selectionPanel.OnElementSelected -= OnMarketingActionSelected;
        _selectionPanel.Hide();
        Destroy(_selectionPanel.gameObject);
    }

    void ShowRecipes()
    {
        EntityManager manager = World.DefaultGameObjectInjectionWorld.EntityManager;

        var productModifiersEntity = GameManager.Singletons.GetEntity<ProductModifiers>();
        DynamicBuffer<ProductDemand> potionData = manager.GetBuffer<ProductDemand>(productModifiersEntity);

        // Recipes are listed by localized name. A recipe is kept when any ProductDemand entry for
        // it is tagged InDemand or Low. The break stops at the first match, so each recipe is
        // added at most once.
        IOrderedEnumerable<PotionRecipe> potions = Database.GetItems<PotionRecipe>().OrderBy(r => r.LocalizedName);

        List<Guid> recipes = new List<Guid>();

        foreach (var recipe in potions)
        {
            foreach (var data in potionData)
            {
                if (data.BaseRecipeId == recipe.Id)
                {
                    if (data.DemandTag == PotionTag.Demand_InDemand || data.DemandTag == PotionTag.Demand_Low)
                    {
                        recipes.Add(recipe.Id);
                        break;
                    }
                }
            }
        }

        object[] elementData = new object[recipes.Count + 1];
        // Index 0 is Guid.Empty, which OnRecipeSelected treats as "go back to actions".
        elementData[0] = Guid.Empty;
        for (int i = 0; i < recipes.Count; i++)
        {
            elementData[i + 1] = recipes[i];
        }

        _selectionPanel.Initialize(recipeListElementPrefab, elementData, Localize.GetText("CabinetPanel/ChoosePotion"));
    }

    void OnRecipeSelected(int index, object data)
    {
        // We're done picking a recipe from bottle picker
        _pickingRecipe = false;

        if (index != -1)
        {
            Guid recipeId = (Guid)data;

            // empty recipe, go back to picking actions
            if (recipeId == Guid.Empty)
            {
                // Refills the action list in the same popup and keeps the popup open.
                FillMarketingActions();
                return;
            }

            WorkPhaseManager.AssignWork(Entity, _selectedAction.Id, true);

            GameState gameState = GameManager.Instance.GetGameState();
            gameState.ChangeTycoonPoints(-_selectedAction.TPCost);
            GameManager.Instance.SetGameState(gameState);

            var selectionData = (MarketingDesk.SelectionData)_selectionPanel.UserData;

            var m = World.DefaultGameObjectInjectionWorld.EntityManager;
            var desk = m.GetComponentData<MarketingDesk>(Entity);

            // The chosen recipe becomes the desk's target.
            desk.TargetRecipeId = recipeId;

            m.SetComponentData(Entity, desk);
        }

        // Hide panel
        _selectionPanel.OnElementSelected -= OnMarketingActionSelected;
        _selectionPanel.Hide();
        Destroy(_selectionPanel.gameObject);
        _selectionPanel = null;
    }

    void ShowIngredients()
    {
        List<Database.Ingredient> ingredients = Database
            .GetItems<Database.Ingredient>()
            .OrderBy(i => i.LocalizedName)
            .ToList();

        object[] elementData = new object[ingredients.Count + 1];
        // Index 0 carries null ingredient data, which OnIngredientSelected treats as cancel.
        elementData[0] = new MarketingIngredientListElement.Data(0, null);
        for (int i = 0; i < ingredients.Count; i++)
        {
            InventoryUnit item = InventoryUnit.MakeIngredient(ingredients[i].Id, Array.Empty<IngredientProcessResult>());
            LedgerIngredientData data = GameManager.UIManager.ledgerPanel.ingredientsPanel.GetIngredientData(item);
            // Ingredients missing from the ledger get a fallback entry with zero values and their
            // group's localized name. Every ingredient is listed either way.
            if(data == null)
            {
                data = new LedgerIngredientData(new Ingredient(ingredients[i].Id, Array.Empty<IngredientProcessResult>()), ingredients[i].LocalizedName, 0, 0);
                data.ingredientGroup = Database.GetItem<Database.IngredientGroup>(ingredients[i].GroupId).LocalizedName;
            }
            elementData[i + 1] = new MarketingIngredientListElement.Data(i + 1, data);
        }

        _selectionPanel.Initialize(ingredientListElementPrefab, elementData, Localize.GetText("Sales/ChooseIngredient"));
    }

    void OnIngredientSelected(int index, object selectionData)
    {
        _pickingIngredient = false;

        if (index != -1)
        {
            MarketingIngredientListElement.Data data = (MarketingIngredientListElement.Data)selectionData;

            // Null ingredient data, from the first entry, closes the popup without assigning work
            // or charging points. The recipe picker goes back to the action list instead.
            if (data.ingredientData != null)
            {
                WorkPhaseManager.AssignWork(Entity, _selectedAction.Id, true);

                GameState gameState = GameManager.Instance.GetGameState();
                gameState.ChangeTycoonPoints(-_selectedAction.TPCost);
                GameManager.Instance.SetGameState(gameState);

                var m = World.DefaultGameObjectInjectionWorld.EntityManager;
                var desk = m.GetComponentData<MarketingDesk>(Entity);

                // The ingredient id is stored in TargetRecipeId, the same field the recipe path
                // sets.
                desk.TargetRecipeId = data.ingredientData.ingredient.Id;

                m.SetComponentData(Entity, desk);
            }
        }

        // Hide panel
        _selectionPanel.OnElementSelected -= OnMarketingActionSelected;
        _selectionPanel.Hide();
        Destroy(_selectionPanel.gameObject);
        _selectionPanel = null;
    }
}
