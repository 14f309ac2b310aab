/*
 * Asset type whose entries pair an id with a localized name.
 */
using UnityEngine;
using System;
using UnityEngine.Localization;

public class EquipmentAsset : ScriptableObject
{
    [Serializable]
    public class EquipmentEntry {
        public string id;
        public LocalizedString localizedNameKey;
    }
}
