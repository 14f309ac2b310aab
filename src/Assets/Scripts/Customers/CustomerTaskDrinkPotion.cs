/*
 * Task data for a customer drinking a potion: product and recipe ids, a None, Drink or Exit step,
 * the entrance and exit side, animation names, a walk speed multiplier and a disappear flag.
 */
using System;
using Unity.Collections;
using Unity.Entities;

public struct CustomerTaskDrinkPotion : IComponentData
{
    public Guid ProductId;
    public Guid RecipeId;
    public TaskState State;
    public House.Entrance Entrance;
    public bool ExitRight;
    public FixedString64 DrinkAnimation;
    public FixedString64 WalkAnimation;
    public float WalkSpeedMultiplier;
    public bool DisappearAfterAnimation;

    public enum TaskState
    {
        None = 0,
        Drink = 1,
        Exit = 2,
    }
}
