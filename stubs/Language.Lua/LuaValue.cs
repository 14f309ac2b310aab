// Stand-in for the Pixel Crushers Dialogue System's Language.Lua values (LuaValue, LuaNil, LuaBoolean, LuaNumber, LuaString, LuaFunction, LuaUserdata): views of the MoonSharp state's values.
using System;
using System.Linq;
using MoonSharp.Interpreter;
using MoonSharp.Interpreter.Interop;

namespace Language.Lua
{
    public delegate LuaValue LuaFunc(LuaValue[] args);

    public abstract class LuaValue
    {
        public abstract object Value { get; }


        // Lua truth: only nil and false are false.
        public virtual bool GetBooleanValue() => true;

        public object LuaValueToObject() => Value;

        public override string ToString() => Value?.ToString() ?? "nil";

        internal abstract DynValue ToDynValue();

        internal static DynValue ToDyn(LuaValue value) => value == null ? DynValue.Nil : value.ToDynValue();

        internal static LuaValue FromDyn(DynValue value)
        {
            if (value == null)
                return LuaNil.Nil;
            switch (value.Type)
            {
                case DataType.Boolean:
                    return LuaBoolean.From(value.Boolean);
                case DataType.Number:
                    return new LuaNumber(value.Number);
                case DataType.String:
                    return new LuaString(value.String);
                case DataType.Table:
                    return LuaTable.Of(value.Table);
                case DataType.Function:
                case DataType.ClrFunction:
                    return new LuaFunction(value);
                case DataType.UserData:
                    return value.UserData.Object as LuaUserdata ?? new LuaUserdata(value.UserData.Object);
                case DataType.Tuple:
                    return value.Tuple.Length > 0 ? FromDyn(value.Tuple[0]) : LuaNil.Nil;
                default:
                    return LuaNil.Nil;
            }
        }

        // A C# callable seen from Lua: the Lua arguments handed over as LuaValues, the result handed back.
        internal static DynValue Callback(string name, LuaFunc function) =>
            DynValue.NewCallback((context, args) => ToDyn(function(args.GetArray().Select(FromDyn).ToArray())), name);
    }

    public sealed class LuaNil : LuaValue
    {
        public static readonly LuaNil Nil = new LuaNil();

        LuaNil()
        {
        }

        public override object Value => null;
        public override bool GetBooleanValue() => false;
        public override string ToString() => "nil";
        internal override DynValue ToDynValue() => DynValue.Nil;
    }

    public sealed class LuaBoolean : LuaValue
    {
        public static readonly LuaBoolean True = new LuaBoolean(true);
        public static readonly LuaBoolean False = new LuaBoolean(false);

        readonly bool _value;

        LuaBoolean(bool value) => _value = value;

        public static LuaBoolean From(bool value) => value ? True : False;

        public bool BoolValue => _value;
        public override object Value => _value;
        public override bool GetBooleanValue() => _value;
        public override string ToString() => _value ? "true" : "false";
        internal override DynValue ToDynValue() => DynValue.NewBoolean(_value);
    }

    public sealed class LuaNumber : LuaValue
    {
        public LuaNumber(double number) => Number = number;

        public double Number { get; set; }
        public override object Value => Number;
        public override string ToString() => Number.ToString(System.Globalization.CultureInfo.InvariantCulture);
        internal override DynValue ToDynValue() => DynValue.NewNumber(Number);
        public override bool Equals(object obj) => obj is LuaNumber n && n.Number.Equals(Number);
        public override int GetHashCode() => Number.GetHashCode();
    }

    public sealed class LuaString : LuaValue
    {
        public LuaString(string text) => Text = text ?? "";

        public string Text { get; set; }
        public override object Value => Text;
        public override string ToString() => Text;
        internal override DynValue ToDynValue() => DynValue.NewString(Text);
        public override bool Equals(object obj) => obj is LuaString s && s.Text == Text;
        public override int GetHashCode() => Text.GetHashCode();
    }

    // A Lua function (or a C# function registered in Lua), called through the MoonSharp state.
    public sealed class LuaFunction : LuaValue
    {
        readonly DynValue _function;

        internal LuaFunction(DynValue function) => _function = function;

        public override object Value => _function;
        public override string ToString() => "function";
        internal override DynValue ToDynValue() => _function;

        public LuaValue Invoke(params LuaValue[] args)
        {
            var dynArgs = args == null ? Array.Empty<DynValue>() : args.Select(ToDyn).ToArray();
            return FromDyn(PixelCrushers.DialogueSystem.Lua.State.Call(_function, dynArgs));
        }
    }

    // A C# value handed to Lua; indexing it in Lua goes through its metatable's __index / __newindex.
    public sealed class LuaUserdata : LuaValue
    {
        readonly object _value;

        public LuaUserdata(object value) : this(value, null)
        {
        }

        public LuaUserdata(object value, LuaTable metaTable)
        {
            _value = value;
            MetaTable = metaTable;
        }

        public LuaTable MetaTable { get; set; }
        public override object Value => _value;
        public override string ToString() => "userdata";
        internal override DynValue ToDynValue() => UserData.Create(this, Descriptor.Instance);

        sealed class Descriptor : IUserDataDescriptor
        {
            public static readonly Descriptor Instance = new Descriptor();

            public string Name => "LuaUserdata";
            public Type Type => typeof(LuaUserdata);

            static DynValue Meta(object obj, string name)
            {
                var meta = ((LuaUserdata)obj).MetaTable;
                return meta == null ? DynValue.Nil : meta.Table.Get(name);
            }

            public DynValue Index(Script script, object obj, DynValue index, bool isDirectIndexing)
            {
                var handler = Meta(obj, "__index");
                if (handler.Type == DataType.Table)
                    return handler.Table.Get(index);
                if (handler.Type == DataType.Function || handler.Type == DataType.ClrFunction)
                    return script.Call(handler, ToDyn((LuaUserdata)obj), index);
                // When the metatable has no __index, or there is no metatable, a read gives nil
                // here, whereas Lua raises an error on indexing such a userdata.
                return DynValue.Nil;
            }

            public bool SetIndex(Script script, object obj, DynValue index, DynValue value, bool isDirectIndexing)
            {
                var handler = Meta(obj, "__newindex");
                if (handler.Type == DataType.Table)
                    handler.Table.Set(index, value);
                else if (handler.Type == DataType.Function || handler.Type == DataType.ClrFunction)
                    script.Call(handler, ToDyn((LuaUserdata)obj), index, value);
                else
                    return false;
                return true;
            }

            public string AsString(object obj) => ((LuaUserdata)obj)._value?.ToString() ?? "userdata";

            public DynValue MetaIndex(Script script, object obj, string metaname)
            {
                var value = Meta(obj, metaname);
                return value.IsNil() ? null : value;
            }

            public bool IsTypeCompatible(Type type, object obj) => type.IsInstanceOfType(obj);
        }
    }
}
