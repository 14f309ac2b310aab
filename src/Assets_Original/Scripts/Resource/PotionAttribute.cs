/*
 * Defines the buffer element that attaches weighted tags to potions, scores a set of those tags,
 * and expires timed ones. CalculateAppeal sums the configured appeal per tag, and
 * ExpirePotionAttributes prunes each buffer every simulation update after the NPC systems.
 */
using System.Collections;
using System.Collections.Generic;
using Unity.Collections;
using Unity.Entities;
using UnityEngine;
using Unity.Burst;

[System.Serializable]
public struct PotionAttribute : IBufferElementData
{
    public PotionTag Tag;
    public int Weight;
    /// <summary>
    /// Game time after which ExpirePotionAttributes removes the entry; 0 or less means it never
    /// expires.
    /// </summary>
    public float EndTime;

    public PotionAttribute(PotionTag tag, int weight)
    {
        Tag = tag;
        Weight = weight;
        EndTime = 0f;
    }

    public string GetLocalizedName()
    {
        string tagName = string.Format("PotionAttribute/{0}", Tag);
        return Localize.GetText(tagName);
    }

    public static int CalculateAppeal(IEnumerable<PotionAttribute> attributes, float potency, bool multiplySpecials = true, bool includeGlobalModifiers = true)
    {
        float appeal = 0f;
        foreach (PotionAttribute attribute in attributes)
        {
            // Each tag is scored by the config at the given potency and the tag's weight.
            appeal += GameManager.Config.GetPotionAppeal(attribute.Tag, potency, attribute.Weight);
		}

        WorkerTraits.GetTotalValues(WorkerTrait.Acclaimed, out float add, out float mult);
        appeal += add;

        if(includeGlobalModifiers)
        {
            // Only the unkeyed global appeal modifier is added here.
            appeal += Stats.GetGlobalModifier(GlobalModifierType.Appeal);
				
		}
			
        // Mathf.RoundToInt sends .5 to the even integer, so 2.5 becomes 2.
        return Mathf.RoundToInt(appeal);
    }
}

[UpdateInGroup(typeof(GameSimulationGroup))]
[UpdateAfter(typeof(NPCSystemGroup))]
public partial class ExpirePotionAttributes : SystemBase
{
    protected override void OnUpdate()
    {
        var time = GetSingleton<GameTime>().Time;
        Entities.ForEach((ref DynamicBuffer<PotionAttribute> attributes) =>
        {
            // Walks backwards so RemoveAt does not skip entries.
            for (int index = attributes.Length - 1; index >= 0; index--)
            {
                var attribute = attributes[index];
                if (attribute.EndTime > 0.0f && attribute.EndTime < time)
                {
                    attributes.RemoveAt(index);
                }
            }
        }).Schedule();
    }
}
