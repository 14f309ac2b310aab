// Stand-in for what Unity's serializer does to a scene object's serialized fields: no list, array, string or [Serializable] class left null, and references filled by one generic routine (the scene's values, which no scene file holds here).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;

namespace UnityEngine
{
    public static class SerializedFields
    {
        const int MaxDepth = 6;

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
                if (type.IsArray && type.GetArrayRank() == 1 && UnitySerializes(type.GetElementType()))
                    return Array.CreateInstance(type.GetElementType(), 0);
                if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(List<>) && UnitySerializes(type.GetGenericArguments()[0]))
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

        // An element type Unity's serializer keeps (System's own types but the primitives and string, e.g. Guid, it doesn't).
        static bool UnitySerializes(Type type) => type.IsPrimitive || type == typeof(string) || type.Namespace != "System";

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
        // Then each object holds the components that the game's code asks it for (see Asked).
        public static void WireReferences(GameObject root) => new Wiring(root).Run();

        sealed class Wiring
        {
            readonly GameObject _root;
            readonly List<Component> _held;
            readonly Queue<(Component, int)> _queue;

            public Wiring(GameObject root)
            {
                _root = root;
                _held = root.SelfAndDescendants().SelectMany(g => g.ComponentList).ToList();
                _queue = new Queue<(Component, int)>(_held.Select(c => (c, 0)));
            }

            public void Run()
            {
                while (_queue.Count > 0)
                {
                    var (component, depth) = _queue.Dequeue();
                    Wire(component, component, depth);
                    HoldAsked(component, depth);
                }
            }

            object Wire(object holder, Component owner, int depth)
            {
                foreach (var field in Of(holder.GetType()))
                {
                    var type = field.FieldType;
                    var value = field.GetValue(holder);
                    if (value != null && !(value is Object) && (type.IsSerializable && !type.IsPrimitive && !type.IsEnum && !type.IsArray && !type.IsGenericType && type != typeof(string)))
                    {
                        if (depth < MaxDepth)
                            field.SetValue(holder, Wire(value, owner, depth + 1));
                        continue;
                    }
                    if ((value is Object o && o) || !(type == typeof(GameObject) || typeof(Component).IsAssignableFrom(type)))
                        continue;
                    if (field.DeclaringType == typeof(UI.Toggle) && type == typeof(UI.ToggleGroup))
                        continue; // a toggle's group is only what the scene sets: Unity's UI menu makes a toggle with none
                    var made = Concrete(type);
                    if (made == null)
                        continue;
                    var existing = IsGameBehaviour(type) ? _held.FirstOrDefault(type.IsInstanceOfType) : null;
                    if (existing != null)
                    {
                        field.SetValue(holder, existing);
                        continue;
                    }
                    if (depth >= MaxDepth)
                        continue;
                    var child = Child(owner.transform, field.Name, depth);
                    field.SetValue(holder, type == typeof(GameObject) ? (object)child : Hold(child, made, depth));
                }
                return holder;
            }

            // A bare child (with a RectTransform, as UI objects have) whose components are wired in turn.
            GameObject Child(Transform parent, string name, int depth)
            {
                var child = new GameObject(name, false);
                if (!GameObject.All.Contains(_root))
                    GameObject.All.Remove(child);
                child.AddComponentRaw(typeof(RectTransform));
                child.transform.SetParent(parent, false);
                foreach (var c in child.ComponentList)
                    Enqueue(c, depth + 1);
                return child;
            }

            // The object's component of that type, added (and wired in turn) when it has none.
            Component Hold(GameObject go, Type type, int depth)
            {
                var component = go.GetComponent(type);
                if (component != null)
                    return component;
                var count = go.ComponentList.Count;
                component = go.AddComponentSilently(type);
                foreach (var c in go.ComponentList.Skip(count))
                    Enqueue(c, depth + 1);
                return component;
            }

            void Enqueue(Component c, int depth)
            {
                _held.Add(c);
                _queue.Enqueue((c, depth));
            }

            void HoldAsked(Component component, int depth)
            {
                var asked = Asked(component.GetType());
                foreach (var (field, type, inChildren) in asked.OnFields)
                {
                    var value = field.GetValue(component);
                    var go = value as GameObject ?? (value as Component)?.gameObject;
                    if (go && !(inChildren && go.GetComponentInChildren(type, true) != null))
                        Hold(go, type, depth);
                }
                foreach (var type in asked.OnSelf)
                    Hold(component.gameObject, type, depth);
                foreach (var type in asked.InChildren)
                    if (component.gameObject.GetComponentInChildren(type, true) == null)
                        Hold(Child(component.transform, type.Name, depth), type, depth);
            }
        }

        // The type a field of that type is given: an abstract one gets nothing, but for the UI's Graphic and TMP_Text,
        // which get what Unity's UI menu makes.
        static Type Concrete(Type type)
        {
            if (type == typeof(UI.Graphic))
                return typeof(UI.Image);
            if (type == typeof(TMPro.TMP_Text))
                return typeof(TMPro.TextMeshProUGUI);
            return type.IsAbstract ? null : type;
        }

