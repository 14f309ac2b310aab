// The starting scenario choices the new game dialog offers (their index is stored in the scenario config).
public static class StartingScenario
{
    // Scenario_StartingIngredientSet / ScenarioConfig.startingIngredientSet
    public enum Ingredients
    {
        Standard = 0,
        HighTech = 1,
        Herbs = 2,
        OceanGhost = 3
    }
}
