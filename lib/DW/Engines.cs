/*
 * Computes grouped aggregations over the row dictionaries, turns textual conditions into
 * FilterClause lists for FilterEngine, and warns when an answer's tool calls asked for different
 * school years. AggregationEngine.Apply relies on Condicao for count_where, so conditions there
 * use the operator names FilterEngine reads. ReconciliationEngine works on the raw JSON arguments
 * of the calls rather than on rows.
 */
using galnevex.API.Services.InovarAlunos.DataWareHouse.Generic;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;

namespace DW
{
    /// <summary>Groups rows by the request's fields and computes its aggregations (avg, sum, min, max, count, count_where, distinct_count).</summary>
    public static class AggregationEngine
    {
        public static List<Dictionary<string, object>> Apply(List<Dictionary<string, object>> rows, QueryDataRequest request)
        {
            // A missing field and a null field name both read as null.
            Func<Dictionary<string, object>, string, object> valor = (r, campo) => campo != null && r.TryGetValue(campo, out var v) ? v : null;
            return rows.GroupBy(r => string.Join("\u001f", request.GroupBy.Select(g => valor(r, g)?.ToString())))
                .Select(g =>
                {
                    var linha = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
                    // Group columns take their values from the group's first row.
                    foreach (var campo in request.GroupBy) linha[campo] = valor(g.First(), campo);
                    foreach (var a in request.Aggregations)
                    {
                        var funcao = (a.Function ?? "count").ToLowerInvariant();
                        var valores = g.Select(r => valor(r, a.Field)).Where(v => v != null).ToList();
                        // A value counts as a number only when its invariant text parses as a
                        // decimal; booleans and other text drop out of avg, sum, min and max.
                        var numeros = valores.Select(v => decimal.TryParse(Convert.ToString(v, CultureInfo.InvariantCulture), NumberStyles.Number, CultureInfo.InvariantCulture, out var d) ? d : (decimal?)null)
                            .Where(d => d.HasValue).Select(d => d.Value).ToList();
                        object resultado;
                        switch (funcao)
                        {
                            // avg is rounded to two places; with no numbers, sum gives 0 while
                            // avg, min and max give null.
                            case "avg": resultado = numeros.Any() ? Math.Round(numeros.Average(), 2) : (decimal?)null; break;
                            case "sum": resultado = numeros.Sum(); break;
                            case "min": resultado = numeros.Any() ? numeros.Min() : (decimal?)null; break;
                            case "max": resultado = numeros.Any() ? numeros.Max() : (decimal?)null; break;
                            // Distinct by text, so 5 and "5" count once.
                            case "distinct_count": resultado = valores.Select(v => v.ToString()).Distinct().Count(); break;
                            case "count_where": resultado = FilterEngine.Apply(g.ToList(), Condicao(a.Condition)).Count(); break;
                            // Plain count and any unknown function count the group's rows when no
                            // field is named, else the rows whose field is not null.
                            default: resultado = a.Field == null ? g.Count() : valores.Count; break;
                        }
                        // Without an alias the column is named by function and field, e.g.
                        // "avg_nota".
                        linha[a.Alias ?? $"{funcao}_{a.Field}"] = resultado;
                    }
                    return linha;
                }).ToList();
        }

        /// <summary>
        /// Translates the comparison symbols into FilterEngine's operator names.
        /// </summary>
        static readonly Dictionary<string, string> Operadores = new Dictionary<string, string>
        {
            ["="] = "igual", ["=="] = "igual", ["!="] = "diferente", ["<>"] = "diferente",
            [">"] = "maior", ["<"] = "menor", [">="] = "maior_igual", ["<="] = "menor_igual"
        };

        /// <summary>A condition such as "nota_positiva = false AND disciplina == 'Português'" as filters.</summary>
        internal static List<FilterClause> Condicao(string condicao)
        {
            // Clauses are joined only by AND, in any case and with whitespace on both sides; a
            // null or empty condition yields no clauses.
            return Regex.Split(condicao ?? "", @"\s+AND\s+", RegexOptions.IgnoreCase).Where(c => !string.IsNullOrWhiteSpace(c)).Select(c =>
            {
                // Two-character operators are tried before "=", ">" and "<", so "nota >= 10" reads
                // as ">=" with 10 rather than ">" with "= 10".
                var m = Regex.Match(c.Trim(), @"^(\w+)\s*(==|!=|<>|>=|<=|=|>|<)\s*(.+)$");
                if (!m.Success) throw new ArgumentException("Condição inválida: " + c);
                var texto = m.Groups[3].Value.Trim();
                // A quoted value becomes text without its quotes, true or false a bool, an
                // invariant decimal a decimal, and anything else stays text. "nota_positiva =
                // false AND disciplina == 'Português'" thus gives (nota_positiva, igual, false)
                // and (disciplina, igual, "Português").
                object valor = texto.StartsWith("'") || texto.StartsWith("\"") ? texto.Trim('\'', '"')
                    : bool.TryParse(texto, out var b) ? b
                    : decimal.TryParse(texto, NumberStyles.Number, CultureInfo.InvariantCulture, out var d) ? (object)d : texto;
                return new FilterClause { Field = m.Groups[1].Value, Operator = Operadores[m.Groups[2].Value], Value = valor };
            }).ToList();
        }
    }
}

namespace DW.Chat
{
    /// <summary>Checks the tool calls of one answer against each other.</summary>
    public static class ReconciliationEngine
    {
        /// <summary>A warning when the calls asked for different school years.</summary>
        public static List<string> Check(List<Tuple<string, JObject>> chamadas)
        {
            // Calls without arguments or without a filters array contribute nothing; values are
            // compared as text, so one year written two ways counts as two.
            var anos = chamadas.SelectMany(c => (c.Item2?["filters"] as JArray ?? new JArray()).OfType<JObject>())
                .Where(f => string.Equals(f["field"]?.ToString(), "ano_letivo", StringComparison.OrdinalIgnoreCase))
                .Select(f => f["value"]?.ToString()).Where(v => !string.IsNullOrWhiteSpace(v)).Distinct().ToList();
            // At most one warning, listing every distinct value found.
            return anos.Count > 1
                ? new List<string> { "A resposta junta dados de anos letivos diferentes: " + string.Join(", ", anos) + "." }
                : new List<string>();
        }
    }
}
