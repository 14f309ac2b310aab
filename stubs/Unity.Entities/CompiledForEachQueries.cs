// Stand-in for what Unity's Entities code generation does when a system is created: it makes the queries of the
// Entities.ForEach calls and GetSingleton<T>() accesses in the system's OnUpdate (so that they count for whether the system runs) and stores those
// asked for with WithStoreEntityQueryInField in their fields, before OnCreate. Here they are read from OnUpdate's IL.
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;

namespace Unity.Entities
{
    internal static class CompiledForEachQueries
    {
        static readonly Dictionary<short, OpCode> OpCodesByValue = new Dictionary<short, OpCode>();
        static readonly string[] SingletonAccess = { "GetSingleton", "SetSingleton", "GetSingletonEntity", "HasSingleton" };
        static readonly MethodInfo SingletonQuery = typeof(ComponentSystemBase).GetMethod("SingletonQuery", BindingFlags.Instance | BindingFlags.NonPublic);

        static CompiledForEachQueries()
        {
            foreach (var field in typeof(OpCodes).GetFields(BindingFlags.Public | BindingFlags.Static))
                if (field.GetValue(null) is OpCode code)
                    OpCodesByValue[code.Value] = code;
        }

        internal static void Create(SystemBase system)
        {
            MethodInfo onUpdate = null;
            for (var type = system.GetType(); onUpdate == null && type != null && type != typeof(SystemBase); type = type.BaseType)
                onUpdate = type.GetMethod("OnUpdate", BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
            var il = onUpdate?.GetMethodBody()?.GetILAsByteArray();
            if (il == null || onUpdate.DeclaringType.ContainsGenericParameters)
                return;

            var module = onUpdate.Module;
            ForEachLambdaJobDescription chain = null;
            MethodInfo lambda = null, lastFunction = null;
            FieldInfo storeField = null, lastFieldAddress = null;
            int lastConstant = 0;

            for (int pc = 0; pc < il.Length;)
            {
                short value = il[pc++];
                if (value == 0xFE)
                    value = (short)(0xFE00 | il[pc++]);
                if (!OpCodesByValue.TryGetValue(value, out var code))
                    return;
                int operandStart = pc;
                pc += OperandSize(code.OperandType, il, pc);
                int token = code.OperandType == OperandType.InlineMethod || code.OperandType == OperandType.InlineField || code.OperandType == OperandType.InlineI
                    ? BitConverter.ToInt32(il, operandStart) : 0;

                if (code == OpCodes.Ldftn)
                    lastFunction = Resolve(module, token) as MethodInfo;
                else if (code == OpCodes.Ldflda)
                    lastFieldAddress = module.ResolveField(token);
                else if (code == OpCodes.Ldc_I4)
                    lastConstant = token;
                else if (code == OpCodes.Ldc_I4_S)
                    lastConstant = (sbyte)il[operandStart];
                else if (code.Value >= OpCodes.Ldc_I4_0.Value && code.Value <= OpCodes.Ldc_I4_8.Value)
                    lastConstant = code.Value - OpCodes.Ldc_I4_0.Value;
                else if (code == OpCodes.Call || code == OpCodes.Callvirt)
                {
                    var method = Resolve(module, token) as MethodInfo;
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

        static MemberInfo Resolve(Module module, int token)
        {
            try
            {
                return module.ResolveMethod(token);
            }
            catch (ArgumentException)
            {
                return null;
            }
        }

        static int OperandSize(OperandType type, byte[] il, int at)
        {
            switch (type)
            {
                case OperandType.InlineNone:
                    return 0;
                case OperandType.ShortInlineBrTarget:
                case OperandType.ShortInlineI:
                case OperandType.ShortInlineVar:
                    return 1;
                case OperandType.InlineVar:
                    return 2;
                case OperandType.InlineI8:
                case OperandType.InlineR:
                    return 8;
                case OperandType.InlineSwitch:
                    return 4 + 4 * BitConverter.ToInt32(il, at);
                default:
                    return 4;
            }
        }
    }
}
