/*
 * Loads the query schema once per process from a JSON file embedded in this assembly and exposes
 * it through Schema. The first read of Schema runs Load through a Lazy, which finds the resource,
 * reads it as text and hands it to ParseSchema. ParseSchema walks the entities, their fields and
 * the computed fields, copying JSON keys into SchemaDefinition objects and leaving defaults where
 * keys are missing.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.IO;
using System.Reflection;

namespace galnevex.API.Services.InovarAlunos.DataWareHouse.Generic
{
    public static class SchemaLoader
    {
        /// <summary>
        /// A Lazy with a factory runs Load at most once, even under concurrent first access; if
        /// Load throws, that exception is cached and rethrown on every later read of Schema.
        /// </summary>
        private static readonly Lazy<SchemaDefinition> _schema = new Lazy<SchemaDefinition>(Load);

        public static SchemaDefinition Schema => _schema.Value;

        private static SchemaDefinition Load()
        {
            Assembly assembly = Assembly.GetExecutingAssembly();
            // This is the full manifest name, assembly name plus folder path, and
            // GetManifestResourceStream needs an exact, case-sensitive match.
            string resourceSuffix = $"{assembly.GetName().Name}.Services.InovarAlunos.DataWareHouse.Generic.schema.json";

            using (Stream stream = assembly.GetManifestResourceStream(resourceSuffix))
            {
                if (stream == null)
                {
                    throw new InvalidOperationException(
                        $"Schema embebido não encontrado: '{resourceSuffix}'. " +
                        $"Verificar que schema.json tem Build Action = Embedded Resource no .csproj.");
                }

                using (StreamReader reader = new StreamReader(stream))
                {
                    string jsonSchema = reader.ReadToEnd();
                    return ParseSchema(jsonSchema);
                }
            }
        }

        private static SchemaDefinition ParseSchema(string json)
        {
            // Throws on malformed JSON; through the Lazy, that failure surfaces on every access to
            // Schema.
            JObject root = JObject.Parse(json);
            SchemaDefinition schema = new SchemaDefinition
            {
                Version = root["version"]?.ToString(),
                Domain = root["domain"]?.ToString()
            };

            // A missing or non-object entities section yields no entities instead of an error;
            // fields and computed_fields fall back the same way.
            JObject entities = root["entities"] as JObject ?? new JObject();
            foreach (JProperty entityProp in entities.Properties())
            {
                JObject entityObj = entityProp.Value as JObject;
                EntitySchema entity = new EntitySchema
                {
                    Name = entityProp.Name,
                    Description = entityObj["description"]?.ToString(),
                    Source = entityObj["source"]?.ToString(),
                    Grain = entityObj["grain"]?.ToString()
                };

                JObject fields = entityObj["fields"] as JObject ?? new JObject();
                foreach (JProperty fieldProp in fields.Properties())
                {
                    JObject fieldObj = fieldProp.Value as JObject;
                    FieldSchema field = new FieldSchema
                    {
                        Type = fieldObj["type"]?.ToString(),
                        Description = fieldObj["desc"]?.ToString() ?? fieldObj["description"]?.ToString(),
                        IsFilterable = fieldObj["filterable"]?.ToObject<bool>() ?? false,
                        IsGroupable = fieldObj["groupable"]?.ToObject<bool>() ?? false,
                        IsSearchable = fieldObj["searchable"]?.ToObject<bool>() ?? false
                    };

                    // Set only when the key exists, so absent bounds stay null and turn off that
                    // side of the range check.
                    if (fieldObj["min"] != null) field.Min = fieldObj["min"].ToObject<decimal>();
                    if (fieldObj["max"] != null) field.Max = fieldObj["max"].ToObject<decimal>();
                    JArray enumArr = fieldObj["enum"] as JArray;
                    // Items keep whatever .NET type Json.NET converts them to; the validator
                    // compares them through ToString.
                    if (enumArr != null) field.Enum = enumArr.ToObject<System.Collections.Generic.List<object>>();
                    JArray aggArr = fieldObj["aggregations"] as JArray;
                    // Replaces the default empty list only when an aggregations array exists.
                    if (aggArr != null) field.AllowedAggregations = aggArr.ToObject<System.Collections.Generic.List<string>>();

                    // Keys come straight from the JSON property names, so lookups by field name
                    // are case-sensitive.
                    entity.Fields[fieldProp.Name] = field;
                }

                JArray requiredFiltersArr = entityObj["required_filters"] as JArray;
                // Without required_filters the entity keeps an empty list, so no filter is
                // mandatory.
                if (requiredFiltersArr != null) entity.RequiredFilters = requiredFiltersArr.ToObject<System.Collections.Generic.List<string>>();

                JObject defaultExcludeObj = entityObj["default_exclude"] as JObject;
                // DefaultExclude stays null unless default_exclude is an object; a missing not_in
                // becomes an empty list.
                if (defaultExcludeObj != null)
                {
                    entity.DefaultExclude = new DefaultExclude
                    {
                        Field = defaultExcludeObj["field"]?.ToString(),
                        NotIn = (defaultExcludeObj["not_in"] as JArray)?.ToObject<System.Collections.Generic.List<string>>() ?? new System.Collections.Generic.List<string>()
                    };
                }

                schema.Entities[entityProp.Name] = entity;
            }

            JObject computed = root["computed_fields"] as JObject ?? new JObject();
            foreach (JProperty cfProp in computed.Properties())
            {
                JObject cfObj = cfProp.Value as JObject;
                ComputedFieldSchema cf = new ComputedFieldSchema
                {
                    Name = cfProp.Name,
                    Entity = cfObj["entity"]?.ToString(),
                    Formula = cfObj["formula"]?.ToString(),
                    Description = cfObj["description"]?.ToString(),
                    Decimals = cfObj["decimals"]?.ToObject<int>() ?? 0,
                    Unit = cfObj["unit"]?.ToString(),
                    Scope = cfObj["scope"]?.ToString(),
                    Returns = cfObj["returns"]?.ToString()
                };

                JArray excludesArr = cfObj["excludes"] as JArray;
                if (excludesArr != null) cf.Excludes = excludesArr.ToObject<System.Collections.Generic.List<string>>();

                JObject thObj = cfObj["thresholds"] as JObject;
                // Each band is null when its key is missing or is not an array.
                if (thObj != null)
                {
                    cf.Thresholds = new ThresholdSchema
                    {
                        Baixo = (thObj["baixo"] as JArray)?.ToObject<int[]>(),
                        Medio = (thObj["medio"] as JArray)?.ToObject<int[]>(),
                        Alto  = (thObj["alto"]  as JArray)?.ToObject<int[]>()
                    };
                }

                schema.ComputedFields[cfProp.Name] = cf;
            }

            return schema;
        }
    }
}
