// Stand-in for Unity's Addressables AssetReference and AssetReferenceSprite: a key of the data catalogue ("address" or "address[subObject]").
using System;
using UnityEngine.ResourceManagement.AsyncOperations;

namespace UnityEngine.AddressableAssets
{
    [Serializable]
    public class AssetReference
    {
        [SerializeField] string m_AssetGUID = "";
        [SerializeField] string m_SubObjectName;

        public AssetReference()
        {
        }

        public AssetReference(string guid)
        {
            int open = guid?.IndexOf('[') ?? -1;
            if (open > 0 && guid.EndsWith("]"))
            {
                m_AssetGUID = guid.Substring(0, open);
                m_SubObjectName = guid.Substring(open + 1, guid.Length - open - 2);
            }
            else
                m_AssetGUID = guid ?? "";
        }

        public virtual string SubObjectName
        {
            get => m_SubObjectName;
            set => m_SubObjectName = value;
        }

        public virtual object RuntimeKey => string.IsNullOrEmpty(m_SubObjectName) ? m_AssetGUID : $"{m_AssetGUID}[{m_SubObjectName}]";

        /// <summary>
        /// Any non-empty key counts as valid in this stub, whereas Unity's AssetReference checks
        /// that the key, without any "[subObject]" part, parses as a GUID.
        /// </summary>
        public virtual bool RuntimeKeyIsValid() => !string.IsNullOrEmpty(m_AssetGUID);

        public virtual AsyncOperationHandle<GameObject> InstantiateAsync(Transform parent = null, bool instantiateInWorldSpace = false) =>
            Addressables.InstantiateAsync(RuntimeKey, parent, instantiateInWorldSpace);

        public override string ToString() => RuntimeKey?.ToString();
    }

    [Serializable]
    public class AssetReferenceSprite : AssetReference
    {
        public AssetReferenceSprite(string guid) : base(guid)
        {
        }
    }
}
