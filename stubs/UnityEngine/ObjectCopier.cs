// Stand-in for Unity's object cloning: Instantiate copies a GameObject, its children and components (public and
// [SerializeField] fields), and points references inside the copy at the copied objects.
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
                CopyFields(original, result, map);
                StandInEngine.LooseObjects.Add(result);
                result.name = original.name + "(Clone)";
                return result;
            }

            foreach (var pair in map)
                if (pair.Key is Component from)
                    CopyFields(from, pair.Value, map);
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

        static void CopyFields(object from, object to, Dictionary<Object, Object> map)
        {
            for (var type = from.GetType(); type != null && type != typeof(Component) && type != typeof(Object); type = type.BaseType)
            {
                foreach (var field in type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    if (field.IsNotSerialized || field.IsInitOnly)
                        continue;
                    if (!field.IsPublic && field.GetCustomAttribute<SerializeField>() == null)
                        continue;
                    field.SetValue(to, Remap(field.GetValue(from), map));
                }
            }
        }

        static object Remap(object value, Dictionary<Object, Object> map)
        {
            if (value is Object o)
                return map.TryGetValue(o, out var mapped) ? mapped : o;
            if (value is Array array && !array.GetType().GetElementType().IsValueType)
            {
                var copy = (Array)array.Clone();
                for (int i = 0; i < copy.Length; i++)
                    copy.SetValue(Remap(copy.GetValue(i), map), i);
                return copy;
            }
            if (value is IList list && value.GetType().IsGenericType && !(value is Array))
            {
                var copy = (IList)Activator.CreateInstance(value.GetType());
                foreach (var item in list)
                    copy.Add(Remap(item, map));
                return copy;
            }
            return value;
        }
    }
}
