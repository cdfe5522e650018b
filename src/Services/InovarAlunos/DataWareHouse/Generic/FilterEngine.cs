/*
 * Filters rows, each a map from column name to value, by a sequence of clauses and keeps only rows
 * whose named column satisfies each clause's operator. Apply chains one lazy Where per clause, so
 * a row must match every clause, and nothing runs until the result is enumerated. Matches picks a
 * test by operator name. The equality and ordering helpers try a numeric comparison first.
 * Equality then tries a tolerant match for the "turma" column and a school-year normalization
 * before falling back to case-insensitive text.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Newtonsoft.Json.Linq;

namespace galnevex.API.Services.InovarAlunos.DataWareHouse.Generic {
    public static class FilterEngine {
        public static IEnumerable<Dictionary<string, object>> Apply(
            IEnumerable<Dictionary<string, object>> rows,
            IEnumerable<FilterClause> filters) {

            // A null clause list returns the input unchanged, and an empty list does the same
            // because the loop adds nothing.
            if (filters == null) return rows;

            foreach (var f in filters) {
                // Each pass wraps the previous query, so clauses combine with AND.
                rows = rows.Where(r => Matches(r, f));
            }
            return rows;
        }

        private static bool Matches(Dictionary<string, object> row, FilterClause f) {
            object raw = null;
            // A missing column leaves raw null, so every operator treats it like a null cell.
            row.TryGetValue(f.Field, out raw);

            switch (f.Operator) {
                case "nulo":
                    return raw == null || raw == DBNull.Value;
                case "nao_nulo":
                    return raw != null && raw != DBNull.Value;
                case "igual":
                    return CompareEquals(f.Field, raw, f.Value);
                case "diferente":
                    return !CompareEquals(f.Field, raw, f.Value);
                case "contem":
                    var s = raw?.ToString();
                    // A null filter value searches for "", which matches every non-null cell.
                    return s != null && s.IndexOf(f.Value?.ToString() ?? "", StringComparison.OrdinalIgnoreCase) >= 0;
                case "maior":
                    // CompareTo ranks a null cell below anything. A null cell therefore fails
                    // "maior" and passes "menor" and "menor_igual".
                    return CompareTo(raw, f.Value) > 0;
                case "menor":
                    return CompareTo(raw, f.Value) < 0;
                case "maior_igual":
                    return CompareTo(raw, f.Value) >= 0;
                case "menor_igual":
                    return CompareTo(raw, f.Value) <= 0;
                case "entre": {
                    var list = ToList(f.Value);
                    // Expects [low, high] with both ends inclusive. A scalar value becomes a
                    // one-element list and never matches.
                    if (list.Count < 2) return false;
                    return CompareTo(raw, list[0]) >= 0 && CompareTo(raw, list[1]) <= 0;
                }
                case "em_lista": {
                    var list = ToList(f.Value);
                    // An empty list matches no row.
                    return list.Any(v => CompareEquals(f.Field, raw, v));
                }
                default:
                    // Unknown operators keep every row.
                    return true;
            }
        }

        private static bool CompareEquals(string field, object a, object b) {
            if (a == null && b == null) return true;
            if (a == null || b == null) return false;

            // Comparar como números se ambos numéricos
            if (TryDecimal(a, out var da) && TryDecimalForFilterValue(a, b, out var db)) {
                return da == db;
            }

            // Segmentação do painel pode chegar dessincronizada do nome real da turma.
            // Quando a coluna é de turma, aceitar equivalência por normalização tolerante.
            if (string.Equals(field, "turma", StringComparison.OrdinalIgnoreCase)) {
                // Example: "10.º A" and "10A" both normalize to "10a" and match.
                var turmaA = NormalizeTurma(a.ToString());
                var turmaB = NormalizeTurma(b.ToString());
                if (!string.IsNullOrEmpty(turmaA) &&
                    !string.IsNullOrEmpty(turmaB) &&
                    string.Equals(turmaA, turmaB, StringComparison.OrdinalIgnoreCase)) {
                    return true;
                }
            }

            // Normalizar ano letivo: "2025/26" == "2025/2026"
            var sa = NormalizeAnoLetivo(a.ToString());
            var sb = NormalizeAnoLetivo(b.ToString());

            return string.Equals(sa, sb, StringComparison.OrdinalIgnoreCase);
        }

        private static int CompareTo(object a, object b) {
            // A null a is checked first, so two nulls give -1 rather than 0.
            if (a == null) return -1;
            if (b == null) return 1;

            if (TryDecimal(a, out var da) && TryDecimalForFilterValue(a, b, out var db)) {
                return da.CompareTo(db);
            }

            if (a is DateTime dta) {
                // The filter text is parsed with the current culture. If parsing fails, the
                // comparison falls through to string order.
                if (DateTime.TryParse(b.ToString(), out var dtb)) return dta.CompareTo(dtb);
            }

            return string.Compare(a.ToString(), b.ToString(), StringComparison.OrdinalIgnoreCase);
        }

        private static bool TryDecimal(object v, out decimal d) {
            if (v is decimal md) { d = md; return true; }
            if (v is int i) { d = i; return true; }
            if (v is long l) { d = l; return true; }
            if (v is double dd) { d = (decimal)dd; return true; }
            if (v is float f) { d = (decimal)f; return true; }

            // NumberStyles.Any with the invariant culture accepts thousands commas and
            // parentheses, so "1,000" gives 1000 and "(5)" gives -5. A null value yields a null
            // string, which fails to parse.
            return decimal.TryParse(v?.ToString(), System.Globalization.NumberStyles.Any,
                System.Globalization.CultureInfo.InvariantCulture, out d);
        }

        private static bool TryDecimalForFilterValue(object rawFieldValue, object filterValue, out decimal d) {
            // A filter value that already converts is used as is, whatever the cell type.
            if (TryDecimal(filterValue, out d)) {
                return true;
            }

            // Em colunas numéricas, aceitar valores como "(20000)" ou "20 000 €".
            if (!IsNumericType(rawFieldValue) || filterValue == null) {
                return false;
            }

            var raw = filterValue.ToString();
            if (string.IsNullOrWhiteSpace(raw)) {
                return false;
            }

            // Takes the first number in the text, with spaces between digits read as thousands
            // separators: "20 000 €" yields 20000, and "(20000)" yields positive 20000.
            var match = System.Text.RegularExpressions.Regex.Match(System.Text.RegularExpressions.Regex.Replace(raw, "(?<=\\d)\\s+(?=\\d)", ""), "-?\\d+(?:[\\.,]\\d+)?");
            if (!match.Success) {
                return false;
            }

            // A comma decimal separator becomes a dot, so "12,5" parses as 12.5.
            var normalized = match.Value.Replace(',', '.');
            return decimal.TryParse(normalized, System.Globalization.NumberStyles.Any,
                System.Globalization.CultureInfo.InvariantCulture, out d);
        }

        private static bool IsNumericType(object value) {
            return value is decimal || value is int || value is long || value is double || value is float || value is short || value is byte;
        }

        private static List<object> ToList(object v) {
            // JSON array elements become plain objects so they compare like scalar filter values.
            if (v is JArray arr) return arr.Select(x => x.ToObject<object>()).ToList();
            // A string is not an IEnumerable of object, so it stays a single element, as does
            // null.
            if (v is IEnumerable<object> e) return e.ToList();
            return new List<object> { v };
        }

        private static string NormalizeAnoLetivo(string s) {
            if (s == null) return s;
            var parts = s.IndexOf('/');
            if (parts < 0) return s;
            var yearPart = s.Substring(parts + 1);
            // Only a four-character part after the first slash is shortened. "2025/26" and text
            // without a slash pass unchanged.
            if (yearPart.Length == 4) {
                // "2025/2026" → "2025/26"
                return s.Substring(0, parts + 1) + yearPart.Substring(2);
            }
            return s;
        }

        private static string NormalizeTurma(string s) {
            if (string.IsNullOrWhiteSpace(s)) {
                return string.Empty;
            }

            // Decomposition splits accented letters into a base letter plus a combining mark, so
            // dropping the marks turns "é" into "e".
            var normalized = s.Normalize(NormalizationForm.FormD);
            var chars = new List<char>(normalized.Length);
            foreach (var ch in normalized) {
                var category = System.Globalization.CharUnicodeInfo.GetUnicodeCategory(ch);
                if (category == System.Globalization.UnicodeCategory.NonSpacingMark) {
                    continue;
                }

                // Ignorar sufixos decorativos frequentes em designação de turma.
                if (ch == 'º' || ch == 'ª' || ch == '°') {
                    continue;
                }

                // Spaces, dots, hyphens and every other non-alphanumeric character are discarded,
                // and the rest is lowercased.
                if (char.IsLetterOrDigit(ch)) {
                    chars.Add(char.ToLowerInvariant(ch));
                }
            }

            return new string(chars.ToArray());
        }
    }
}
