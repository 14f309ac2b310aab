// Stand-in for the Pixel Crushers Dialogue System's Lua (Run, IsTrue, Environment, RegisterFunction, Result, LuaTableWrapper): one MoonSharp state for the game.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using Language.Lua;
using MoonSharp.Interpreter;
using UnityEngine;

namespace PixelCrushers.DialogueSystem
{
    public static class Lua
    {
        static Script _state;
        static LuaTable _environment;

        // The state, made on first use with the Dialogue System's tables and quest functions.
        internal static Script State
        {
            get
            {
                if (_state == null)
                {
                    // MoonSharp takes the UnityEngine stand-ins for Unity and prints that it can't load scripts from
                    // Unity's Resources; no script is loaded that way, so that line is kept off the console.
                    var console = Console.Out;
                    Console.SetOut(System.IO.TextWriter.Null);
                    try
                    {
                        System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(Script).TypeHandle);
                    }
                    finally
                    {
                        Console.SetOut(console);
                    }
                    _state = new Script(CoreModules.Preset_Complete);
                    _state.Options.DebugPrint = message => Debug.Log(message);
                    DialogueLua.ClearTables();
                    QuestLog.RegisterLuaFunctions();
                }
                return _state;
            }
        }

        // The global table.
        public static LuaTable Environment => _environment ?? (_environment = (LuaTable)LuaValue.FromDyn(DynValue.NewTable(State.Globals)));

        public static readonly Result noResult = new Result(LuaNil.Nil);

        public static Result Run(string luaCode) => Run(luaCode, false, false);

        public static Result Run(string luaCode, bool debug) => Run(luaCode, debug, false);

        // Runs a chunk; an error is logged (or thrown when allowExceptions) and gives no result.
        public static Result Run(string luaCode, bool debug, bool allowExceptions)
        {
            if (string.IsNullOrWhiteSpace(luaCode))
                return noResult;
            if (debug)
                Debug.Log("Dialogue System: Lua(" + luaCode + ")");
            try
            {
                return new Result(LuaValue.FromDyn(State.DoString(luaCode)));
            }
            catch (Exception e) when (!allowExceptions)
            {
                var message = e is InterpreterException ie ? ie.DecoratedMessage ?? ie.Message : e.ToString();
                Debug.LogError("Dialogue System: Lua code '" + luaCode + "' threw exception '" + message + "'");
                return noResult;
            }
        }

        public static bool IsTrue(string luaCondition) => IsTrue(luaCondition, false, false);

        public static bool IsTrue(string luaCondition, bool debug) => IsTrue(luaCondition, debug, false);

        // An empty condition is true.
        public static bool IsTrue(string luaCondition, bool debug, bool allowExceptions) =>
            string.IsNullOrWhiteSpace(luaCondition) || Run("return " + luaCondition, debug, allowExceptions).luaValue.GetBooleanValue();

        // Makes a C# method callable from Lua under the given name; Lua arguments are converted to the parameters' types
        // (a method taking one LuaValue[] gets them all as LuaValues).
        public static void RegisterFunction(string functionName, object target, MethodInfo method)
        {
            if (method == null)
            {
                Debug.LogWarning("Dialogue System: Can't register Lua function " + functionName + ": no method");
                return;
            }
            var parameters = method.GetParameters();
            var takesArgArray = parameters.Length == 1 && parameters[0].ParameterType == typeof(LuaValue[]);
            State.Globals[functionName] = DynValue.NewCallback((context, args) =>
            {
                var values = new object[parameters.Length];
                if (takesArgArray)
                    values[0] = args.GetArray().Select(LuaValue.FromDyn).ToArray();
                else
                    for (int i = 0; i < parameters.Length; i++)
                        values[i] = i < args.Count ? FromLua(args[i], parameters[i].ParameterType) : parameters[i].HasDefaultValue ? parameters[i].DefaultValue : Default(parameters[i].ParameterType);
                object result;
                try
                {
                    result = method.Invoke(method.IsStatic ? null : target, values);
                }
                catch (TargetInvocationException e)
                {
                    throw new ScriptRuntimeException(functionName + ": " + (e.InnerException ?? e));
                }
                return method.ReturnType == typeof(void) ? DynValue.Nil : LuaValue.ToDyn(ToLuaValue(result));
            }, functionName);
        }

        public static void UnregisterFunction(string functionName) => State.Globals[functionName] = DynValue.Nil;

        static object Default(Type type) => type.IsValueType ? Activator.CreateInstance(type) : null;

