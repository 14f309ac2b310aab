// Stand-in for Unity.Entities' entity remapping: rewrites the Entity fields of copied components (prefab groups, command buffer placeholders).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Unity.Collections;

namespace Unity.Entities
{
    internal static class EntityRemapping
    {
        static readonly Dictionary<Type, FieldInfo[]> Plans = new Dictionary<Type, FieldInfo[]>();

        // The fields of a type that hold an Entity, directly or inside a nested struct.
        static FieldInfo[] Plan(Type type)
        {
            lock (Plans)
            {
                if (Plans.TryGetValue(type, out var plan))
                    return plan;
                Plans[type] = new FieldInfo[0];
                plan = type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
                    .Where(f => f.FieldType == typeof(Entity) ||
                                f.FieldType.IsValueType && !f.FieldType.IsPrimitive && !f.FieldType.IsEnum && f.FieldType != type && Plan(f.FieldType).Length > 0)
                    .ToArray();
                Plans[type] = plan;
                return plan;
            }
        }

        public static T Remap<T>(T value, Func<Entity, Entity> map)
        {
            if (value == null)
                return value;
            var type = value.GetType();
            if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(GrowList<>))
            {
                typeof(EntityRemapping).GetMethod(nameof(RemapList), BindingFlags.NonPublic | BindingFlags.Static)
                    .MakeGenericMethod(type.GetGenericArguments()[0]).Invoke(null, new object[] { value, map });
                return value;
            }
            if (Plan(type).Length == 0)
                return value;
            return (T)RemapBoxed(value, map);
        }

        static void RemapList<TElement>(GrowList<TElement> list, Func<Entity, Entity> map)
        {
            for (int i = 0; i < list.Count; i++)
                list.Items[i] = Remap(list.Items[i], map);
        }

        static object RemapBoxed(object boxed, Func<Entity, Entity> map)
        {
            if (boxed is Entity entity)
                return map(entity);
            foreach (var field in Plan(boxed.GetType()))
                field.SetValue(boxed, RemapBoxed(field.GetValue(boxed), map));
            return boxed;
        }
    }
}
