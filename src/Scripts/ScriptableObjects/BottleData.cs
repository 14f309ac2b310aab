/*
 * A ScriptableObject asset holding per-bottle alchemy pricing, quality, research unlock and decal
 * placement entries.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

[CreateAssetMenu(menuName = "PT/Bottle Data")]
public class BottleData : ScriptableObject
{
    public List<BottleAlchemyDataEntry> alchemyData;

    [Serializable]
    public class BottleAlchemyDataEntry
    {
        public string Path;
        public float PricePerBatch;
        public float BaseQuality;
        public float QualityModifier;
        public ResearchItemAsset ResearchUnlock;
        public Guid UnlockId;

        /// <summary>
        /// Defaults centre the decal at full size.
        /// </summary>
        public Vector2 decalPosition = new Vector2(0.5f, 0.5f);
        public float decalSize = 1;
    }
}
