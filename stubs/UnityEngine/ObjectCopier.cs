// Stand-in for Unity's UnityEngine.Object cloning (Instantiate): copies an object, its children and serialized fields, pointing references inside the copy at the copies.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    static class ObjectCopier
    {
        public static Object Copy(Object original, Transform parent)
        {
            var map = new Dictionary<Object, Object>();
            Object result;
            if (original is GameObject go)
                result = CopyHierarchy(go, parent, map);
            else if (original is Component c)
            {
                CopyHierarchy(c.gameObject, parent, map);
                result = map[c];
            }
            else
            {
                result = (Object)Activator.CreateInstance(original.GetType(), true);
                map[original] = result;
                CopyFields(original, result, map, 0);
                StandInEngine.LooseObjects.Add(result);
                result.name = original.name + "(Clone)";
                return result;
            }

            foreach (var pair in map)
                if (pair.Key is Component from)
                    CopyFields(from, pair.Value, map, 0);
            foreach (var pair in map)
                if (pair.Value is GameObject copy && copy.activeInHierarchy)
                    copy.RunAwakeAndEnable();
            return result;
        }

        static GameObject CopyHierarchy(GameObject source, Transform parent, Dictionary<Object, Object> map)
        {
            var copy = new GameObject(map.Count == 0 ? source.name + "(Clone)" : source.name, false);
            copy.AddComponentRaw(source.transform.GetType());
            map[source] = copy;
            copy.tag = source.tag;
            copy.layer = source.layer;
            copy.SetActiveFlag(source.activeSelf);
            map[source.transform] = copy.transform;
            copy.transform.CopyValues(source.transform);
            copy.transform.SetParent(parent, false);
            foreach (var c in source.ComponentList)
                if (!(c is Transform))
                    map[c] = copy.AddComponentRaw(c.GetType());
            foreach (Transform child in source.transform)
                CopyHierarchy(child.gameObject, copy.transform, map);
            return copy;
        }

        // Unity nests serialized plain classes only this deep.
        const int MaxDepth = 10;

        static void CopyFields(object from, object to, Dictionary<Object, Object> map, int depth = 0)
        {
            for (var type = from.GetType(); type != null && type != typeof(Component) && type != typeof(Object) && type != typeof(object); type = type.BaseType)
            {
                foreach (var field in type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    if (field.IsNotSerialized || field.IsInitOnly)
                        continue;
                    if (!field.IsPublic && field.GetCustomAttribute<SerializeField>() == null)
                        continue;
                    field.SetValue(to, Remap(field.GetValue(from), map, depth));
                }
            }
            if (from is Behaviour b)
                ((Behaviour)to).SetEnabledFlag(b.enabled);
        }

        // Objects of the copied hierarchy are pointed at their copies; arrays, lists and [Serializable] plain classes
        // and structs are copied, as Unity's serialization copies them; anything else is shared.
        static object Remap(object value, Dictionary<Object, Object> map, int depth)
        {
            if (value == null || value is string || depth > MaxDepth)
                return value;
            if (value is Object o)
                return map.TryGetValue(o, out var mapped) ? mapped : o;
            var type = value.GetType();
            if (value is Array array)
            {
                var copy = (Array)array.Clone();
                if (!type.GetElementType().IsPrimitive && !type.GetElementType().IsEnum)
                    for (int i = 0; i < copy.Length; i++)
                        copy.SetValue(Remap(copy.GetValue(i), map, depth + 1), i);
                return copy;
            }
            if (value is IList list && type.IsGenericType)
            {
                var copy = (IList)Activator.CreateInstance(type);
                foreach (var item in list)
                    copy.Add(Remap(item, map, depth + 1));
                return copy;
            }
            // Returned as is, so the copy shares the object. In Unity, Instantiate does not copy a
            // field whose type its serializer does not handle, so the clone keeps what its own
            // construction set.
            if (type.IsPrimitive || type.IsEnum || type.GetCustomAttribute<SerializableAttribute>() == null || typeof(Delegate).IsAssignableFrom(type))
                return value;
            if (type.IsValueType)
            {
                var boxed = value;
                CopyFields(value, boxed, map, depth + 1);
                return boxed;
            }
            // The copy is built as the value's runtime type. Without [SerializeReference], Unity
            // rebuilds a serialized plain-class field as the field's declared type, which drops a
            // subclass.
            var instance = type.GetConstructor(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null) != null
                ? Activator.CreateInstance(type, true)
                : System.Runtime.CompilerServices.RuntimeHelpers.GetUninitializedObject(type);
            CopyFields(value, instance, map, depth + 1);
            return instance;
        }
    }
}
