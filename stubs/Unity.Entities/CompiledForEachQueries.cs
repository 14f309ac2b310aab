// Stand-in for what Unity's Entities code generation does when a system is created: it makes the queries of the
// Entities.ForEach calls and GetSingleton<T>() accesses in the system's OnUpdate (so that they count for whether the system runs) and stores those
// asked for with WithStoreEntityQueryInField in their fields, before OnCreate. Here they are read from OnUpdate's IL.
using System;
using System.Reflection;
using System.Reflection.Emit;
using UnityEngine;

namespace Unity.Entities
{
    internal static class CompiledForEachQueries
    {
        static readonly string[] SingletonAccess = { "GetSingleton", "SetSingleton", "GetSingletonEntity", "HasSingleton" };
        static readonly MethodInfo SingletonQuery = typeof(ComponentSystemBase).GetMethod("SingletonQuery", BindingFlags.Instance | BindingFlags.NonPublic);

        internal static void Create(SystemBase system)
        {
            MethodInfo onUpdate = null;
            for (var type = system.GetType(); onUpdate == null && type != null && type != typeof(SystemBase); type = type.BaseType)
                onUpdate = type.GetMethod("OnUpdate", BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
            if (onUpdate == null || onUpdate.DeclaringType.ContainsGenericParameters)
                return;

            var module = onUpdate.Module;
            ForEachLambdaJobDescription chain = null;
            MethodInfo lambda = null, lastFunction = null;
            FieldInfo storeField = null, lastFieldAddress = null;
            int lastConstant = 0;

            foreach (var instruction in ILInstructions.Read(onUpdate))
            {
                var code = instruction.Code;
                int token = instruction.Token;
                if (code == OpCodes.Ldftn)
                    lastFunction = ILInstructions.Method(module, token);
                else if (code == OpCodes.Ldflda)
                    lastFieldAddress = ILInstructions.Field(module, token);
                else if (code == OpCodes.Ldc_I4)
                    lastConstant = token;
                else if (code == OpCodes.Ldc_I4_S)
                    lastConstant = instruction.ShortValue;
                else if (code.Value >= OpCodes.Ldc_I4_0.Value && code.Value <= OpCodes.Ldc_I4_8.Value)
                    lastConstant = code.Value - OpCodes.Ldc_I4_0.Value;
                else if (code == OpCodes.Call || code == OpCodes.Callvirt)
                {
                    var method = ILInstructions.Method(module, token);
                    if (method == null)
                        continue;
                    if (method.Name == "get_Entities" && typeof(SystemBase).IsAssignableFrom(method.DeclaringType))
                    {
                        chain = new ForEachLambdaJobDescription(system);
                        lambda = null;
                        storeField = null;
                        continue;
                    }
                    // GetSingleton<T>() and its kin are compiled into a query made when the system is created
                    if (method.IsGenericMethod && method.DeclaringType == typeof(ComponentSystemBase) && Array.IndexOf(SingletonAccess, method.Name) >= 0)
                        SingletonQuery.MakeGenericMethod(method.GetGenericArguments()).Invoke(system, null);
                    if (chain == null || method.DeclaringType != typeof(ForEachLambdaJobDescription))
                        continue;
                    switch (method.Name)
                    {
                        case "WithAll":
                        case "WithAny":
                        case "WithNone":
                        case "WithChangeFilter":
                            method.Invoke(chain, null);
                            break;
                        case "WithEntityQueryOptions":
                            // The options are the last 32-bit integer constant loaded before the
                            // call, so only options written as a literal in OnUpdate are seen;
                            // code generation reads the argument from source.
                            method.Invoke(chain, new object[] { (EntityQueryOptions)lastConstant });
                            break;
                        case "WithStoreEntityQueryInField":
                            storeField = lastFieldAddress;
                            break;
                        case "ForEach":
                            lambda = lastFunction;
                            break;
                        case "Run":
                        case "Schedule":
                        case "ScheduleParallel":
                        case "ScheduleSingle":
                            // A Run or Schedule with no lambda seen since get_Entities makes no
                            // query, and the chain ends either way, so later chain calls count
                            // only after get_Entities starts a new one.
                            if (lambda != null)
                            {
                                var query = chain.ResolveCompiled(lambda);
                                if (storeField != null && storeField.FieldType == typeof(EntityQuery) && storeField.DeclaringType.IsInstanceOfType(system))
                                    storeField.SetValue(system, query);
                            }
                            chain = null;
                            break;
                    }
                }
            }
        }
    }
}