        static object FromLua(DynValue value, Type type)
        {
            if (type == typeof(DynValue))
                return value;
            if (typeof(LuaValue).IsAssignableFrom(type))
            {
                var luaValue = LuaValue.FromDyn(value);
                return type.IsInstanceOfType(luaValue) ? luaValue : null;
            }
            if (value.IsNil())
                return Default(type);
            if (type == typeof(string))
                return value.Type == DataType.String ? value.String : value.ToPrintString();
            if (type == typeof(bool))
                return value.CastToBool();
            if (type == typeof(object))
                return LuaValue.FromDyn(value).Value;
            if (type.IsEnum)
                return value.Type == DataType.String ? Enum.Parse(type, value.String, true) : Enum.ToObject(type, (int)(value.CastToNumber() ?? 0));
            if (type.IsPrimitive || type == typeof(decimal))
            {
                var number = value.CastToNumber() ?? 0;
                if (type != typeof(double) && type != typeof(float) && type != typeof(decimal))
                    number = Math.Truncate(number);
                return Convert.ChangeType(number, type, CultureInfo.InvariantCulture);
            }
            return LuaValue.FromDyn(value).Value;
        }

        // A C# value as the Lua value the Dialogue System would store for it.
        internal static LuaValue ToLuaValue(object value)
        {
            switch (value)
            {
                case null:
                    return LuaNil.Nil;
                case LuaValue luaValue:
                    return luaValue;
                case Result result:
                    return result.luaValue;
                case LuaTableWrapper wrapper:
                    return wrapper.luaTable;
                case bool b:
                    return LuaBoolean.From(b);
                case string s:
                    return new LuaString(s);
                case Enum e:
                    return new LuaString(e.ToString());
                case IConvertible c when value.GetType().IsPrimitive || value is decimal:
                    return new LuaNumber(c.ToDouble(CultureInfo.InvariantCulture));
                default:
                    return new LuaString(value.ToString());
            }
        }

        // What a Lua chunk or lookup gave back.
        public struct Result
        {
            public Result(LuaValue luaValue) => this.luaValue = luaValue ?? LuaNil.Nil;

            public LuaValue luaValue;

            public bool HasReturnValue => luaValue != null && !(luaValue is LuaNil);
            public bool IsString => luaValue is LuaString;
            public bool IsNumber => luaValue is LuaNumber;
            public bool IsBool => luaValue is LuaBoolean;
            public bool IsTable => luaValue is LuaTable;

            // nil reads as "".
            public string AsString => HasReturnValue ? luaValue.ToString() : "";

            public bool AsBool
            {
                get
                {
                    switch (luaValue)
                    {
                        case LuaBoolean b:
                            return b.BoolValue;
                        case LuaString s:
                            return string.Equals(s.Text, "true", StringComparison.OrdinalIgnoreCase);
                        case LuaNumber n:
                            return n.Number != 0;
                        default:
                            return false;
                    }
                }
            }

            public float AsFloat
            {
                get
                {
                    switch (luaValue)
                    {
                        case LuaNumber n:
                            return (float)n.Number;
                        case LuaString s:
                            return float.TryParse(s.Text, NumberStyles.Float, CultureInfo.InvariantCulture, out var f) ? f : 0f;
                        case LuaBoolean b:
                            return b.BoolValue ? 1f : 0f;
                        default:
                            return 0f;
                    }
                }
            }

            public int AsInt => luaValue is LuaNumber n ? (int)n.Number : (int)AsFloat;

            // A table result; any other value reads as a new empty table.
            public LuaTableWrapper AsTable => new LuaTableWrapper(luaValue as LuaTable ?? new LuaTable());

            public bool asBool => AsBool;
            public int asInt => AsInt;

            public override string ToString() => AsString;
        }
    }

    // A Lua table seen with C# values (strings, doubles, bools, wrapped tables).
    public class LuaTableWrapper
    {
        public LuaTableWrapper(LuaTable luaTable) => this.luaTable = luaTable;

        public LuaTable luaTable { get; }

        public int Count => luaTable.Count;

        public IEnumerable<object> Keys => luaTable.Keys.Select(ToObject).ToList();

        public IEnumerable<object> Values => luaTable.KeyValuePairs.Select(p => ToObject(p.Value)).ToList();

        // A key that reads as a number also finds a numeric key.
        public object this[string key]
        {
            get
            {
                var value = luaTable.GetValue(key);
                if (value is LuaNil && double.TryParse(key, NumberStyles.Float, CultureInfo.InvariantCulture, out var number))
                    value = luaTable.GetValue(new LuaNumber(number));
                return ToObject(value);
            }
        }

        public void AddValue(LuaValue value) => luaTable.AddValue(value);

        static object ToObject(LuaValue value) => value is LuaTable table ? new LuaTableWrapper(table) : value.Value;
    }
}
