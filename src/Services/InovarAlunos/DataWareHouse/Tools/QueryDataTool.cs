/*
 * Exposes a "query_data" function tool: it publishes the JSON parameter schema and runs queries
 * against warehouse rows. Execute turns the argument object into a request, adds default filters
 * from the entity schema, validates the request and picks a warehouse. It then runs a listing
 * check on student names, loads rows and filters them. Next it either groups and aggregates (with
 * HAVING and computed fields) or projects and computes per row, then orders, limits, caps, formats
 * and serializes everything as JSON. Validation and load failures come back as JSON objects with
 * an error key.
 */
using DW;
using galnevex.API.Services.InovarAlunos.DataWareHouse.Generic;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;

namespace galnevex.API.Services.InovarAlunos.DataWareHouse.Tools
{
    internal sealed class QueryDataTool : DwTool
    {
        /// <summary>
        /// Hard cap applied after the caller's limit. With 350 rows and no limit, 200 are returned,
        /// truncated is true and total_rows reports 350.
        /// </summary>
        private const int MaxRows = 200;
        /// <summary>
        /// Threshold passed to the nominal student listing check, which runs before any rows are
        /// loaded.
        /// </summary>
        private const int MaxSafeNominalAlunosRows = 200;

        /// <summary>
        /// Filled with the school computed fields in the constructor and reused on every call, for
        /// both aggregated rows and plain rows.
        /// </summary>
        private readonly ComputedFieldRegistry _computed;
        private readonly QueryValidator _validator;

        /// <summary>
        /// Builds a function-calling style tool description in which only entity is required.
        /// ParseRequest also accepts select, computed and computed_field, which this schema does
        /// not declare.
        /// </summary>
        public override JObject GetDefinition()
        {
            return new JObject
            {
                ["type"] = "function",
                ["function"] = new JObject
                {
                    ["name"] = "query_data",
                    ["description"] =
                        "Consulta uma entidade com filtros, agrupamentos e agregações. " +
                        "Usar para: notas, faltas, ocorrências, lista de alunos. " +
                        "Dados demográficos (NEE, escalão, género, etc.) já estão DENTRO de avaliacoes e faltas — " +
                        "basta usar group_by ou filters. O filtro ano_letivo é injectado automaticamente se omitido. " +
                        "Para rankings Top X usa sempre order_by + limit. Para count_where, a condição é avaliada sobre a row completa.",
                    ["parameters"] = new JObject
                    {
                        ["type"] = "object",
                        ["properties"] = new JObject
                        {
                            ["entity"] = new JObject
                            {
                                ["type"] = "string",
                                ["description"] = "Entidade a consultar: avaliacoes, faltas, ocorrencias, alunos, resumo"
                            },
                            ["filters"] = new JObject
                            {
                                ["type"] = "array",
                                ["description"] = "Lista de filtros. Cada item: {field, operator, value}. Operadores: igual|diferente|contem|maior|menor|maior_igual|menor_igual|nulo|nao_nulo|entre|em_lista",
                                ["items"] = new JObject { ["type"] = "object" }
                            },
                            ["group_by"] = new JObject
                            {
                                ["type"] = "array",
                                ["description"] = "Campos para agrupar os resultados",
                                ["items"] = new JObject { ["type"] = "string" }
                            },
                            ["aggregations"] = new JObject
                            {
                                ["type"] = "array",
                                ["description"] = "Agregações a aplicar. Cada item: {field, function, condition?, alias?}. Funções: avg|sum|min|max|count|count_where|distinct_count. Exemplos válidos: {field:'nota',function:'avg',alias:'media'}; {field:'nota',function:'count_where',condition:\"nota_positiva = false AND disciplina == 'Português'\",alias:'neg_portugues'}",
                                ["items"] = new JObject { ["type"] = "object" }
                            },
                            ["having"] = new JObject
                            {
                                ["type"] = "array",
                                ["description"] = "Filtros pós-agregação (HAVING). Aplicados após group_by+aggregations. Mesmo formato de filters. Exemplos válidos: {field:'media',operator:'maior_igual',value:17}; {field:'neg_portugues',operator:'maior_igual',value:1}",
                                ["items"] = new JObject { ["type"] = "object" }
                            },
                            ["computed_fields"] = new JObject
                            {
                                ["type"] = "array",
                                ["description"] = "Computed fields a calcular: taxa_sucesso, total_negativas, media_geral, score_risco, quadro_merito",
                                ["items"] = new JObject { ["type"] = "string" }
                            },
                            ["order_by"] = new JObject
                            {
                                ["type"] = "array",
                                ["description"] = "Ordenação. Cada item: {field, direction}. direction: asc|desc. Para Top X / rankings, combina sempre com limit.",
                                ["items"] = new JObject { ["type"] = "object" }
                            },
                            ["limit"] = new JObject
                            {
                                ["type"] = "integer",
                                ["description"] = "Número máximo de linhas a devolver"
                            }
                        },
                        ["required"] = new JArray("entity")
                    }
                }
            };
        }