        // What a game component's code asks its objects for, read from the IL of its methods (and of their lambdas and
        // coroutines): GetComponent<T>() or GetComponentInChildren<T>() called on one of its GameObject or Component
        // fields (or on what Instantiate or a pool makes of one), on its own object, or on its own children. A scene or
        // prefab that the code works with holds these, so the stand-in's bare objects are given them.
        sealed class AskedComponents
        {
            public readonly List<(FieldInfo, Type, bool)> OnFields = new List<(FieldInfo, Type, bool)>(); // (field, type, asked in its children)
            public readonly List<Type> OnSelf = new List<Type>();
            public readonly List<Type> InChildren = new List<Type>();
        }

        static readonly Dictionary<Type, AskedComponents> AskedCache = new Dictionary<Type, AskedComponents>();

        static AskedComponents Asked(Type type)
        {
            if (AskedCache.TryGetValue(type, out var asked))
                return asked;
            asked = AskedCache[type] = new AskedComponents();
            for (var t = type; t != null && t.Assembly != typeof(SerializedFields).Assembly; t = t.BaseType)
                foreach (var method in MethodsOf(t))
                    ReadAsks(type, method, asked);
            return asked;
        }

        static IEnumerable<MethodBase> MethodsOf(Type t)
        {
            const BindingFlags all = BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;
            foreach (var m in t.GetMethods(all))
                yield return m;
            foreach (var nested in t.GetNestedTypes(BindingFlags.NonPublic | BindingFlags.Public))
                if (!nested.ContainsGenericParameters)
                    foreach (var m in MethodsOf(nested))
                        yield return m;
        }

        static void ReadAsks(Type type, MethodBase method, AskedComponents asked)
        {
            FieldInfo first = null;
            bool self = false;
            var locals = new Dictionary<object, FieldInfo>(); // the locals (and lambdas' captured or coroutines' hoisted ones) that hold what a field's object gave
            var instructions = ILInstructions.Read(method).ToList();
            for (var i = 0; i < instructions.Count; i++)
            {
                var ins = instructions[i];
                var code = ins.Code;
                if (code.Name.StartsWith("stloc"))
                {
                    locals[ins.Index] = first;
                    first = null;
                    self = false;
                    continue;
                }
                if (code.Name.StartsWith("ldloc") && !code.Name.StartsWith("ldloca"))
                {
                    if (first == null && locals.TryGetValue(ins.Index, out var held))
                        first = held;
                    self = false;
                    continue;
                }
                if (code == OpCodes.Ldarg_0)
                {
                    self = !method.IsStatic && typeof(Component).IsAssignableFrom(method.DeclaringType);
                    continue;
                }
                if (code == OpCodes.Stfld && ILInstructions.Field(method.Module, ins.Token) is FieldInfo captured && (captured.DeclaringType.Name.Contains("<>c__DisplayClass") || captured.Name.Contains(">5__")))
                {
                    locals[captured] = first;
                    first = null;
                    self = false;
                    continue;
                }
                if (code == OpCodes.Ldfld)
                {
                    var f = ILInstructions.Field(method.Module, ins.Token);
                    if (f != null && first == null && locals.TryGetValue(f, out var capturedFrom))
                        first = capturedFrom;
                    else if (f != null && f.Name == "<>4__this" && typeof(Component).IsAssignableFrom(f.FieldType))
                        self = true;
                    else if (f != null && first == null && f.DeclaringType.IsAssignableFrom(type) && (f.FieldType == typeof(GameObject) || typeof(Component).IsAssignableFrom(f.FieldType)))
                        first = f;
                    else
                        self = false;
                    continue;
                }
                if (code == OpCodes.Call || code == OpCodes.Callvirt)
                {
                    var m = ILInstructions.Method(method.Module, ins.Token);
                    if (m != null && m.IsGenericMethod && (m.Name == "GetComponent" || m.Name == "GetComponentInChildren")
                        && (m.DeclaringType == typeof(GameObject) || m.DeclaringType == typeof(Component)))
                    {
                        var wanted = Concrete(m.GetGenericArguments()[0]);
                        // if (GetComponent<T>()) only tests whether the object holds one: not an ask
                        var tested = i + 1 < instructions.Count && instructions[i + 1].Code == OpCodes.Call
                            && ILInstructions.Method(method.Module, instructions[i + 1].Token)?.Name == "op_Implicit";
                        if (wanted != null && typeof(Component).IsAssignableFrom(wanted) && !tested)
                        {
                            if (first != null)
                                asked.OnFields.Add((first, wanted, m.Name == "GetComponentInChildren"));
                            else if (self)
                                (m.Name == "GetComponent" ? asked.OnSelf : asked.InChildren).Add(wanted);
                        }
                        if (m.Name != "GetComponent")
                            first = null; // what GetComponent gives is on the same object

                    }
                    else if (m == null || m.ReturnType == typeof(void) || m.Name == "Find" || m.Name == "GetChild")
                        first = null;
                    self = false;
                    continue;
                }
                if (code.FlowControl == FlowControl.Branch || code.FlowControl == FlowControl.Cond_Branch || code.FlowControl == FlowControl.Return
                    || code == OpCodes.Pop || code == OpCodes.Stfld || code.Name.StartsWith("starg"))
                    first = null;
                self = false;
            }
        }

        static bool IsGameBehaviour(Type type) =>
            typeof(MonoBehaviour).IsAssignableFrom(type) && !(type.Namespace ?? "").StartsWith("UnityEngine") && !(type.Namespace ?? "").StartsWith("TMPro");
    }
}
