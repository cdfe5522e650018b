/*
 * Searches one entity's rows for a text term and returns the ranked matches as JSON. Execute reads
 * the arguments, loads and filters rows through DataAdapter and FilterEngine, then tries looser
 * stages in order: student number, exact, contains and fuzzy. It stops at the first stage that
 * yields any candidate. Every comparison runs on NormalizeText output, so accents, case and extra
 * whitespace never affect a match. Scores are fixed per stage: number 120, exact 100, contains
 * 90/80, and fuzzy 75, 70–50 or 55–35. Fuzzy results are pruned, then the rest are sorted by score
 * and truncated.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using DW;
using galnevex.API.Services.InovarAlunos.DataWareHouse.Generic;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace galnevex.API.Services.InovarAlunos.DataWareHouse.Tools
{
    /// <summary>
    /// Tool de busca flexível por entidade (ex.: alunos) para evitar bloqueio
    /// quando o nome informado é incompleto ou ligeiramente diferente.
    /// </summary>
    internal sealed class SearchEntityTool : DwTool
    {
        /// <summary>
        /// Only entity and term are required. Execute also accepts search_term and search_fields as
        /// aliases, although this schema does not declare them.
        /// </summary>
        public override JObject GetDefinition() => new JObject
        {
            ["type"] = "function",
            ["function"] = new JObject
            {
                ["name"] = "search_entity",
                ["description"] = "Pesquisa textual num campo de uma entidade. " +
                    "Usar para localizar um aluno por nome ou número. " +
                    "Suporta pesquisa exacta, por conteúdo (contains) e fuzzy (semelhança). " +
                    "Exemplo: search_entity(entity='alunos', term='João Sil', fields=['nome','numero'])",
                ["parameters"] = new JObject
                {
                    ["type"] = "object",
                    ["properties"] = new JObject
                    {
                        ["entity"]     = new JObject { ["type"] = "string", ["description"] = "Entidade a pesquisar: alunos" },
                        ["term"]     = new JObject { ["type"] = "string", ["description"] = "Termo de pesquisa" },
                        ["fields"] = new JObject
                        {
                            ["type"] = "array",
                            ["description"] = "Campos onde pesquisar (ex: ['nome','numero']). Default: todos os campos searchable.",
                            ["items"] = new JObject { ["type"] = "string" }
                        },
                        ["filters"] = new JObject
                        {
                            ["type"]        = "array",
                            ["description"] = "Filtros opcionais para restringir a pesquisa (ex: ano_escolar, turma). " +
                                "Mesmo formato de query_data: {field, operator, value}.",
                            ["items"]       = new JObject { ["type"] = "object" }
                        },
                        ["max_results"] = new JObject
                        {
                            ["type"] = "integer",
                            ["description"] = "Número máximo de resultados (default: 10)"
                        }
                    },
                    ["required"] = new JArray { "entity", "term" }
                }
            }
        };

        public override string Execute(WareHouse wh, WareHouse whAnterior, JObject args, TipoOrganizacao org)
        {
            var    entity   = args["entity"]?.ToString()?.ToLowerInvariant();
            // A missing term becomes an empty string, which the validation further down rejects.
            var    term     = args["term"]?.ToString() ?? args["search_term"]?.ToString() ?? "";
            // Clamps the limit to 1..25, e.g. 40 → 25, 0 → 1, and absent → 10.
            int    maxRows  = Math.Max(1, Math.Min(args["max_results"]?.ToObject<int?>() ?? 10, 25));

            var requestedFields = new List<string>();
            var fieldsArray = args["fields"] as JArray ?? args["search_fields"] as JArray;
            if (fieldsArray != null)
            {
                requestedFields = fieldsArray.Select(x => x.ToString()).ToList();
            }

            var filters = ParseFilters(args);

            // The fallback fields are those the schema marks IsSearchable. The `?? ""` keeps
            // TryGetValue from getting a null key, because this runs before entity is validated.
            // For an entity missing from the schema the list stays empty, so only the number stage
            // can match.
            if (!requestedFields.Any())
            {
                if (SchemaLoader.Schema.Entities.TryGetValue(entity ?? "", out EntitySchema schema))
                {
                    requestedFields = schema.Fields.Where(f => f.Value.IsSearchable).Select(f => f.Key).ToList();
                }
            }

            if (string.IsNullOrWhiteSpace(entity))
                return JsonConvert.SerializeObject(new Resposta<string>("Parâmetro 'entity' é obrigatório."));
            if (string.IsNullOrWhiteSpace(term))
                return JsonConvert.SerializeObject(new Resposta<string>("Parâmetro 'term' é obrigatório."));

            // The rows come from whichever warehouse DataAdapter.ResolveWarehouse returns for
            // these filters.
            var warehouse = DataAdapter.ResolveWarehouse(wh, whAnterior, filters);

            List<Dictionary<string, object>> allRows;
            try
            {
                // An ArgumentException from GetRows becomes an error response carrying its
                // message. Other exceptions propagate.
                allRows = DataAdapter.GetRows(entity, warehouse);
            }
            catch (ArgumentException ex)
            {
                return JsonConvert.SerializeObject(new Resposta<string>(ex.Message));
            }

            // Filters run before any matching, so rows_examined counts only the rows that survived
            // them.
            var filtered = FilterEngine.Apply(allRows, filters).ToList();

            // The number stage only matches on the numero field and ignores requestedFields. When
            // it hits, the exact, contains and fuzzy stages are all skipped.
            var directMatches = TryFindDirectStudentNumberMatches(entity, filtered, term);
            string methodUsed = directMatches.Any() ? "number" : "exact";
            var candidates    = directMatches;

            if (!candidates.Any())
                candidates = FindMatches(filtered, requestedFields, term, "exact");

            if (!candidates.Any())
            {
                candidates = FindMatches(filtered, requestedFields, term, "contains");
                methodUsed = "contains";
            }

            // Fuzzy needs a normalized term of at least 3 characters, e.g. "Jo" ends the search
            // after contains. If fuzzy finds nothing, methodUsed still says "fuzzy", but the
            // response reports "none".
            if (!candidates.Any() && NormalizeText(term).Length >= 3)
            {
                candidates = FindMatches(filtered, requestedFields, term, "fuzzy");
                methodUsed = "fuzzy";
            }

            candidates = PruneWeakCandidates(candidates, methodUsed);

            // nome and numero break ties as raw strings, so "100" sorts before "99". Rows lacking
            // the field sort as empty, ahead of the others.
            candidates = candidates
                .OrderByDescending(c => c.Score)
                .ThenBy(c => GetRowSortValue(c.Row, "nome"))
                .ThenBy(c => GetRowSortValue(c.Row, "numero"))
                .ToList();

            // match_count below uses the full list, so it can exceed the number of rows in data.
            var topCandidates = candidates.Take(maxRows).ToList();

            // rank in ranking is zero-based and follows the order of data.
            return JsonConvert.SerializeObject(new
            {
                data = DataAdapter.FormatRowsForPresentation(topCandidates.Select(c => c.Row).ToList(), org),
                match_count = candidates.Count,
                rows_examined = filtered.Count,
                search_method_used = candidates.Any() ? methodUsed : "none",
                match_status = candidates.Count == 0
                    ? "no_match"
                    : candidates.Count == 1
                        ? "single_match"
                        : "multiple_matches",
                ambiguous = candidates.Count > 1,
                searchable_fields_tried = requestedFields,
                filters = filters.Select(f => $"{f.Field} {f.Operator} {f.Value}").ToList(),
                ranking = topCandidates.Select((c, index) => new
                {
                    rank = index,
                    field = c.Field,
                    score = c.Score,
                    method = c.Method
                }).ToList()
            });
        }

        // ── Filtros ───────────────────────────────────────────────────────────

        private static List<FilterClause> ParseFilters(JObject args)
        {
            // Anything other than an array yields no filters. Clauses whose Field is blank after
            // parsing are dropped.
            var arr = args["filters"] as JArray;
            if (arr == null) return new List<FilterClause>();
            return arr.Select(DwTool.ParseFilterClause).Where(f => !string.IsNullOrWhiteSpace(f.Field)).ToList();
        }

        // ── Pesquisa de candidatos ────────────────────────────────────────────

        private sealed class SearchMatchCandidate
        {
            /// <summary>
            /// This is the same dictionary instance that came from the filtered rows, not a copy
            /// made here.
            /// </summary>
            public Dictionary<string, object> Row { get; set; }
            /// <summary>
            /// This is the field whose value gave the highest score for this row.
            /// </summary>
            public string Field { get; set; }
            public int Score { get; set; }
            public string Method { get; set; }
        }

        /// <summary>
        /// Yields at most one candidate per row, taken from the best-scoring field. On equal scores
        /// the earlier field in fields wins, because the test is a strict greater-than. Fields
        /// missing from the row or holding null are skipped, and rows scoring 0 everywhere are left
        /// out.
        /// </summary>
        private static List<SearchMatchCandidate> FindMatches(IEnumerable<Dictionary<string, object>> rows, IEnumerable<string> fields, string term, string method)
        {
            var hits = new List<SearchMatchCandidate>();

            foreach (var row in rows)
            {
                SearchMatchCandidate best = null;

                foreach (var field in fields)
                {
                    if (!row.TryGetValue(field, out object value) || value == null)
                        continue;

                    var str = value.ToString();
                    int score = GetMatchScore(str, term, method);

                    if (score > 0 && (best == null || score > best.Score))
                    {
                        best = new SearchMatchCandidate
                        {
                            Row = row,
                            Field = field,
                            Score = score,
                            Method = method
                        };
                    }
                }

                if (best != null)
                    hits.Add(best);
            }

            return hits;
        }

        private static int GetMatchScore(string source, string term, string method)
        {
            var normalizedSource = NormalizeText(source);
            var normalizedTerm = NormalizeText(term);

            // A value or term that normalizes to empty scores 0, as does any unknown method name.
            if (string.IsNullOrWhiteSpace(normalizedSource) || string.IsNullOrWhiteSpace(normalizedTerm))
                return 0;

            switch (method)
            {
                case "exact":
                    return string.Equals(normalizedSource, normalizedTerm, StringComparison.OrdinalIgnoreCase)
                        ? 100
                        : 0;

                // A prefix scores above a match elsewhere, e.g. term "joao sil" vs "joao silva" →
                // 90, while "silva" vs "joao silva" → 80.
                case "contains":
                    if (normalizedSource.StartsWith(normalizedTerm, StringComparison.OrdinalIgnoreCase))
                        return 90;
                    if (normalizedSource.IndexOf(normalizedTerm, StringComparison.OrdinalIgnoreCase) >= 0)
                        return 80;
                    return 0;

                case "fuzzy":
                    return GetFuzzyScore(normalizedSource, normalizedTerm);

                default:
                    return 0;
            }
        }

        private static int GetFuzzyScore(string source, string term)
        {
            if (string.IsNullOrWhiteSpace(source) || string.IsNullOrWhiteSpace(term))
                return 0;

            if (source.IndexOf(term, StringComparison.OrdinalIgnoreCase) >= 0)
                return 75;

            // Term words under 3 characters and source words under 2 are ignored. The best single
            // word pair wins rather than a sum. For example, "joa silvaa" vs "joao silva" gives
            // distance 1 for both pairs, so the score is 70 − 10 = 60.
            var termWords   = term.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries).Where(w => w.Length >= 3).ToList();
            var sourceWords = source.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries).Where(w => w.Length >= 2).ToList();

            int wordBestScore = 0;
            foreach (var tw in termWords)
            {
                foreach (var sw in sourceWords)
                {
                    int dist = Levenshtein(sw, tw);
                    if (dist <= 2)
                        wordBestScore = Math.Max(wordBestScore, 70 - dist * 10);
                }
            }

            if (wordBestScore > 0)
                return wordBestScore;

            // The whole-string fallback is used only when no word pair came within distance 2. It
            // gives 55, 45 or 35 for distances 0, 1 and 2. For example, "jo ao" has no word of 3+
            // characters, and against "joao" the distance is 1, so the score is 45.
            int totalDist = Levenshtein(source, term);
            return totalDist <= 2 ? 55 - totalDist * 10 : 0;
        }

        /// <summary>
        /// Applies only to entity "alunos". It compares the first standalone run of 3+ digits in
        /// the term to each row's normalized numero, by exact equality. So term "aluno 1234"
        /// matches numero 1234 but not 01234.
        /// </summary>
        private static List<SearchMatchCandidate> TryFindDirectStudentNumberMatches(string entity, IEnumerable<Dictionary<string, object>> rows, string term)
        {
            if (!string.Equals(entity, "alunos", StringComparison.OrdinalIgnoreCase)
                || string.IsNullOrWhiteSpace(term))
                return new List<SearchMatchCandidate>();

            var number = ExtractStudentNumber(term);
            if (string.IsNullOrWhiteSpace(number))
                return new List<SearchMatchCandidate>();

            var hits = new List<SearchMatchCandidate>();
            foreach (var row in rows)
            {
                if (!row.TryGetValue("numero", out object valueObj) || valueObj == null)
                    continue;

                var currentNumber = NormalizeText(valueObj.ToString());
                if (!string.Equals(currentNumber, number, StringComparison.OrdinalIgnoreCase))
                    continue;

                hits.Add(new SearchMatchCandidate
                {
                    Row = row,
                    Field = "numero",
                    Score = 120,
                    Method = "number"
                });
            }

            return hits;
        }

        private static string ExtractStudentNumber(string term)
        {
            if (string.IsNullOrWhiteSpace(term))
                return null;

            // Word boundaries require the digits to stand alone, so "A1234" and "12" both yield
            // null.
            var match = Regex.Match(term, @"\b\d{3,}\b");
            if (!match.Success)
                return null;

            return match.Value;
        }

        /// <summary>
        /// Only fuzzy results with more than one candidate are pruned, and only when the top score
        /// is at least 60. In that case candidates within 10 of the top survive, e.g. a top of 70
        /// keeps scores of 60 and above. With a top of 55, everything is kept.
        /// </summary>
        private static List<SearchMatchCandidate> PruneWeakCandidates(List<SearchMatchCandidate> candidates, string method)
        {
            if (candidates == null || candidates.Count <= 1)
                return candidates ?? new List<SearchMatchCandidate>();

            if (!string.Equals(method, "fuzzy", StringComparison.OrdinalIgnoreCase))
                return candidates;

            var maxScore = candidates.Max(c => c.Score);
            if (maxScore < 60)
                return candidates;

            var threshold = maxScore - 10;
            return candidates.Where(c => c.Score >= threshold).ToList();
        }

        private static string NormalizeText(string text)
        {
            if (string.IsNullOrWhiteSpace(text))
                return string.Empty;

            // Decomposing first splits accented letters into a base letter plus a combining mark.
            // The loop then drops the mark, e.g. "João" → "joao".
            var normalized = text.Normalize(NormalizationForm.FormD);
            var builder = new StringBuilder(normalized.Length);

            foreach (var ch in normalized)
            {
                if (CharUnicodeInfo.GetUnicodeCategory(ch) != UnicodeCategory.NonSpacingMark)
                    builder.Append(char.ToLowerInvariant(ch));
            }

            // Collapses any whitespace run, including tabs and newlines, to one space and trims,
            // e.g. "  Ana\tSilva " → "ana silva".
            return Regex.Replace(builder.ToString().Normalize(NormalizationForm.FormC), "\\s+", " ").Trim();
        }

        /// <summary>
        /// Returns the raw value, not the normalized text, so case and accents do affect the
        /// tie-break order.
        /// </summary>
        private static string GetRowSortValue(Dictionary<string, object> row, string field)
        {
            if (!row.TryGetValue(field, out object value) || value == null)
                return string.Empty;

            return value.ToString();
        }

        // ── Levenshtein (fuzzy) ───────────────────────────────────────────────

        private static int Levenshtein(string a, string b)
        {
            // Strings over 20 characters skip the matrix. They get 0 if one contains the other,
            // else 99, which is above every threshold callers use (≤ 2). This caps the table at
            // 21×21.
            if (a.Length > 20 || b.Length > 20)
            {
                if (a.Contains(b) || b.Contains(a)) return 0;
                return 99;
            }

            // d[i, j] holds the edit distance between the first i characters of a and the first j
            // of b. The first row and column are the cost of inserting or deleting everything.
            var d = new int[a.Length + 1, b.Length + 1];
            for (int i = 0; i <= a.Length; i++) d[i, 0] = i;
            for (int j = 0; j <= b.Length; j++) d[0, j] = j;

            // Each cell takes the cheapest of a deletion, an insertion, or a substitution, each
            // costing 1, or a free match. For example, "silva" vs "silvaa" ends at 1.
            for (int i = 1; i <= a.Length; i++)
                for (int j = 1; j <= b.Length; j++)
                    d[i, j] = Math.Min(Math.Min(
                        d[i - 1, j] + 1,
                        d[i, j - 1] + 1),
                        d[i - 1, j - 1] + (a[i - 1] == b[j - 1] ? 0 : 1));

            return d[a.Length, b.Length];
        }
    }
}