        /// <summary>
        /// The registry must be populated here, before any Execute call, because computed field
        /// names are resolved against it when rows are processed.
        /// </summary>
        public QueryDataTool()
        {
            _computed = new ComputedFieldRegistry();
            SchoolComputedFields.RegisterAll(_computed);
            _validator = new QueryValidator();
        }

        public override string Execute(WareHouse wh, WareHouse whAnterior, JObject args, TipoOrganizacao org)
        {
            var sw = Stopwatch.StartNew();

            // Malformed entries (no field, or no function) are dropped during parsing, so
            // validation only sees well-formed clauses.
            var request = ParseRequest(args);

            // 1. Inject default filters
            InjectDefaultFilters(request, wh);

            // 2. Validate
            var validation = _validator.Validate(request, SchemaLoader.Schema);
            // Nothing is loaded when validation fails. The errors are returned with any warnings,
            // and the default filters injected above are already part of what was validated.
            if (!validation.IsValid)
            {
                return JsonConvert.SerializeObject(new
                {
                    error = "VALIDATION_ERROR",
                    details = validation.Errors.Select(e => new
                    {
                        code = e.Code,
                        message = e.Message,
                        suggestion = e.Suggestion
                    }),
                    warnings = validation.Warnings
                });
            }

            // 3. Resolve warehouse
            var targetWh = DataAdapter.ResolveWarehouse(wh, whAnterior, request.Filters);

            // Runs against the resolved warehouse and the filters as they stand after injection,
            // before any data is read.
            var earlySafetyError = DataAdapter.ValidateNominalAlunosListing(targetWh, request, MaxSafeNominalAlunosRows);
            if (earlySafetyError != null)
            {
                return JsonConvert.SerializeObject(new
                {
                    error = "VALIDATION_ERROR",
                    details = new[]
                    {
                        new
                        {
                            code = earlySafetyError.Code,
                            message = earlySafetyError.Message,
                            suggestion = earlySafetyError.Suggestion
                        }
                    },
                    warnings = new string[0]
                });
            }

            // 4. Get raw data as rows
            List<Dictionary<string, object>> allRows;
            try
            {
                // The alunos entity gets the filters at load time as well. All entities then go
                // through FilterEngine in step 5, so alunos filters are evaluated twice. Only
                // ArgumentException from loading is turned into a JSON error; other exceptions
                // propagate.
                allRows = string.Equals(request.Entity, "alunos", StringComparison.OrdinalIgnoreCase)
                    ? DataAdapter.GetAlunosForQuery(targetWh, request.Filters)
                    : DataAdapter.GetRows(request.Entity, targetWh);
            }
            catch (ArgumentException ex)
            {
                return JsonConvert.SerializeObject(new { error = ex.Message });
            }
            // Counts rows before any filter, reported as total_rows_available.
            var totalRows = allRows.Count;

            // 5. Apply filters
            var filtered = FilterEngine.Apply(allRows, request.Filters).ToList();
            var filteredRows = filtered.Count;

            // 6. Aggregate / project
            List<Dictionary<string, object>> resultRows;

            // Either group_by or aggregations triggers this path, and select is ignored here;
            // aggregated rows only carry what AggregationEngine produces plus computed fields.
            if (request.GroupBy.Any() || request.Aggregations.Any())
            {
                // AggregateWithComputed already applies ComputedFields after aggregation.
                resultRows = AggregateWithComputed(filtered, request, SchemaLoader.Schema);

                // HAVING runs on aggregated rows, so its fields must be group_by columns or
                // aggregation aliases. For example, a 'media' alias can be filtered with
                // maior_igual 17.
                if (request.Having != null && request.Having.Any())
                {
                    resultRows = FilterEngine.Apply(resultRows, request.Having).ToList();
                }
            }
            else
            {
                // Without select, resultRows holds the loaded row dictionaries themselves, so the
                // computed fields below are written into those same objects.
                resultRows = filtered;

                // Select fields
                if (request.Select != null && request.Select.Any())
                {
                    // Projects each row onto the requested names, with a missing field becoming
                    // null. The keys are case-insensitive, so a select list that names the same
                    // field twice in any casing makes ToDictionary throw.
                    resultRows = resultRows.Select(r =>
                        request.Select.ToDictionary(k => k, k => r.ContainsKey(k) ? r[k] : (object)null, StringComparer.OrdinalIgnoreCase)
                    ).ToList();
                }

                // Apply computed fields per row
                if (request.ComputedFields.Any())
                {
                    foreach (var row in resultRows)
                    {
                        // Each row is treated as a group of one, so computed fields that work over
                        // group rows see only that row.
                        _computed.ApplyToRow(row, new[] { row }, request.ComputedFields);
                    }
                }
            }

            // 7. Order
            resultRows = ApplyOrderBy(resultRows, request.OrderBy);

            // 8. Limit
            if (request.Limit.HasValue)
                resultRows = resultRows.Take(request.Limit.Value).ToList();

            // 9. Cap and format for presentation
            var truncated = false;
            // Counted after the user limit but before the cap, so total_rows reflects what the
            // limit allowed.
            var rowsBeforeCap = resultRows.Count;
            if (resultRows.Count > MaxRows)
            {
                resultRows = resultRows.Take(MaxRows).ToList();
                truncated = true;
            }

            // Formatting runs only on the capped rows, using the organization type.
            var safeRows = DataAdapter.FormatRowsForPresentation(resultRows, org);

            sw.Stop();

            // total_rows is present only when truncated, and warnings becomes null when there are
            // none. applied_filters includes the injected defaults, and grain is null for an
            // entity unknown to the schema.
            return JsonConvert.SerializeObject(new
            {
                rows = safeRows,
                total_rows_available = totalRows,
                total_rows_after_filter = filteredRows,
                total_rows_returned = resultRows.Count,
                truncated = truncated,
                total_rows = truncated ? (int?)rowsBeforeCap : null,
                warnings = validation.Warnings.Any() ? validation.Warnings : null,
                execution_metadata = new
                {
                    entity = request.Entity,
                    applied_filters = request.Filters != null
                        ? request.Filters.Select(f => $"{f.Field} {f.Operator} {f.Value}").ToList()
                        : null,
                    grain = SchemaLoader.Schema.Entities.ContainsKey(request.Entity)
                        ? SchemaLoader.Schema.Entities[request.Entity].Grain
                        : null,
                    execution_time_ms = sw.ElapsedMilliseconds
                }
            });
        }

