/*
 * Holds the parsed query schema in memory: entities with their fields and required filters, plus
 * computed fields that name the entities they apply to. SchemaLoader fills these objects from JSON
 * and QueryValidator reads them; the dictionaries use the default comparer, so names match
 * case-sensitively.
 */
using System.Collections.Generic;

namespace galnevex.API.Services.InovarAlunos.DataWareHouse.Generic
{
    public class EntitySchema
    {
        public string Name { get; set; }
        public string Description { get; set; }
        public string Source { get; set; }
        public string Grain { get; set; }
        public DefaultExclude DefaultExclude { get; set; }
        public Dictionary<string, FieldSchema> Fields { get; set; } = new Dictionary<string, FieldSchema>();
        public List<string> RequiredFilters { get; set; } = new List<string>();
    }

    public class DefaultExclude
    {
        public string Field { get; set; }
        public List<string> NotIn { get; set; } = new List<string>();
    }

    public class FieldSchema
    {
        public string Type { get; set; }
        public string Description { get; set; }
        /// <summary>
        /// Null means no bound on that side; the validator treats both bounds as inclusive.
        /// </summary>
        public decimal? Min { get; set; }
        public decimal? Max { get; set; }
        /// <summary>
        /// Stays null when the schema gives no enum, which turns the enum check off.
        /// </summary>
        public List<object> Enum { get; set; }
        /// <summary>
        /// An empty list lets any aggregation function through.
        /// </summary>
        public List<string> AllowedAggregations { get; set; } = new List<string>();
        public bool IsFilterable { get; set; }
        public bool IsGroupable { get; set; }
        public bool IsSearchable { get; set; }
    }

    public class ComputedFieldSchema
    {
        public string Name { get; set; }
        /// <summary>
        /// May list several entities joined by '+', such as "avaliacoes+resumo".
        /// </summary>
        public string Entity { get; set; }
        public string Formula { get; set; }
        public string Description { get; set; }
        public int Decimals { get; set; }
        public string Unit { get; set; }
        public string Scope { get; set; }
        public string Returns { get; set; }
        public List<string> Excludes { get; set; } = new List<string>();
        /// <summary>
        /// Null when the schema defines no thresholds.
        /// </summary>
        public ThresholdSchema Thresholds { get; set; }
    }

    public class ThresholdSchema
    {
        public int[] Baixo { get; set; }
        public int[] Medio { get; set; }
        public int[] Alto { get; set; }
    }

    public class SchemaDefinition
    {
        public string Version { get; set; }
        public string Domain { get; set; }
        public Dictionary<string, EntitySchema> Entities { get; set; } = new Dictionary<string, EntitySchema>();
        public Dictionary<string, ComputedFieldSchema> ComputedFields { get; set; } = new Dictionary<string, ComputedFieldSchema>();
    }
}
