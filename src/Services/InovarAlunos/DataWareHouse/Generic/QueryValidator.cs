/*
 * Checks a QueryDataRequest against a SchemaDefinition before it is run and returns every problem
 * found, not just the first. Validate first resolves the entity and stops if it is unknown, since
 * all later checks read that entity's schema. It then applies, in order, the resumo restrictions,
 * computed-field membership, required filters, per-filter field, operator, enum and range checks,
 * aggregation checks plus GrainChecker, having fields and group_by fields. Each error carries a
 * code, a Portuguese message and a suggestion listing valid choices; warnings come only from
 * GrainChecker and never make the result invalid.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace galnevex.API.Services.InovarAlunos.DataWareHouse.Generic
{
    public class QueryValidator
    {
        /// <summary>
        /// Operator whitelist per schema field type; only fields whose Type exactly matches a key
        /// here get their Operator checked. decimal and date lack em_lista, and string and bool
        /// lack the ordering operators, so a decimal field filtered with em_lista gets
        /// INVALID_OPERATOR.
        /// </summary>
        private static readonly Dictionary<string, List<string>> ValidOperatorsByType = new Dictionary<string, List<string>>
        {
            { "string", new List<string> { "igual", "diferente", "contem", "nulo", "nao_nulo", "em_lista" } },
            { "int", new List<string> { "igual", "diferente", "maior", "menor", "maior_igual", "menor_igual", "entre", "nulo", "nao_nulo", "em_lista" } },
            { "decimal", new List<string> { "igual", "diferente", "maior", "menor", "maior_igual", "menor_igual", "entre", "nulo", "nao_nulo" } },
            { "bool", new List<string> { "igual", "diferente", "nulo", "nao_nulo" } },
            { "date", new List<string> { "igual", "diferente", "maior", "menor", "maior_igual", "menor_igual", "entre", "nulo", "nao_nulo" } }
        };

        /// <summary>
        /// Expects non-null query and schema. A null Entity is reported as an unknown entity.
        /// </summary>
        public ValidationResult Validate(QueryDataRequest query, SchemaDefinition schema)
        {
            // Every check below appends here instead of returning, so one call reports all
            // problems together.
            List<ValidationError> errors = new List<ValidationError>();
            List<string> warnings = new List<string>();

            // The lookup uses the dictionary's own comparer, which is case-sensitive in the
            // SchemaDefinition default; null is tested first because a null key would make
            // TryGetValue throw.
            if (query.Entity == null || !schema.Entities.TryGetValue(query.Entity, out EntitySchema entitySchema))
            {
                string available = string.Join(", ", schema.Entities.Keys);
                errors.Add(new ValidationError
                {
                    Code = "UNKNOWN_ENTITY",
                    Message = $"Entidade '{query.Entity}' não existe no schema.",
                    Suggestion = $"Entidades disponíveis: {available}"
                });
                // All later checks need entitySchema, so an unknown entity ends validation with
                // this single error.
                return new ValidationResult { IsValid = false, Errors = errors };
            }

            // resumo rows are already aggregated, so both aggregations and computed fields are
            // rejected for it; this name test ignores case.
            if (string.Equals(query.Entity, "resumo", StringComparison.OrdinalIgnoreCase))
            {
                if (query.Aggregations != null && query.Aggregations.Any())
                {
                    errors.Add(new ValidationError
                    {
                        Code = "RESUMO_NO_AGGREGATION",
                        Message = "A entidade 'resumo' já é pré-agregada e não aceita aggregations.",
                        Suggestion = "Remove 'aggregations' e usa directamente os campos já calculados de 'resumo'."
                    });
                }

                if (query.ComputedFields != null && query.ComputedFields.Any())
                {
                    errors.Add(new ValidationError
                    {
                        Code = "RESUMO_NO_COMPUTED_FIELDS",
                        Message = "A entidade 'resumo' já contém métricas calculadas e não aceita computed_fields.",
                        Suggestion = "Remove 'computed_fields' ou usa entity='avaliacoes' para cálculos sobre dados brutos."
                    });
                }
            }

            // Blank names are skipped. Each remaining name must exist in the schema and its Entity
            // list must include the query entity; a field with Entity "avaliacoes+resumo" is
            // accepted on either.
            if (query.ComputedFields != null)
            {
                foreach (string cfName in query.ComputedFields.Where(x => !string.IsNullOrWhiteSpace(x)))
                {
                    if (!schema.ComputedFields.TryGetValue(cfName, out ComputedFieldSchema cf))
                    {
                        errors.Add(new ValidationError
                        {
                            Code = "UNKNOWN_COMPUTED_FIELD",
                            Message = $"Computed field '{cfName}' não existe no schema.",
                            Suggestion = $"Computed fields disponíveis: {string.Join(", ", schema.ComputedFields.Keys.OrderBy(x => x))}"
                        });
                    }
                    else if (!IsComputedFieldAllowedOnEntity(cf.Entity, query.Entity))
                    {
                        errors.Add(new ValidationError
                        {
                            Code = "INVALID_COMPUTED_FIELD_ENTITY",
                            Message = $"Computed field '{cfName}' não está disponível para a entidade '{query.Entity}'.",
                            Suggestion = $"Entidades permitidas para '{cfName}': {cf.Entity}"
                        });
                    }
                }
            }

            // A required filter counts as present when any filter names that field, matched
            // exactly; its operator and value are not examined here.
            foreach (string rf in entitySchema.RequiredFilters)
            {
                bool hasFilter = query.Filters != null &&
                                 query.Filters.Any(f => f.Field == rf);

                if (!hasFilter)
                {
                    // dimensao gets a complete example filter with its valid values; any other
                    // field gets a generic template.
                    string filterSuggestion = rf == "dimensao"
                        ? "Adiciona {\"field\":\"dimensao\",\"operator\":\"igual\",\"value\":\"turma\"} (valores válidos: turma, ano_escolar, ciclo, genero, nacionalidade, disciplina, nee, escalao, habilitacoes_ee, turma+disciplina, ano_escolar+disciplina, turma+periodo, ciclo+periodo, global)"
                        : $"Adiciona um filtro {{ \"field\": \"{rf}\", \"operator\": \"igual\", \"value\": ... }}";
                    errors.Add(new ValidationError
                    {
                        Code = "MISSING_REQUIRED_FILTER",
                        Message = $"O campo obrigatório '{rf}' não está presente nos filtros.",
                        Suggestion = filterSuggestion
                    });
                }
            }

            if (query.Filters != null)
            {
                foreach (FilterClause filter in query.Filters)
                {
                    // An unknown or null field ends the checks for this filter, since the
                    // operator, enum and range checks below all need its FieldSchema.
                    if (filter.Field == null || !entitySchema.Fields.TryGetValue(filter.Field, out FieldSchema fieldSchema))
                    {
                        errors.Add(new ValidationError
                        {
                            Code = "UNKNOWN_FIELD",
                            Message = $"Campo '{filter.Field}' não existe na entidade '{query.Entity}'.",
                            Suggestion = $"Campos disponíveis: {string.Join(", ", entitySchema.Fields.Keys)}"
                        });
                        continue;
                    }

                    if (ValidOperatorsByType.TryGetValue(fieldSchema.Type, out List<string> validOps))
                    {
                        // Operator matching is exact and case-sensitive, so "Igual" fails.
                        if (!validOps.Contains(filter.Operator))
                        {
                            errors.Add(new ValidationError
                            {
                                Code = "INVALID_OPERATOR",
                                Message = $"Operador '{filter.Operator}' não é válido para o campo '{filter.Field}' (tipo {fieldSchema.Type}).",
                                Suggestion = $"Operadores válidos para {fieldSchema.Type}: {string.Join(", ", validOps)}"
                            });
                        }
                    }

                    // Runs only for igual and em_lista, compares values as text against each enum
                    // entry's ToString, and ignores null or empty items. With enum entries whose
                    // text is 1, 2 and 3, an em_lista value [2, 5] reports 5.
                    if (fieldSchema.Enum != null && fieldSchema.Enum.Any() && filter.Value != null)
                    {
                        if (filter.Operator == "igual" || filter.Operator == "em_lista")
                        {
                            List<string> allowedEnumValues = fieldSchema.Enum.Select(e => e.ToString()).ToList();
                            List<string> invalidValues = ExpandValues(filter.Value)
                                .Select(v => v?.ToString() ?? "")
                                .Distinct()
                                .Where(v => !string.IsNullOrEmpty(v) && !allowedEnumValues.Contains(v))
                                .ToList();

                            if (invalidValues.Any())
                            {
                                errors.Add(new ValidationError
                                {
                                    Code = "VALUE_OUT_OF_RANGE",
                                    Message = $"Valor(es) '{string.Join(", ", invalidValues)}' não são válidos para o campo '{filter.Field}'.",
                                    Suggestion = $"Valores permitidos: {string.Join(", ", allowedEnumValues)}"
                                });
                            }
                        }
                    }

                    // Null and non-numeric values pass, so only parseable numbers are checked.
                    // With Min 0 and Max 20, an entre value [5, 25] reports 25.
                    if ((fieldSchema.Min.HasValue || fieldSchema.Max.HasValue) && filter.Value != null)
                    {
                        // Each out-of-range value is reported once, as its own text.
                        List<string> outOfRange = ExpandValues(filter.Value)
                            .Where(v => !IsWithinRange(v, fieldSchema.Min, fieldSchema.Max))
                            .Select(v => v?.ToString() ?? "")
                            .Distinct()
                            .Where(v => !string.IsNullOrEmpty(v))
                            .ToList();

                        if (outOfRange.Any())
                        {
                            string range = BuildRangeLabel(fieldSchema.Min, fieldSchema.Max);
                            errors.Add(new ValidationError
                            {
                                Code = "VALUE_OUT_OF_RANGE",
                                Message = $"Valor(es) '{string.Join(", ", outOfRange)}' estão fora do intervalo válido para o campo '{filter.Field}'.",
                                Suggestion = range != null ? $"Intervalo permitido: {range}" : null
                            });
                        }
                    }
                }
            }

            // Each aggregation must name a known field, and its Function must appear in that
            // field's AllowedAggregations when that list is non-empty; an empty list accepts any
            // function. The function match is exact and case-sensitive.
            if (query.Aggregations != null)
            {
                foreach (AggregationClause agg in query.Aggregations)
                {
                    if (agg.Field == null || !entitySchema.Fields.TryGetValue(agg.Field, out FieldSchema explicitFieldSchema))
                    {
                        errors.Add(new ValidationError
                        {
                            Code = "UNKNOWN_FIELD",
                            Message = $"Campo '{agg.Field}' não existe na entidade '{query.Entity}'.",
                            Suggestion = $"Campos disponíveis: {string.Join(", ", entitySchema.Fields.Keys)}"
                        });
                    }
                    else if (explicitFieldSchema.AllowedAggregations != null
                             && explicitFieldSchema.AllowedAggregations.Any()
                             && !explicitFieldSchema.AllowedAggregations.Contains(agg.Function))
                    {
                        errors.Add(new ValidationError
                        {
                            Code = "INVALID_AGGREGATION",
                            Message = $"Função '{agg.Function}({agg.Field})' não é permitida. Agregações válidas para '{agg.Field}': {string.Join(", ", explicitFieldSchema.AllowedAggregations)}.",
                            Suggestion = $"Use uma das seguintes: {string.Join(", ", explicitFieldSchema.AllowedAggregations)}"
                        });
                    }
                }

                // GrainChecker runs whenever Aggregations is non-null, even when it is empty and
                // even if the loop above already found errors. Its errors are merged only when it
                // reports invalid; its warnings are always kept.
                ValidationResult grainCheck = GrainChecker.Check(query, entitySchema);

                if (!grainCheck.IsValid)
                {
                    errors.AddRange(grainCheck.Errors);
                }

                warnings.AddRange(grainCheck.Warnings);

            }

            // After aggregation only group_by fields and aggregation result names exist, matched
            // ignoring case. A result is named by its Alias, else Function_Field, so count over
            // aluno without an alias becomes count_aluno.
            if (query.Having != null && query.Having.Any())
            {
                HashSet<string> allowedHavingFields = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

                foreach (string groupField in query.GroupBy ?? new List<string>())
                {
                    allowedHavingFields.Add(groupField);
                }

                foreach (AggregationClause agg in query.Aggregations ?? new List<AggregationClause>())
                {
                    string resultField = agg.Alias ?? $"{agg.Function}_{agg.Field}";
                    allowedHavingFields.Add(resultField);
                }

                foreach (FilterClause having in query.Having)
                {
                    // Blank having fields are skipped without an error.
                    if (string.IsNullOrWhiteSpace(having.Field))
                        continue;

                    if (!allowedHavingFields.Contains(having.Field))
                    {
                        errors.Add(new ValidationError
                        {
                            Code = "INVALID_HAVING_FIELD",
                            Message = $"Campo '{having.Field}' não existe após agregação.",
                            Suggestion = $"Campos disponíveis após agregação: {string.Join(", ", allowedHavingFields.OrderBy(x => x))}"
                        });
                    }
                }
            }

            // Unlike the aggregation block above, an empty list counts as no aggregations here.
            bool hasAggregations = query.Aggregations != null && query.Aggregations.Count > 0;

            if (query.GroupBy != null)
            {
                foreach (string gb in query.GroupBy)
                {
                    // Each group_by field must exist; an unknown one is reported and skips the
                    // groupable test.
                    if (!entitySchema.Fields.TryGetValue(gb, out FieldSchema groupFieldSchema))
                    {
                        errors.Add(new ValidationError
                        {
                            Code = "UNKNOWN_FIELD",
                            Message = $"Campo de group_by '{gb}' não existe na entidade '{query.Entity}'.",
                            Suggestion = $"Campos disponíveis: {string.Join(", ", entitySchema.Fields.Keys)}"
                        });
                        continue;
                    }

                    // Groupability is enforced only when the query aggregates; group_by without
                    // aggregations accepts any known field.
                    if (hasAggregations && !groupFieldSchema.IsGroupable)
                    {
                        errors.Add(new ValidationError
                        {
                            Code = "NOT_GROUPABLE",
                            Message = $"Campo '{gb}' não pode ser usado em group_by com agregações.",
                            Suggestion = $"Campos groupable: {string.Join(", ", entitySchema.Fields.Where(f => f.Value.IsGroupable).Select(f => f.Key))}"
                        });
                    }
                }
            }

            // Warnings accompany both outcomes; on success Errors keeps its default empty list.
            if (errors.Any())
                return new ValidationResult { IsValid = false, Errors = errors, Warnings = warnings };

            return new ValidationResult { IsValid = true, Warnings = warnings };
        }

        /// <summary>
        /// Splits the computed field's Entity on '+', trims each part and compares ignoring case.
        /// "avaliacoes + resumo" against "Resumo" returns true; a blank value on either side
        /// returns false.
        /// </summary>
        private static bool IsComputedFieldAllowedOnEntity(string computedEntity, string queryEntity)
        {
            if (string.IsNullOrWhiteSpace(computedEntity) || string.IsNullOrWhiteSpace(queryEntity))
                return false;

            return computedEntity
                .Split('+')
                .Select(x => x.Trim())
                .Any(x => string.Equals(x, queryEntity, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Flattens one level: a string stays a single value even though it enumerates chars, other
        /// enumerables yield their items, and null or a scalar yields itself once.
        /// </summary>
        private static IEnumerable<object> ExpandValues(object value)
        {
            if (value is IEnumerable enumerable && !(value is string))
            {
                foreach (object item in enumerable)
                    yield return item;
            }
            else
            {
                yield return value;
            }
        }

        /// <summary>
        /// Null and non-numeric values count as in range; bounds are inclusive, so with Min 0 and
        /// Max 20, 20 passes and 20.5 fails.
        /// </summary>
        private static bool IsWithinRange(object value, decimal? min, decimal? max)
        {
            if (value == null) return true;
            if (!TryDecimal(value, out decimal parsed)) return true;

            if (min.HasValue && parsed < min.Value) return false;
            if (max.HasValue && parsed > max.Value) return false;

            return true;
        }

        /// <summary>
        /// Formats with the invariant culture, giving "0 a 20", "&gt;= 0" or "&lt;= 20"; returns
        /// null when there is no bound, which leaves the error without a suggestion.
        /// </summary>
        private static string BuildRangeLabel(decimal? min, decimal? max)
        {
            if (min.HasValue && max.HasValue)
                return $"{min.Value.ToString(CultureInfo.InvariantCulture)} a {max.Value.ToString(CultureInfo.InvariantCulture)}";

            if (min.HasValue)
                return $">= {min.Value.ToString(CultureInfo.InvariantCulture)}";

            if (max.HasValue)
                return $"<= {max.Value.ToString(CultureInfo.InvariantCulture)}";

            return null;
        }

        /// <summary>
        /// Decimals pass through; anything else becomes invariant text parsed with
        /// NumberStyles.Any, so "12.5" and "1,000" read as 12.5 and 1000.
        /// </summary>
        private static bool TryDecimal(object value, out decimal parsed)
        {
            if (value is decimal dec) { parsed = dec; return true; }
            return decimal.TryParse(Convert.ToString(value, CultureInfo.InvariantCulture), NumberStyles.Any, CultureInfo.InvariantCulture, out parsed);
        }
    }
}
