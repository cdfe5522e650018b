using System.Collections.Generic;
using System.Linq;

namespace galnevex.API.Services.InovarAlunos.DataWareHouse.Generic {
    /// <summary>
    /// Valida agregações contra o grain da entidade para evitar dupla contagem.
    /// </summary>
    public static class GrainChecker {
        /// <summary>
        /// Entity grain is a "×"-separated list of dimension names; a query is checked against it
        /// only when the entity declares one.
        /// </summary>
        public static ValidationResult Check(QueryDataRequest query, EntitySchema entity) {
            if (string.IsNullOrWhiteSpace(entity.Grain)) {
                // Sem grain declarado, não validamos (backward-compat).
                return ValidationResult.Valid();
            }

            // Splitting on "×" with trimming turns "aluno × disciplina" into ["aluno",
            // "disciplina"]; an empty segment stays as "" and can never be matched by group_by.
            var grainDims = entity.Grain.Split(new[] { "×" }, System.StringSplitOptions.None)
                .Select(g => g.Trim()).ToList();

            // Se o utilizador usa todas as dimensões do grain em group_by,
            // as agregações são seguras por definição.
            var groupBy = query.GroupBy ?? new List<string>();
            // Dimension names are matched exactly and case-sensitively against group_by entries.
            if (grainDims.All(g => groupBy.Contains(g))) {
                return ValidationResult.Valid();
            }

            // Used only in the suggestion text, e.g. grain [aluno, disciplina] with group_by
            // [aluno] gives [disciplina].
            var missingGrain = grainDims.Except(groupBy).ToList();
            var errors = new List<ValidationError>();
            var warnings = new List<string>();

            // Aggregations on fields absent from entity.Fields are skipped, so unknown fields
            // never produce errors or warnings.
            foreach (var agg in query.Aggregations ?? new List<AggregationClause>()) {
                // Só verificamos campos conhecidos no schema
                if (agg.Field == null || !entity.Fields.TryGetValue(agg.Field, out var field)) continue;

                // sum sobre campos numéricos é a fonte mais comum de dupla contagem
                if (agg.Function == "sum") {
                    // Heurística: se o campo tem contraparte por grain (ex: mapa_bateria e nota_global),
                    // o utilizador deve usar avg, ou adicionar as dimensões do grain ao group_by.
                    if (field.Type == "decimal" || field.Type == "int") {
                        // Any sum over a decimal or int field with a partial group_by is an error,
                        // regardless of which grain dimension is missing.
                        errors.Add(new ValidationError {
                            Code = "GRAIN_MISMATCH",
                            Message = $"sum({agg.Field}) com group_by [{string.Join(", ", groupBy)}] " +
                                      $"produz dupla contagem. Grain da entidade: {entity.Grain}.",
                            Suggestion = $"Use avg({agg.Field}) em vez de sum({agg.Field}), " +
                                         $"ou adiciona [{string.Join(", ", missingGrain)}] ao group_by."
                        });
                    }
                }

                // A count is only a warning; it is suppressed when the alias contains "distinct",
                // so aliases drive this check, not the function name.
                if (agg.Function == "count") {
                    // count sobre a entidade pai com join para filho com múltiplos grains
                    // infla os valores. Só avisamos se group_by é parcial.
                    if (agg.Alias == null || !agg.Alias.Contains("distinct")) {
                        warnings.Add($"count({agg.Field}) com group_by parcial pode contar duplicados. " +
                                     $"Considera distinct_count({agg.Field}).");
                    }
                }
            }

            // Errors win: warnings are still returned alongside them so the caller sees both.
            if (errors.Any()) {
                return new ValidationResult { IsValid = false, Errors = errors, Warnings = warnings };
            }
            if (warnings.Any()) {
                return new ValidationResult { IsValid = true, Warnings = warnings };
            }
            return ValidationResult.Valid();
        }
    }
}
