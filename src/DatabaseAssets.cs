/*
 * Asset container that holds, for each database item kind, an array of authored asset references,
 * and can be created from the editor's asset menu. Each array starts empty rather than null, so
 * code that iterates the arrays does not need a null check on a new asset.
 */
using UnityEngine;

[CreateAssetMenu(fileName = "Database Assets", menuName = "PT/Database/Database Container")]
public class DatabaseAssets : ScriptableObject
{
    public IngredientAsset[] ingredients = new IngredientAsset[0];
    public IngredientGroupAsset[] ingredientGroups = new IngredientGroupAsset[0];
    public IngredientProcessAsset[] ingredientProcesses = new IngredientProcessAsset[0];
    public RecipeAsset[] recipes = new RecipeAsset[0];
    public CustomerGroupAsset[] customerGroups = new CustomerGroupAsset[0];
    public ResearchItemAsset[] researchItems = new ResearchItemAsset[0];
    public RandomEventAsset[] randomEvents = new RandomEventAsset[0];
    public MarketingActionAsset[] marketingActions = new MarketingActionAsset[0];
    public LaunchStrategyAsset[] launchStrategies = new LaunchStrategyAsset[0];
    public LaunchCampaignAsset[] launchCampaigns = new LaunchCampaignAsset[0];
    public GoalAsset[] goals = new GoalAsset[0];
    public WorkerSkinAsset[] workerSkins = new WorkerSkinAsset[0];
}
