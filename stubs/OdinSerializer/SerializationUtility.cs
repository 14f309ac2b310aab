// Stand-in for OdinSerializer's SerializationUtility: writes a value's members (as the context's policy picks them, private ones too, with type names for polymorphic values) as JSON bytes through Newtonsoft.Json, for both Binary and JSON formats, and reads them back.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;

namespace OdinSerializer
{
    public static class SerializationUtility
    {
        public static byte[] SerializeValue<T>(T value, DataFormat format, SerializationContext context = null)
        {
            using (var stream = new MemoryStream())
            {
                SerializeValue(value, stream, format, context);
                return stream.ToArray();
            }
        }

        public static void SerializeValue<T>(T value, Stream stream, DataFormat format, SerializationContext context = null)
        {
            // Only the context's Config is read here. Odin's SerializationContext can also carry
            // external index, string and Guid reference resolvers, which this stub never consults.
            var config = context?.Config ?? new SerializationConfig();
            var serializer = Serializer(config, format);
            using (var writer = new StreamWriter(stream, new UTF8Encoding(false), 4096, true))
            using (var json = new JsonTextWriter(writer))
                serializer.Serialize(json, value, typeof(T));
        }

        public static T DeserializeValue<T>(byte[] bytes, DataFormat format, DeserializationContext context = null)
        {
            using (var stream = new MemoryStream(bytes, false))
                return DeserializeValue<T>(stream, format, context);
        }

        public static T DeserializeValue<T>(Stream stream, DataFormat format, DeserializationContext context = null)
        {
            var config = context?.Config ?? new SerializationConfig();
            var serializer = Serializer(config, format);
            using (var reader = new StreamReader(stream, Encoding.UTF8, false, 4096, true))
            using (var json = new JsonTextReader(reader))
                return serializer.Deserialize<T>(json);
        }

        static JsonSerializer Serializer(SerializationConfig config, DataFormat format)
        {
            var debug = config.DebugContext ?? new DebugContext();
            // References and polymorphic types are written with Newtonsoft's own "$id", "$ref" and
            // "$type" properties rather than in Odin's JSON layout, so the text differs from what
            // Odin writes.
            var settings = new JsonSerializerSettings
            {
                ContractResolver = new PolicyContractResolver(config.SerializationPolicy ?? SerializationPolicies.Unity),
                TypeNameHandling = TypeNameHandling.Auto,
                PreserveReferencesHandling = PreserveReferencesHandling.Objects,
                ConstructorHandling = ConstructorHandling.AllowNonPublicDefaultConstructor,
                MissingMemberHandling = MissingMemberHandling.Ignore,
                Formatting = format == DataFormat.JSON ? Formatting.Indented : Formatting.None,
                FloatFormatHandling = FloatFormatHandling.String
            };
            // A member that can't be read back is skipped with a warning, as Odin does, rather than failing the whole value.
            settings.Error = (sender, args) =>
            {
                if (args.CurrentObject == null || args.ErrorContext.Member == null)
                    return;
                debug.LogWarning($"Skipped member {args.ErrorContext.Member} of {args.CurrentObject.GetType().Name}: {args.ErrorContext.Error.Message}");
                args.ErrorContext.Handled = true;
            };
            settings.Converters.Add(new KeyedDictionaryConverter());
            settings.Converters.Add(new FixedBufferConverter());
            return JsonSerializer.Create(settings);
        }

        // Chooses a type's members by the serialization policy instead of Newtonsoft's own rules: fields of every base type, public or not.
        sealed class PolicyContractResolver : DefaultContractResolver
        {
            readonly ISerializationPolicy _policy;

            public PolicyContractResolver(ISerializationPolicy policy) => _policy = policy;

            protected override List<MemberInfo> GetSerializableMembers(Type objectType)
            {
                var members = new List<MemberInfo>();
                for (var t = objectType; t != null && t != typeof(object) && t != typeof(ValueType); t = t.BaseType)
                {
                    const BindingFlags flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;
                    foreach (var f in t.GetFields(flags))
                        if (_policy.ShouldSerializeMember(f))
                            members.Add(f);
                    foreach (var p in t.GetProperties(flags))
                        if (p.CanRead && p.CanWrite && p.GetIndexParameters().Length == 0 && _policy.ShouldSerializeMember(p))
                            members.Add(p);
                }
                return members;
            }

