/*
 * Per-entity replacement animation names for entering and leaving a shop, each split into two
 * phases, plus a move speed for each direction; the name fields get no generated properties.
 */
using Unity.Entities;
using Unity.Collections;
using Unity.Mathematics;
using Unity.Properties;

public struct AnimationOverride : IComponentData
{
    [DontCreateProperty]
    public FixedString64 EnterShop;
    [DontCreateProperty]
    public FixedString64 EnterShopEnd;
    [DontCreateProperty]
    public FixedString64 ExitShopStart;
    [DontCreateProperty]
    public FixedString64 ExitShop;
    
    public float EnterShopMoveSpeed;
    public float ExitShopMoveSpeed;
}
