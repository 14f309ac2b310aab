// Part of the stand-in engine (not a Unity type): reads a method body's IL, for the stand-ins that do what Unity's
// code generation and scene data would (ECS queries made at system creation, the components a scene's objects hold).
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;

namespace UnityEngine
{
    internal readonly struct ILInstruction
    {
        public readonly OpCode Code;
        public readonly int Token;      // the metadata token of a method, field or type operand, or an int32 constant
        public readonly int ShortValue; // a one-byte constant operand
        public readonly int Index;      // the local or argument that a ldloc/stloc/ldarg/starg names

        public ILInstruction(OpCode code, int token, int shortValue, int index)
        {
            Code = code;
            Token = token;
            ShortValue = shortValue;
            Index = index;
        }
    }

    internal static class ILInstructions
    {
        static readonly Dictionary<short, OpCode> OpCodesByValue = new Dictionary<short, OpCode>();

        static ILInstructions()
        {
            foreach (var field in typeof(OpCodes).GetFields(BindingFlags.Public | BindingFlags.Static))
                if (field.GetValue(null) is OpCode code)
                    OpCodesByValue[code.Value] = code;
        }

        // The method's instructions in order; reading stops at an opcode that isn't known.
        public static IEnumerable<ILInstruction> Read(MethodBase method)
        {
            byte[] il;
            try
            {
                il = method.GetMethodBody()?.GetILAsByteArray();
            }
            catch (Exception e) when (e is InvalidOperationException || e is BadImageFormatException)
            {
                yield break;
            }
            if (il == null)
                yield break;
            for (int pc = 0; pc < il.Length;)
            {
                short value = il[pc++];
                if (value == 0xFE)
                    value = (short)(0xFE00 | il[pc++]);
                if (!OpCodesByValue.TryGetValue(value, out var code))
                    yield break;
                int operandStart = pc;
                pc += OperandSize(code.OperandType, il, pc);
                int token = code.OperandType == OperandType.InlineMethod || code.OperandType == OperandType.InlineField || code.OperandType == OperandType.InlineI || code.OperandType == OperandType.InlineTok || code.OperandType == OperandType.InlineType
                    ? BitConverter.ToInt32(il, operandStart) : 0;
                int index = code.OperandType == OperandType.ShortInlineVar ? il[operandStart]
                    : code.OperandType == OperandType.InlineVar ? BitConverter.ToUInt16(il, operandStart)
                    : code.Name.Length > 6 && code.Name[5] == '.' && char.IsDigit(code.Name[6]) ? code.Name[6] - '0' : -1; // ldloc.0 .. stloc.3
                yield return new ILInstruction(code, token, code.OperandType == OperandType.ShortInlineI ? (sbyte)il[operandStart] : 0, index);
            }
        }

        public static MethodInfo Method(Module module, int token)
        {
            try
            {
                return module.ResolveMethod(token) as MethodInfo;
            }
            catch (ArgumentException)
            {
                return null;
            }
        }

        public static FieldInfo Field(Module module, int token)
        {
            try
            {
                return module.ResolveField(token);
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