        /// <summary>
        /// Computed fields need the original rows behind each aggregated row. This method rebuilds
        /// group membership by recomputing the same string key over the input rows and over each
        /// result row.
        /// </summary>
        private List<Dictionary<string, object>> AggregateWithComputed(
            List<Dictionary<string, object>> rows,
            QueryDataRequest request,
            SchemaDefinition schema)
        {
            var results = AggregationEngine.Apply(rows, request);

            // If no computed fields, return as-is
            if (!request.ComputedFields.Any())
                return results;

            // Build a lookup from groupKey -> original rows for that group
            var groupedOriginal = new Dictionary<string, List<Dictionary<string, object>>>(StringComparer.OrdinalIgnoreCase);
            foreach (var row in rows)
            {
                // Matching depends on aggregated rows carrying the group_by columns with the same
                // ToString form as the source rows; otherwise the lookup below misses.
                var key = BuildGroupKey(row, request.GroupBy);
                if (!groupedOriginal.TryGetValue(key, out var list))
                {
                    list = new List<Dictionary<string, object>>();
                    groupedOriginal[key] = list;
                }
                list.Add(row);
            }

            // Apply computed fields to each aggregated row
            foreach (var resultRow in results)
            {
                var key = BuildGroupKey(resultRow, request.GroupBy);
                // A result row with no matching source group gets an empty list, and computed
                // fields run with no underlying rows.
                var groupRows = groupedOriginal.TryGetValue(key, out var list) ? list : new List<Dictionary<string, object>>();
                _computed.ApplyToRow(resultRow, groupRows, request.ComputedFields);
            }

            return results;
        }