            protected override IList<JsonProperty> CreateProperties(Type type, MemberSerialization memberSerialization)
            {
                var result = new List<JsonProperty>();
                var names = new HashSet<string>();
                foreach (var member in GetSerializableMembers(type))
                {
                    var property = CreateProperty(member, memberSerialization);
                    property.ValueProvider = new ReflectionValueProvider(member);
                    property.Readable = true;
                    property.Writable = true;
                    property.Ignored = false;
                    property.ShouldSerialize = null;
                    property.DefaultValueHandling = DefaultValueHandling.Include;
                    property.NullValueHandling = NullValueHandling.Include;
                    // A base type's private field of the same name as a derived one is told apart by its declaring type.
                    if (!names.Add(property.PropertyName))
                    {
                        property.PropertyName = member.DeclaringType.Name + "." + property.PropertyName;
                        names.Add(property.PropertyName);
                    }
                    result.Add(property);
                }
                return result;
            }

            protected override JsonObjectContract CreateObjectContract(Type objectType)
            {
                var contract = base.CreateObjectContract(objectType);
                if (contract.DefaultCreator == null && !objectType.IsAbstract && !objectType.IsInterface)
                {
                    // Like Odin, a type without a parameterless constructor is made uninitialized and filled from its members.
                    contract.DefaultCreator = () => RuntimeHelpers.GetUninitializedObject(objectType);
                    contract.DefaultCreatorNonPublic = false;
                    contract.OverrideCreator = null;
                    contract.CreatorParameters.Clear();
                }
                return contract;
            }
        }

        // Writes the whole of a fixed-size buffer field ('fixed byte bytes[62]') as its raw bytes: reflection alone sees only its first element.
        sealed class FixedBufferConverter : JsonConverter
        {
            public override bool CanConvert(Type objectType) =>
                objectType.IsValueType && objectType.IsDefined(typeof(UnsafeValueTypeAttribute), false) && objectType.IsDefined(typeof(CompilerGeneratedAttribute), false);

            public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer) =>
                writer.WriteValue((byte[])Generic(nameof(ToBytes), value.GetType()).Invoke(null, new[] { value }));

            public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer) =>
                Generic(nameof(FromBytes), objectType).Invoke(null, new object[] { serializer.Deserialize<byte[]>(reader) ?? Array.Empty<byte>() });

            // Raw copies of the value (Marshal can't size the buffer type of a generic struct such as FixedList64<T>).
            static MethodInfo Generic(string name, Type type) =>
                typeof(FixedBufferConverter).GetMethod(name, BindingFlags.NonPublic | BindingFlags.Static).MakeGenericMethod(type);

            static byte[] ToBytes<T>(T value) where T : struct => MemoryMarshal.AsBytes(MemoryMarshal.CreateSpan(ref value, 1)).ToArray();

            static T FromBytes<T>(byte[] read) where T : struct
            {
                var bytes = new byte[Unsafe.SizeOf<T>()];
                Array.Copy(read, bytes, Math.Min(read.Length, bytes.Length));
                return MemoryMarshal.Read<T>(bytes);
            }
        }

        // Writes a dictionary whose keys are not strings, numbers, enums or Guids as a list of [key, value] pairs, so that any key reads back.
        sealed class KeyedDictionaryConverter : JsonConverter
        {
            static Type KeyType(Type type)
            {
                for (var t = type; t != null; t = t.BaseType)
                    if (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(Dictionary<,>))
                        return t.GetGenericArguments()[0];
                return null;
            }

            static Type[] KeyValueTypes(Type type) =>
                type.GetInterfaces().First(i => i.IsGenericType && i.GetGenericTypeDefinition() == typeof(IDictionary<,>)).GetGenericArguments();

            public override bool CanConvert(Type objectType)
            {
                var key = KeyType(objectType);
                return key != null && !(key == typeof(string) || key.IsPrimitive || key.IsEnum || key == typeof(Guid) || key == typeof(decimal));
            }

            public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
            {
                var args = KeyValueTypes(value.GetType());
                writer.WriteStartArray();
                foreach (DictionaryEntry entry in (IDictionary)value)
                {
                    writer.WriteStartArray();
                    serializer.Serialize(writer, entry.Key, args[0]);
                    serializer.Serialize(writer, entry.Value, args[1]);
                    writer.WriteEndArray();
                }
                writer.WriteEndArray();
            }

            public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
            {
                if (reader.TokenType == JsonToken.Null)
                    return null;
                var args = KeyValueTypes(objectType);
                var dictionary = (IDictionary)(existingValue ?? Activator.CreateInstance(objectType, true));
                reader.Read();
                while (reader.TokenType == JsonToken.StartArray)
                {
                    reader.Read();
                    var key = serializer.Deserialize(reader, args[0]);
                    reader.Read();
                    var value = serializer.Deserialize(reader, args[1]);
                    reader.Read();
                    dictionary[key] = value;
                    reader.Read();
                }
                return dictionary;
            }
        }
    }
}
