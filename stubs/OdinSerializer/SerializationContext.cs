// Stand-in for OdinSerializer's contexts and settings (SerializationContext, DeserializationContext, SerializationConfig, DebugContext, SerializationPolicies, DataFormat, OdinSerializeAttribute, Utilities.Cache): they carry which members a value writes.
using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;

namespace OdinSerializer
{
    public enum DataFormat
    {
        Binary = 0,
        JSON = 1,
        Nodes = 2
    }

    public enum LoggingPolicy
    {
        LogErrors,
        LogWarningsAndErrors,
        Silent
    }

    [AttributeUsage(AttributeTargets.Field | AttributeTargets.Property, AllowMultiple = false, Inherited = true)]
    public class OdinSerializeAttribute : Attribute
    {
    }

    public interface ISerializationPolicy
    {
        string ID { get; }
        bool AllowNonSerializableTypes { get; }
        bool ShouldSerializeMember(MemberInfo member);
    }

    public sealed class CustomSerializationPolicy : ISerializationPolicy
    {
        readonly Func<MemberInfo, bool> _shouldSerialize;

        public CustomSerializationPolicy(string id, bool allowNonSerializableTypes, Func<MemberInfo, bool> shouldSerializeFunc)
        {
            ID = id;
            AllowNonSerializableTypes = allowNonSerializableTypes;
            _shouldSerialize = shouldSerializeFunc;
        }

        public string ID { get; }
        public bool AllowNonSerializableTypes { get; }

        public bool ShouldSerializeMember(MemberInfo member) => _shouldSerialize(member);
    }

    /// <summary>
    /// A field marked both [NonSerialized] and [OdinSerialize] is left out by the Unity rule in
    /// this stub, whereas in OdinSerializer the [OdinSerialize] mark wins over [NonSerialized].
    /// </summary>
    public static class SerializationPolicies
    {
        static bool Marked(MemberInfo m) => m.IsDefined(typeof(OdinSerializeAttribute), true) || m.IsDefined(typeof(SerializeField), true);

        // Every field, public or not (auto-properties through their backing fields), except [NonSerialized] ones.
        public static ISerializationPolicy Everything { get; } = new CustomSerializationPolicy("OdinSerializerPolicies.Everything", true,
            m => m is FieldInfo f && !f.IsDefined(typeof(NonSerializedAttribute), false) || m is PropertyInfo && m.IsDefined(typeof(OdinSerializeAttribute), true));

        // Unity's rule: public fields, and others marked [SerializeField] or [OdinSerialize].
        public static ISerializationPolicy Unity { get; } = new CustomSerializationPolicy("OdinSerializerPolicies.Unity", true,
            m => m is FieldInfo f && !f.IsDefined(typeof(NonSerializedAttribute), false) && (f.IsPublic || Marked(f)) || m is PropertyInfo && m.IsDefined(typeof(OdinSerializeAttribute), true));

        // Only members marked [SerializeField] or [OdinSerialize].
        public static ISerializationPolicy Strict { get; } = new CustomSerializationPolicy("OdinSerializerPolicies.Strict", false,
            m => (m is FieldInfo || m is PropertyInfo) && Marked(m));
    }

    public class DebugContext
    {
        public LoggingPolicy LoggingPolicy { get; set; } = LoggingPolicy.LogErrors;

        internal void LogWarning(string message)
        {
            if (LoggingPolicy == LoggingPolicy.LogWarningsAndErrors)
                Debug.LogWarning(message);
        }

        internal void LogError(string message)
        {
            if (LoggingPolicy != LoggingPolicy.Silent)
                Debug.LogError(message);
        }
    }

    public class SerializationConfig
    {
        public ISerializationPolicy SerializationPolicy { get; set; } = SerializationPolicies.Unity;
        public DebugContext DebugContext { get; set; } = new DebugContext();

        public void ResetToDefault()
        {
            SerializationPolicy = SerializationPolicies.Unity;
            DebugContext = new DebugContext();
        }
    }

    public sealed class SerializationContext
    {
        public SerializationConfig Config { get; set; } = new SerializationConfig();

        public void ResetToDefault() => Config.ResetToDefault();
    }

    public sealed class DeserializationContext
    {
        public SerializationConfig Config { get; set; } = new SerializationConfig();

        public void ResetToDefault() => Config.ResetToDefault();
    }
}

namespace OdinSerializer.Utilities
{
    // A pooled instance of T: Claim takes one (reset to its defaults), Dispose gives it back.
    public sealed class Cache<T> : IDisposable where T : class, new()
    {
        /// <summary>
        /// This pool has no size limit, unlike OdinSerializer's Cache, which keeps only a bounded
        /// number of free instances.
        /// </summary>
        static readonly Stack<Cache<T>> Free = new Stack<Cache<T>>();

        public T Value { get; private set; }
        public bool IsFree { get; private set; }

        Cache() => Value = new T();

        public static Cache<T> Claim()
        {
            Cache<T> cache;
            lock (Free)
                cache = Free.Count > 0 ? Free.Pop() : new Cache<T>();
            cache.IsFree = false;
            (cache.Value as SerializationContext)?.ResetToDefault();
            (cache.Value as DeserializationContext)?.ResetToDefault();
            return cache;
        }

        public static void Release(Cache<T> cache)
        {
            if (cache.IsFree)
                return;
            cache.IsFree = true;
            lock (Free)
                Free.Push(cache);
        }

        public static implicit operator T(Cache<T> cache) => cache?.Value;

        public void Release() => Release(this);

        void IDisposable.Dispose() => Release(this);
    }
}