        /// <summary>
        /// Joins group values with '|', turning null or missing values into empty text. With
        /// group_by [turma, disciplina] and a row {turma:"7A", disciplina:null}, the key is "7A|".
        /// An empty group_by gives "" for every row, so all rows form one group.
        /// </summary>
        private static string BuildGroupKey(Dictionary<string, object> row, List<string> groupBy)
        {
            return string.Join("|", groupBy.Select(gb => row.TryGetValue(gb, out var val) && val != null ? val.ToString() : ""));
        }

        /// <summary>
        /// Static entry point so other code in the assembly can reuse the same ordering rules.
        /// </summary>
        internal static List<Dictionary<string, object>> ApplyOrderByStatic(List<Dictionary<string, object>> rows, List<OrderByClause> orderBy)
        {
            return ApplyOrderBy(rows, orderBy);
        }

        private static List<Dictionary<string, object>> ApplyOrderBy(List<Dictionary<string, object>> rows, List<OrderByClause> orderBy)
        {
            // With no clauses the same list instance is returned unchanged.
            if (orderBy == null || !orderBy.Any()) return rows;

            IOrderedEnumerable<Dictionary<string, object>> ordered = null;

            foreach (var ob in orderBy)
            {
                // Field lookup uses the row dictionary's own comparer, and a missing field yields
                // null. Each clause's lambda captures its own loop variable, so every sort key
                // reads its own field.
                Func<Dictionary<string, object>, object> keySelector = r =>
                    r.ContainsKey(ob.Field) ? r[ob.Field] : null;

                if (ordered == null)
                {
                    // Only "desc" (any casing) sorts descending; null or any other direction sorts
                    // ascending. The first clause uses OrderBy and later clauses use ThenBy, and
                    // LINQ ordering is stable, so full ties keep the input order.
                    ordered = ob.Direction?.ToLowerInvariant() == "desc"
                        ? rows.OrderByDescending(keySelector, NullSafeComparer.Instance)
                        : rows.OrderBy(keySelector, NullSafeComparer.Instance);
                }
                else
                {
                    ordered = ob.Direction?.ToLowerInvariant() == "desc"
                        ? ordered.ThenByDescending(keySelector, NullSafeComparer.Instance)
                        : ordered.ThenBy(keySelector, NullSafeComparer.Instance);
                }
            }

            // ordered is always set here because the list is non-empty; the fallback only keeps
            // the expression total.
            return ordered?.ToList() ?? rows;
        }

