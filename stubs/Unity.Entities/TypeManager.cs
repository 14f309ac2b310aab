// Stand-in for Unity.Entities' ComponentType and TypeManager: numbers each component type and tells its kind (data, tag, managed, buffer, system state).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Unity.Collections;

namespace Unity.Entities
{
    internal sealed class ComponentTypeInfo
    {
        public int Index;
        public Type Type;
        public bool IsBuffer;
        public bool IsManaged;
        public bool IsSystemState;
        public bool IsZeroSized;
        public Func<IComponentStore> NewStore;
    }

    internal static class TypeManager
    {
        static readonly List<ComponentTypeInfo> Infos = new List<ComponentTypeInfo> { null };
        static readonly Dictionary<Type, int> Indices = new Dictionary<Type, int>();

        /// <summary>
        /// Indices here are plain sequence numbers, the first registered type getting 1 because
        /// slot 0 of Infos holds null. Unity's TypeManager also stores flags for the type's kind
        /// (buffer, managed, system state, zero-sized) in the high bits of each index, so code that
        /// masks or tests those bits finds nothing in these.
        /// </summary>
        public static int GetTypeIndex(Type type)
        {
            lock (Infos)
            {
                if (Indices.TryGetValue(type, out var index))
                    return index;
                var info = new ComponentTypeInfo
                {
                    Index = Infos.Count,
                    Type = type,
                    IsBuffer = typeof(IBufferElementData).IsAssignableFrom(type),
                    IsManaged = !type.IsValueType,
                    IsSystemState = typeof(ISystemStateComponentData).IsAssignableFrom(type) ||
                                    typeof(ISystemStateBufferElementData).IsAssignableFrom(type) ||
                                    typeof(ISystemStateSharedComponentData).IsAssignableFrom(type),
                    IsZeroSized = type.IsValueType && type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic).Length == 0
                };
                var valueType = info.IsBuffer ? typeof(GrowList<>).MakeGenericType(type) : type;
                var make = typeof(TypeManager).GetMethod(info.IsBuffer ? nameof(BufferStore) : nameof(ValueStore), BindingFlags.NonPublic | BindingFlags.Static)
                    .MakeGenericMethod(info.IsBuffer ? type : valueType);
                info.NewStore = (Func<IComponentStore>)make.Invoke(null, null);
                Infos.Add(info);
                Indices[type] = info.Index;
                return info.Index;
            }
        }

        public static int GetTypeIndex<T>() => TypeIndexOf<T>.Value;

        public static ComponentTypeInfo Info(int typeIndex) => Infos[typeIndex];

        public static Type GetType(int typeIndex) => Infos[typeIndex].Type;

        static Func<IComponentStore> ValueStore<T>()
        {
            if (typeof(T).IsValueType)
                return () => new ComponentStore<T>(() => default, v => v);
            var clone = typeof(object).GetMethod("MemberwiseClone", BindingFlags.Instance | BindingFlags.NonPublic);
            return () => new ComponentStore<T>(() => (T)Activator.CreateInstance(typeof(T), true), v => v == null ? v : (T)clone.Invoke(v, null));
        }

        static Func<IComponentStore> BufferStore<T>() where T : struct =>
            () => new ComponentStore<GrowList<T>>(() => new GrowList<T>(8), v => v.Clone());

        static class TypeIndexOf<T>
        {
            public static readonly int Value = GetTypeIndex(typeof(T));
        }
    }

    public struct ComponentType : IEquatable<ComponentType>
    {
        public enum AccessMode
        {
            ReadWrite,
            ReadOnly,
            Exclude
        }

        public int TypeIndex;
        public AccessMode AccessModeType;

        public ComponentType(Type type, AccessMode accessMode = AccessMode.ReadWrite)
        {
            TypeIndex = TypeManager.GetTypeIndex(type);
            AccessModeType = accessMode;
        }

        public bool IsBuffer => TypeManager.Info(TypeIndex).IsBuffer;
        public bool IsZeroSized => TypeManager.Info(TypeIndex).IsZeroSized;

        public static ComponentType ReadWrite<T>() => new ComponentType { TypeIndex = TypeManager.GetTypeIndex<T>() };
        public static ComponentType ReadOnly<T>() => new ComponentType { TypeIndex = TypeManager.GetTypeIndex<T>(), AccessModeType = AccessMode.ReadOnly };
        public static ComponentType Exclude<T>() => new ComponentType { TypeIndex = TypeManager.GetTypeIndex<T>(), AccessModeType = AccessMode.Exclude };
        public static ComponentType ReadOnly(Type type) => new ComponentType(type, AccessMode.ReadOnly);

        public static implicit operator ComponentType(Type type) => new ComponentType(type);

        public Type GetManagedType() => TypeManager.GetType(TypeIndex);

        public bool Equals(ComponentType other) => TypeIndex == other.TypeIndex && AccessModeType == other.AccessModeType;
        public override bool Equals(object obj) => obj is ComponentType other && Equals(other);
        public override int GetHashCode() => TypeIndex * 5813 ^ (int)AccessModeType;
        public static bool operator ==(ComponentType a, ComponentType b) => a.Equals(b);
        public static bool operator !=(ComponentType a, ComponentType b) => !a.Equals(b);

        public override string ToString() => TypeIndex == 0 ? "None" :
            AccessModeType == AccessMode.ReadWrite ? GetManagedType().Name : $"{GetManagedType().Name} [{AccessModeType}]";
    }
}
