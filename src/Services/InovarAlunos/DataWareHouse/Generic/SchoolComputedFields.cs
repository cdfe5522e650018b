/*
 * Defines five derived metrics for assessment rows and adds them to a registry, each as a
 * calculator over a pre-grouped set of rows stored as string-keyed dictionaries. Every calculator
 * reads the same two fields through shared helpers: a boolean "nota_positiva" that sorts rows into
 * positive or negative, and a numeric "nota" that supplies averages. The helpers skip rows whose
 * fields are absent or unconvertible, so malformed rows drop out without raising errors.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace galnevex.API.Services.InovarAlunos.DataWareHouse.Generic
{
    /// <summary>
    /// Computed fields do domínio escolar (avaliações).
    /// Cada campo recebe as linhas já agrupadas
    /// e devolve o valor calculado.
    /// Adicione novos campos aqui conforme a regra de negócio evoluir.
    /// </summary>
    public static class SchoolComputedFields
    {
        /// <summary>
        /// Each definition is registered under the same key as its Name, so a field can be looked
        /// up by that name.
        /// </summary>
        public static void RegisterAll(ComputedFieldRegistry registry)
        {
            registry.Register("taxa_sucesso", new ComputedFieldDefinition
            {
                Name = "taxa_sucesso",
                Entity = "avaliacoes",
                Decimals = 1,
                Unit = "%",
                // Sucesso = nota positiva. Falha = nota negativa.
                Calculator = rows =>
                {
                    // Only rows holding a real bool in "nota_positiva" count. With four such rows
                    // and three positive, the result is 3 / 4 * 100 = 75.
                    var classified = GetClassifiedRows(rows).ToList();
                    if (classified.Count == 0) return null;
                    var exec = classified.Count(IsPositive);
                    return (decimal)exec / classified.Count * 100m;
                }
            });

            registry.Register("total_negativas", new ComputedFieldDefinition
            {
                Name = "total_negativas",
                Entity = "avaliacoes",
                Decimals = 0,
                Calculator = rows => GetClassifiedRows(rows).Count(IsNegative)
            });

            registry.Register("media_geral", new ComputedFieldDefinition
            {
                Name = "media_geral",
                Entity = "avaliacoes",
                Decimals = 1,
                Calculator = rows =>
                {
                    // Only notas above 5 take part. For notas 4, 12 and 16, the average is (12 +
                    // 16) / 2 = 14.
                    var notas = GetQuantitativeNotas(rows).ToList();
                    return notas.Count == 0 ? null : (object)notas.Average();
                }
            });

            registry.Register("score_risco", new ComputedFieldDefinition
            {
                Name = "score_risco",
                Entity = "avaliacoes",
                Decimals = 0,
                Calculator = rows =>
                {
                    var all = rows.ToList();
                    if (all.Count == 0) return null;

                    // This keeps every row that has the key, whatever its type. IsNegative then
                    // counts only rows whose value is the bool false.
                    var positives = all.Where(r => r.ContainsKey("nota_positiva")).ToList();
                    var negatives = positives.Where(IsNegative).Count();

                    // Faltas injustificadas = valor do primeiro registo que tenha o campo.
                    var faltas_injust = 0m;
                    // Only the first row carrying either field supplies the value. When that row
                    // has both, "injustificadas" is used.
                    var anyInjustField = all.FirstOrDefault(r => r.ContainsKey("injustificadas") || r.ContainsKey("faltas_injustificadas"));
                    if (anyInjustField != null)
                    {
                        faltas_injust = anyInjustField.ContainsKey("injustificadas")
                            ? ToDecimal(anyInjustField, "injustificadas")
                            : ToDecimal(anyInjustField, "faltas_injustificadas");
                    }

                    // Disciplinas críticas = disciplinas com ocorrências negativas
                    // em pelo menos dois períodos distintos.
                    var disciplinasCriticas = positives
                        .Where(r => IsNegative(r) && r.ContainsKey("disciplina") && r.ContainsKey("periodo"))
                        .GroupBy(r => r["disciplina"]?.ToString() ?? "")
                        .Count(g => g.Select(r => r["periodo"]?.ToString() ?? "").Distinct().Count() >= 2);

                    // For 5 negatives, 10 unjustified absences and 2 critical subjects, the score
                    // is 2 + 3 + 0.6 = 5.6, rounded to 6. Decimal Math.Round rounds midpoints to
                    // even, and only the upper bound of 100 is applied.
                    var score = negatives * 0.4m + faltas_injust * 0.3m + disciplinasCriticas * 0.3m;
                    return (int)Math.Min(100, Math.Round(score, 0));
                }
            });

            registry.Register("quadro_merito", new ComputedFieldDefinition
            {
                Name = "quadro_merito",
                Entity = "avaliacoes",
                Calculator = rows =>
                {
                    var all = rows.ToList();
                    // Empty input returns false, not null, so this field always yields a bool.
                    if (all.Count == 0) return false;

                    var classified = GetClassifiedRows(all).ToList();
                    var notas = GetQuantitativeNotas(all).ToList();
                    if (notas.Count == 0) return false;

                    var hasNegative = classified.Any(IsNegative);
                    var mediaGeral = notas.Average();

                    // A group qualifies only with no negative classified row and an average of 17
                    // or more over notas above 5. Notas 18 and 17 with no negatives give 17.5,
                    // which is true.
                    return !hasNegative && mediaGeral >= 17m;
                }
            });
        }

        /// <summary>
        /// A missing key, a null value or an unconvertible value all give 0.
        /// </summary>
        static decimal ToDecimal(Dictionary<string, object> row, string field)
        {
            if (!row.TryGetValue(field, out var v) || v == null) return 0m;
            try { return Convert.ToDecimal(v); } catch { return 0m; }
        }

        static IEnumerable<Dictionary<string, object>> GetClassifiedRows(IEnumerable<Dictionary<string, object>> rows)
        {
            return rows.Where(row => TryGetNotaPositiva(row, out _));
        }

        static IEnumerable<decimal> GetQuantitativeNotas(IEnumerable<Dictionary<string, object>> rows)
        {
            foreach (var row in rows)
            {
                if (TryGetNota(row, out var nota) && nota > 5m)
                    yield return nota;
            }
        }

        static bool IsPositive(Dictionary<string, object> row)
        {
            return TryGetNotaPositiva(row, out var positive) && positive;
        }

        static bool IsNegative(Dictionary<string, object> row)
        {
            return TryGetNotaPositiva(row, out var positive) && !positive;
        }

        static bool TryGetNotaPositiva(Dictionary<string, object> row, out bool value)
        {
            // Only a boxed bool is accepted. A string such as "true" leaves the row unclassified.
            if (row.TryGetValue("nota_positiva", out var v) && v is bool b)
            {
                value = b;
                return true;
            }
            value = false;
            return false;
        }

        static bool TryGetNota(Dictionary<string, object> row, out decimal value)
        {
            if (row.TryGetValue("nota", out var v) && v != null)
            {
                // A failed conversion is swallowed, so the row is treated as having no nota.
                try { value = Convert.ToDecimal(v); return true; } catch { }
            }
            value = 0m;
            return false;
        }
    }
}
