// Stand-in for the Pixel Crushers Dialogue System's Language.Lua.LuaTable: a view of a table in the MoonSharp state (the same table for the same view).
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using MoonSharp.Interpreter;

namespace Language.Lua
{
    public sealed class LuaTable : LuaValue
    {
        static readonly ConditionalWeakTable<Table, LuaTable> Views = new ConditionalWeakTable<Table, LuaTable>();

        internal readonly Table Table;

        public LuaTable() : this(new Table(PixelCrushers.DialogueSystem.Lua.State))
        {
        }

        LuaTable(Table table)
        {
            Table = table;
            Views.AddOrUpdate(table, this);
        }

        internal static LuaTable Of(Table table) => Views.TryGetValue(table, out var view) ? view : new LuaTable(table);

        public override object Value => this;
        public override string ToString() => "table";
        internal override DynValue ToDynValue() => DynValue.NewTable(Table);

        // Number of entries (keys with a non-nil value).
        public int Count => Table.Pairs.Count();

        // Lua's # length of the array part.
        public int Length => (int)Table.Length;

        public IEnumerable<LuaValue> Keys => Table.Pairs.Select(p => FromDyn(p.Key)).ToList();

        public IEnumerable<LuaValue> ListValues => Enumerable.Range(1, Length).Select(i => FromDyn(Table.Get(i))).ToList();

        public IEnumerable<KeyValuePair<LuaValue, LuaValue>> KeyValuePairs =>
            Table.Pairs.Select(p => new KeyValuePair<LuaValue, LuaValue>(FromDyn(p.Key), FromDyn(p.Value))).ToList();

        // The entries other than the array part (keys 1..Length).
        public Dictionary<LuaValue, LuaValue> Dict
        {
            get
            {
                var length = Length;
                var dict = new Dictionary<LuaValue, LuaValue>();
                foreach (var p in Table.Pairs)
                    if (!(p.Key.Type == DataType.Number && p.Key.Number >= 1 && p.Key.Number <= length && p.Key.Number % 1 == 0))
                        dict[FromDyn(p.Key)] = FromDyn(p.Value);
                return dict;
            }
        }

        public LuaValue GetValue(string name) => name == null ? LuaNil.Nil : FromDyn(Table.Get(name));

        public LuaValue GetValue(int index) => FromDyn(Table.Get(index));

        public LuaValue GetValue(LuaValue key) => FromDyn(Table.Get(ToDyn(key)));

        public bool ContainsKey(LuaValue key) => key != null && !Table.Get(ToDyn(key)).IsNil();

        public void SetNameValue(string name, LuaValue value) => Table.Set(name, ToDyn(value));

        public void SetKeyValue(LuaValue key, LuaValue value) => Table.Set(ToDyn(key), ToDyn(value));

        // Appends at the end of the array part (Lua's table.insert).
        public void AddValue(LuaValue value) => Table.Set(Length + 1, ToDyn(value));

        public void Register(string name, LuaFunc function) => Table.Set(name, Callback(name, function));
    }
}
