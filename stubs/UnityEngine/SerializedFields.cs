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

        // A null serialized list, array, string or [Serializable] class becomes an empty one, as Unity's serializer leaves
        // it, also inside [Serializable] classes and structs and the elements of arrays and lists.
        internal static void FillDefaults(object target, int depth = 0)
        {
            foreach (var field in Of(target.GetType()))
            {
                var value = field.GetValue(target);
                var filled = Filled(field.FieldType, value, depth);
                if (!ReferenceEquals(filled, value) || field.FieldType.IsValueType)
                    field.SetValue(target, filled);
            }
        }

        static object Filled(Type type, object value, int depth)
        {
            if (depth >= MaxDepth)
                return value;
            if (value == null)
            {
                if (type == typeof(string))
                    return "";
                if (type.IsArray && type.GetArrayRank() == 1)
                    return Array.CreateInstance(type.GetElementType(), 0);
                if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(List<>))
                    return Activator.CreateInstance(type);
                if (!IsSerializedValue(type) || type.IsValueType)
                    return null;
                value = New(type);
            }
            if (value is IList list && (type.IsArray || type.IsGenericType))
            {
                var element = type.IsArray ? type.GetElementType() : type.GetGenericArguments()[0];
                if (IsSerializedValue(element))
                    for (int i = 0; i < list.Count; i++)
                        list[i] = Filled(element, list[i], depth + 1);
            }
            else if (IsSerializedValue(type))
                FillDefaults(value, depth + 1);
            return value;
        }

        // A [Serializable] class or struct of fields (not an engine object, a delegate or a dictionary).
        static bool IsSerializedValue(Type type) =>
            type.IsSerializable && !type.IsPrimitive && !type.IsEnum && !type.IsArray && type != typeof(string) && !type.IsAbstract
            && !typeof(Object).IsAssignableFrom(type) && !typeof(Delegate).IsAssignableFrom(type) && !typeof(IEnumerable).IsAssignableFrom(type);

        // An instance made as Unity's serializer makes one: by its parameterless constructor, or with none run.
        internal static object New(Type type) =>
            type.GetConstructor(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null) != null
                ? Activator.CreateInstance(type, true)
                : System.Runtime.CompilerServices.RuntimeHelpers.GetUninitializedObject(type);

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
                if ((value is Object o && o) || !(type == typeof(GameObject) || typeof(Component).IsAssignableFrom(type)))
                    continue;
                // an abstract field is left alone, but for the UI's Graphic and TMP_Text: they get what Unity's UI menu makes
                var made = type == typeof(UI.Graphic) ? typeof(UI.Image) : type == typeof(TMPro.TMP_Text) ? typeof(TMPro.TextMeshProUGUI) : type;
                if (made.IsAbstract)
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
                field.SetValue(holder, type == typeof(GameObject) ? (object)child : child.GetComponent(made) ?? child.AddComponentSilently(made));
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
