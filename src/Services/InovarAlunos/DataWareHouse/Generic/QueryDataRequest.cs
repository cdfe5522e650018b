/*
 * Carries one query against a schema entity: fields to return, row filters, grouping with
 * aggregates, filters on grouped results, sort order, a row cap and named computed fields.
 * QueryValidator checks it against a SchemaDefinition.
 */
using System.Collections.Generic;

namespace galnevex.API.Services.InovarAlunos.DataWareHouse.Generic
{
    public class QueryDataRequest
    {
        public string Entity { get; set; }
        /// <summary>
        /// Unlike the list properties below, Select has no default and stays null when not set.
        /// </summary>
        public List<string> Select { get; set; }
        public List<FilterClause> Filters { get; set; } = new List<FilterClause>();
        public List<string> GroupBy { get; set; } = new List<string>();
        public List<AggregationClause> Aggregations { get; set; } = new List<AggregationClause>();
        public List<FilterClause> Having { get; set; } = new List<FilterClause>();
        public List<OrderByClause> OrderBy { get; set; } = new List<OrderByClause>();
        public int? Limit { get; set; }
        public List<string> ComputedFields { get; set; } = new List<string>();
    }

    public class FilterClause
    {
        public string Field { get; set; }
        public string Operator { get; set; }
        public object Value { get; set; }
    }

    public class AggregationClause
    {
        public string Field { get; set; }
        public string Function { get; set; }
        public string Condition { get; set; }
        /// <summary>
        /// When null, the validator names the result Function_Field, so avg over nota becomes
        /// avg_nota.
        /// </summary>
        public string Alias { get; set; }
    }

    public class OrderByClause
    {
        public string Field { get; set; }
        public string Direction { get; set; }
    }
}
