/*
 * Deserialises JSON declared as GeometryBase into the concrete geometry class named by its type
 * field, using a fixed map of lower-case names to classes. It only reads: writing throws.
 */
using System;
using System.Collections.Generic;
using Finch.Api.Geometry;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Finch.Api
{
    /// <summary>
    /// Reads a Finch geometry as the class its "type" names.
    /// </summary>
    public class GeometryBaseConverter : JsonConverter
    {
        private static readonly Dictionary<string, Type> types = new Dictionary<string, Type>
        {
            { "polyline", typeof(Polyline) },
            { "polygon", typeof(Polygon) },
            { "multipolygon", typeof(MultiPolygon) },
            { "mesh", typeof(Mesh) },
            { "group", typeof(GeometryGroup) }
        };

        public override bool CanConvert(Type objectType) => objectType == typeof(GeometryBase);

        public override bool CanWrite => false;

        public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
        {
            if (reader.TokenType == JsonToken.Null)
            {
                return null;
            }
            JObject json = JObject.Load(reader);
            // Both "type" and "Type" keys are accepted, and the value is lower-cased, so "Polygon"
            // finds Polygon.
            string type = (string)(json["type"] ?? json["Type"]);
            if (type == null || !types.TryGetValue(type.ToLowerInvariant(), out Type geometryType))
            {
                throw new JsonSerializationException("Unknown Finch geometry type " + type);
            }
            // The concrete class does not match CanConvert, so this converter is not re-entered
            // for the object itself; nested GeometryBase members, such as a group's items, still
            // come back through it.
            return json.ToObject(geometryType, serializer);
        }

        public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
        {
            throw new NotSupportedException();
        }
    }
}
