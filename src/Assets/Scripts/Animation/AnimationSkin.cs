/*
 * Skin choice for an animated entity: a default skin, a uniform skin, carry and sorting flags, and
 * a decor skin with its DecorSet flag.
 */
using Unity.Entities;
using Unity.Collections;
using Unity.Mathematics;
using Unity.Properties;

public struct AnimationSkin : IComponentData
{
    [DontCreateProperty]
    public FixedString64 DefaultSkinName;
    public bool UseCarrySkin;
    public bool IsCarrying;
    public bool FixedSortingGroup;
    [DontCreateProperty]
    public FixedString64 UniformSkinName;
    
    // for equipment
    [DontCreateProperty]
    public FixedString64 DecorSkinName;
    public bool DecorSet;
}
