// Stand-in for what Unity's serializer does to a scene object's serialized fields: no list, array, string or [Serializable] class left null, and references filled by one generic routine (the scene's values, which no scene file holds here).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public static class SerializedFields
    {
        const int MaxDepth = 4;

        // Unity's serialized fields: public or [SerializeField], not static, readonly or [NonSerialized].
        internal static IEnumerable<FieldInfo> Of(Type type)
        {
            for (var t = type; t != null && t != typeof(object); t = t.BaseType)
                foreach (var field in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    if (!field.IsInitOnly && field.GetCustomAttribute<NonSerializedAttribute>() == null && (field.IsPublic || field.GetCustomAttribute<SerializeField>() != null))
                        yield return field;
        }

        // A null serialized list, array, string or [Serializable] class becomes an empty one, as Unity's serializer leaves it.
        internal static void FillDefaults(object target, int depth = 0)
        {
            foreach (var field in Of(target.GetType()))
            {
                var type = field.FieldType;
                object value = field.GetValue(target);
                if (depth < MaxDepth && type.IsValueType && !type.IsPrimitive && !type.IsEnum && type.IsSerializable)
                {
                    FillDefaults(value, depth + 1);
                    field.SetValue(target, value);
                    continue;
                }
                if (value != null)
                    continue;
                if (type == typeof(string))
                    value = "";
                else if (type.IsArray && type.GetArrayRank() == 1)
                    value = Array.CreateInstance(type.GetElementType(), 0);
                else if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(List<>))
                    value = Activator.CreateInstance(type);
                else if (depth < MaxDepth && type.IsClass && !type.IsAbstract && type.IsSerializable && !typeof(Object).IsAssignableFrom(type)
                         && !typeof(Delegate).IsAssignableFrom(type) && !typeof(IDictionary).IsAssignableFrom(type) && type.GetConstructor(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null) != null)
                {
                    value = Activator.CreateInstance(type, true);
                    FillDefaults(value, depth + 1);
                }
                if (value != null)
                    field.SetValue(target, value);
            }
        }

        // The scene's references: each null serialized field of a GameObject or Component type (also inside a
        // [Serializable] class or struct field) gets a bare child named after the field, holding that component and
        // wired the same way; a game MonoBehaviour that the objects already hold is referenced instead of made twice.
        public static void WireReferences(GameObject root)
        {
            var held = root.SelfAndDescendants().SelectMany(g => g.ComponentList).ToList();
            var queue = new Queue<(Component, int)>(held.Select(c => (c, 0)));
            while (queue.Count > 0)
            {
                var (component, depth) = queue.Dequeue();
                Wire(component, component, depth, root, held, queue);
            }
        }

        static object Wire(object holder, Component owner, int depth, GameObject root, List<Component> held, Queue<(Component, int)> queue)
        {
            foreach (var field in Of(holder.GetType()))
            {
                var type = field.FieldType;
                var value = field.GetValue(holder);
                if (value != null && !(value is Object) && (type.IsSerializable && !type.IsPrimitive && !type.IsEnum && !type.IsArray && !type.IsGenericType && type != typeof(string)))
                {
                    if (depth < MaxDepth)
                        field.SetValue(holder, Wire(value, owner, depth + 1, root, held, queue));
                    continue;
                }
                if (type.IsAbstract || (value is Object o && o) || !(type == typeof(GameObject) || typeof(Component).IsAssignableFrom(type)))
                    continue;
                var existing = IsGameBehaviour(type) ? held.FirstOrDefault(type.IsInstanceOfType) : null;
                if (existing != null)
                {
                    field.SetValue(holder, existing);
                    continue;
                }
                if (depth >= MaxDepth)
                    continue;
                var child = new GameObject(field.Name, false);
                if (!GameObject.All.Contains(root))
                    GameObject.All.Remove(child);
                child.AddComponentRaw(typeof(RectTransform));
                child.transform.SetParent(owner.transform, false);
                field.SetValue(holder, type == typeof(GameObject) ? (object)child : child.GetComponent(type) ?? child.AddComponentSilently(type));
                foreach (var added in child.ComponentList)
                {
                    held.Add(added);
                    queue.Enqueue((added, depth + 1));
                }
            }
            return holder;
        }

        static bool IsGameBehaviour(Type type) =>
            typeof(MonoBehaviour).IsAssignableFrom(type) && !(type.Namespace ?? "").StartsWith("UnityEngine") && !(type.Namespace ?? "").StartsWith("TMPro");
    }
}