        /// <summary>
        /// Mutates the request in place before validation. It does nothing when the warehouse has
        /// no year or the entity is not in the schema, and in those cases validation sees the
        /// request without defaults.
        /// </summary>
        private static void InjectDefaultFilters(QueryDataRequest request, WareHouse wh)
        {
            if (wh == null || wh.Year == null) return;
            if (request.Entity == null || !SchemaLoader.Schema.Entities.TryGetValue(request.Entity, out var entity)) return;

            if (request.Filters == null)
                request.Filters = new List<FilterClause>();

            // Auto-inject ano_letivo if missing
            foreach (var required in entity.RequiredFilters)
            {
                // Only the ano_letivo requirement is filled in automatically, from the warehouse
                // year. Any other required filter is left for the validator to report. This
                // presence check is case-sensitive, unlike the exclude check below.
                if (required == "ano_letivo")
                {
                    if (!request.Filters.Any(f => f.Field == "ano_letivo"))
                    {
                        request.Filters.Add(new FilterClause
                        {
                            Field = "ano_letivo",
                            Operator = "igual",
                            Value = DataAdapter.FormatAnoLetivo(wh.Year.Year)
                        });
                    }
                }
            }

            // Auto-inject default exclude
            if (entity.DefaultExclude != null && !string.IsNullOrWhiteSpace(entity.DefaultExclude.Field))
            {
                // Skipped entirely if the caller filtered on this field in any casing, so an
                // explicit filter can bring excluded values back.
                var excludeField = entity.DefaultExclude.Field;
                // Only inject if the user did not already specify this field
                if (!request.Filters.Any(f => string.Equals(f.Field, excludeField, StringComparison.OrdinalIgnoreCase)))
                {
                    // Adds one "diferente" filter per excluded value. NotIn [X, Y] becomes field ≠
                    // X and field ≠ Y, and since filters are applied together, both values are
                    // removed.
                    foreach (var excluded in entity.DefaultExclude.NotIn)
                    {
                        request.Filters.Add(new FilterClause
                        {
                            Field = excludeField,
                            Operator = "diferente",
                            Value = excluded
                        });
                    }
                }
            }
        }

        /// <summary>
        /// Reads only the keys present as arrays; any other type is ignored and the request keeps
        /// its initial value for that part. Clauses without a field, aggregations without a
        /// function, and empty strings are discarded.
        /// </summary>
        private static QueryDataRequest ParseRequest(JObject args)
        {
            var request = new QueryDataRequest
            {
                Entity = args["entity"]?.ToString(),
                Limit = args["limit"]?.ToObject<int?>()
            };

            if (args["filters"] is JArray filtersArr)
                request.Filters = filtersArr.Select(ParseFilterClause).Where(f => !string.IsNullOrEmpty(f.Field)).ToList();

            if (args["group_by"] is JArray groupArr)
                request.GroupBy = groupArr.Select(x => x?.ToString()).Where(x => !string.IsNullOrEmpty(x)).ToList();

            if (args["aggregations"] is JArray aggArr)
                request.Aggregations = aggArr.Select(x => new AggregationClause
                {
                    Field = x["field"]?.ToString(),
                    Function = x["function"]?.ToString(),
                    Condition = x["condition"]?.ToString(),
                    Alias = x["alias"]?.ToString()
                }).Where(x => !string.IsNullOrEmpty(x.Field) && !string.IsNullOrEmpty(x.Function)).ToList();

            if (args["having"] is JArray havingArr)
                request.Having = havingArr.Select(ParseFilterClause).Where(f => !string.IsNullOrEmpty(f.Field)).ToList();

            // computed_fields (with backward-compatible alias "computed")
            var computedArr = GetComputedFieldsToken(args);
            if (computedArr != null)
                request.ComputedFields = computedArr.Select(x => x?.ToString()).Where(x => !string.IsNullOrEmpty(x)).ToList();

            if (args["order_by"] is JArray orderArr)
                request.OrderBy = orderArr.Select(x => new OrderByClause
                {
                    Field = x["field"]?.ToString(),
                    Direction = x["direction"]?.ToString()
                }).Where(x => !string.IsNullOrEmpty(x.Field)).ToList();

            if (args["select"] is JArray selectArr)
                request.Select = selectArr.Select(x => x?.ToString()).Where(x => !string.IsNullOrEmpty(x)).ToList();

            return request;
        }

        /// <summary>
        /// Precedence is computed_fields, then computed, then a single computed_field string
        /// wrapped into a one-element array. A non-string computed_field is ignored.
        /// </summary>
        private static JArray GetComputedFieldsToken(JObject args)
        {
            if (args["computed_fields"] is JArray plural) return plural;
            if (args["computed"] is JArray legacy) return legacy;
            var singular = args["computed_field"];
            if (singular != null && singular.Type == JTokenType.String)
                return new JArray(singular.ToString());
            return null;
        }
    }
}
