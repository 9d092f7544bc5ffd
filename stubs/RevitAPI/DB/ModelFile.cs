// Stand-in only: reads and writes a Document as a plain JSON model file, and copies model state for
// transaction rollback. Only members marked [JsonProperty] are kept; an element's class is named by
// "$type" with its plain class name (e.g. "Viewport"), ids are numbers and points are [x, y, z].
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;

namespace Autodesk.Revit.DB
{
    internal static class ModelFile
    {
        internal static readonly JsonSerializerSettings Settings = new JsonSerializerSettings
        {
            ContractResolver = new StandInResolver(),
            TypeNameHandling = TypeNameHandling.Auto,
            SerializationBinder = new ShortNameBinder(),
            MetadataPropertyHandling = MetadataPropertyHandling.ReadAhead,
            NullValueHandling = NullValueHandling.Ignore,
            ObjectCreationHandling = ObjectCreationHandling.Replace,
            Formatting = Formatting.Indented,
            Converters = { new ElementIdConverter(), new XyzConverter() },
        };

        internal static string Write(object value) => JsonConvert.SerializeObject(value, Settings);
        internal static T Read<T>(string json) => JsonConvert.DeserializeObject<T>(json, Settings);
        /// <summary>A deep copy, as a model file would give it back.</summary>
        internal static T Clone<T>(T value) => Read<T>(JsonConvert.SerializeObject(value, typeof(T), Settings));

        /// <summary>Copies every instance field of source into target (same runtime type).</summary>
        internal static void CopyFields(object source, object target)
        {
            for (Type t = source.GetType(); t != null && t != typeof(object); t = t.BaseType)
                foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    if (f.Name != "document") f.SetValue(target, f.GetValue(source));
        }

        private sealed class StandInResolver : DefaultContractResolver
        {
            protected override IList<JsonProperty> CreateProperties(Type type, MemberSerialization memberSerialization)
            {
                return base.CreateProperties(type, type.Assembly == typeof(Element).Assembly ? MemberSerialization.OptIn : memberSerialization);
            }
        }

        private sealed class ShortNameBinder : ISerializationBinder
        {
            private static readonly Dictionary<string, Type> types = typeof(Element).Assembly.GetTypes()
                .Where(t => t.IsPublic && !t.IsAbstract && t.Namespace != null && t.Namespace.StartsWith("Autodesk.Revit.DB", StringComparison.Ordinal))
                .GroupBy(t => t.Name).ToDictionary(g => g.Key, g => g.First());
            public Type BindToType(string assemblyName, string typeName)
            {
                Type t;
                if (types.TryGetValue(typeName, out t)) return t;
                return Type.GetType(typeName + (assemblyName == null ? "" : ", " + assemblyName), true);
            }
            public void BindToName(Type serializedType, out string assemblyName, out string typeName)
            {
                bool ours = serializedType.Assembly == typeof(Element).Assembly;
                assemblyName = ours ? null : serializedType.Assembly.GetName().Name;
                typeName = ours ? serializedType.Name : serializedType.FullName;
            }
        }

        private sealed class ElementIdConverter : JsonConverter<ElementId>
        {
            public override void WriteJson(JsonWriter writer, ElementId value, JsonSerializer serializer) => writer.WriteValue(value.Value);
            public override ElementId ReadJson(JsonReader reader, Type objectType, ElementId existingValue, bool hasExistingValue, JsonSerializer serializer)
                => reader.TokenType == JsonToken.Null ? null : new ElementId(Convert.ToInt64(reader.Value));
        }

        private sealed class XyzConverter : JsonConverter<XYZ>
        {
            public override void WriteJson(JsonWriter writer, XYZ value, JsonSerializer serializer)
            {
                writer.WriteStartArray(); writer.WriteValue(value.X); writer.WriteValue(value.Y); writer.WriteValue(value.Z); writer.WriteEndArray();
            }
            public override XYZ ReadJson(JsonReader reader, Type objectType, XYZ existingValue, bool hasExistingValue, JsonSerializer serializer)
            {
                if (reader.TokenType == JsonToken.Null) return null;
                double[] v = serializer.Deserialize<double[]>(reader);
                return new XYZ(v[0], v.Length > 1 ? v[1] : 0, v.Length > 2 ? v[2] : 0);
            }
        }
    }
}
