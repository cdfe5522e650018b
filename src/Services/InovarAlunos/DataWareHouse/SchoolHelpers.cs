/*
 * Maps period enum values to display names and categories and chooses between two school
 * organisations: ORG_3P with periods P1–P3, and ORG_3T with only P1 and P3, shown as semesters.
 * The organisation is picked from whether any student has TenhoNotas for P2, and the period and
 * naming helpers branch on it. The matching helpers resolve user-typed class names, subject names
 * and student numbers against loaded data, trying an exact case-insensitive match before a looser
 * one. EstatisticasTurma counts a class's students for one period and averages their results.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DW;
using DW.Entities;

namespace galnevex.API.Services.InovarAlunos.DataWareHouse
{
    internal static class SchoolHelpers
    {
        /// <summary>
        /// Display names used by NomePeriodo; under ORG_3T it overrides the entries for P1 and P3,
        /// and any value missing here falls back to the enum's ToString.
        /// </summary>
        internal static readonly Dictionary<PeriodsEnum, string> NomesPeriodo = new Dictionary<PeriodsEnum, string>
        {
            [PeriodsEnum.P1] = "1.º Período",
            [PeriodsEnum.P2] = "2.º Período",
            [PeriodsEnum.P3] = "3.º Período",
            [PeriodsEnum.P4_Exame] = "Exame",
            [PeriodsEnum.P5_Exame_2Fase] = "Exame 2.ª Fase",
            [PeriodsEnum.P6_CIF] = "CIF",
            [PeriodsEnum.P7_CFD] = "CFD",
            [PeriodsEnum.P8] = "4.º Período"
        };

        /// <summary>
        /// A null or empty warehouse defaults to ORG_3P. Otherwise ORG_3T is chosen only when no
        /// student has TenhoNotas(P2), for example when results exist only for P1 and P3.
        /// </summary>
        internal static TipoOrganizacao DetectarOrganizacao(WareHouse wh)
        {
            if (wh?.Students == null || !wh.Students.Any())
                return TipoOrganizacao.ORG_3P;
            if (!wh.Students.Any(s => s.TenhoNotas(PeriodsEnum.P2)))
                return TipoOrganizacao.ORG_3T;
            return TipoOrganizacao.ORG_3P;
        }

        /// <summary>
        /// ORG_3T leaves P2 out, so callers that iterate these periods never look at it.
        /// </summary>
        internal static PeriodsEnum[] PeriodosValidos(TipoOrganizacao org)
        {
            if (org != TipoOrganizacao.ORG_3T)
                return new[] { PeriodsEnum.P1, PeriodsEnum.P2, PeriodsEnum.P3 };
            return new[] { PeriodsEnum.P1, PeriodsEnum.P3 };
        }

        internal static PeriodsEnum[] MomentosEspeciaisValidos()
        {
            return new[] { PeriodsEnum.P4_Exame, PeriodsEnum.P5_Exame_2Fase, PeriodsEnum.P6_CIF, PeriodsEnum.P7_CFD };
        }

        /// <summary>
        /// Under ORG_3T, P1 and P3 read as semesters, for example P3 gives "2.º Semestre"; every
        /// other case uses the NomesPeriodo table.
        /// </summary>
        internal static string NomePeriodo(PeriodsEnum p, TipoOrganizacao org)
        {
            if (org == TipoOrganizacao.ORG_3T)
            {
                if (p == PeriodsEnum.P1) return "1.º Semestre";
                if (p == PeriodsEnum.P3) return "2.º Semestre";
            }
            if (NomesPeriodo.TryGetValue(p, out var n))
                return n;
            return p.ToString();
        }

        /// <summary>
        /// P8 counts as regular here even though PeriodosValidos never returns it.
        /// </summary>
        internal static bool IsPeriodoRegular(PeriodsEnum p)
        {
            return p == PeriodsEnum.P1 || p == PeriodsEnum.P2 || p == PeriodsEnum.P3 || p == PeriodsEnum.P8;
        }

        /// <summary>
        /// P1–P3, P8 and any other unlisted value fall through to "periodo_regular".
        /// </summary>
        internal static string CategoriaMomentoAvaliacao(PeriodsEnum p)
        {
            if (p == PeriodsEnum.P4_Exame || p == PeriodsEnum.P5_Exame_2Fase) return "exame";
            if (p == PeriodsEnum.P6_CIF || p == PeriodsEnum.P7_CFD) return "classificacao_final";
            return "periodo_regular";
        }

        /// <summary>
        /// Under ORG_3T only 2 maps to P3 and anything else to P1. Under other organisations,
        /// out-of-range numbers such as 0 or 4 also fall back to P1.
        /// </summary>
        internal static PeriodsEnum ParsePeriodo(int n, TipoOrganizacao org)
        {
            if (org == TipoOrganizacao.ORG_3T)
            {
                if (n == 2) return PeriodsEnum.P3;
                return PeriodsEnum.P1;
            }
            switch (n)
            {
                case 2: return PeriodsEnum.P2;
                case 3: return PeriodsEnum.P3;
                default: return PeriodsEnum.P1;
            }
        }

        /// <summary>
        /// Picks the valid period with the most students having TenhoNotas. OrderByDescending is
        /// stable, so ties go to the earlier period: equal counts for P1 and P3 give P1, and an
        /// empty list gives P1.
        /// </summary>
        internal static PeriodsEnum DeterminarPeriodoPrincipal(List<Student> alunos, TipoOrganizacao org)
        {
            return PeriodosValidos(org)
                .OrderByDescending(p => alunos.Count(s => s.TenhoNotas(p)))
                .First();
        }

        /// <summary>
        /// Prefixes the level's short name, for example "10.º" and "A" give "10.º A". Any exception
        /// while reading t.Level falls back to the bare name, or to an empty string when Nome is
        /// null.
        /// </summary>
        internal static string NomeTurmaComAno(Classe t)
        {
            try
            {
                var ln = t.Level.NomeReduzido;
                return ln + " " + t.Nome;
            }
            catch
            {
                return t.Nome ?? "";
            }
        }

        /// <summary>
        /// Grouping by ID keeps only the first class for each duplicate ID, so ToDictionary does
        /// not throw on repeated IDs.
        /// </summary>
        internal static Dictionary<string, string> NomesTurmas(IEnumerable<Classe> turmas)
        {
            return turmas.GroupBy(t => t.ID).ToDictionary(g => g.Key, g => NomeTurmaComAno(g.First()));
        }

        /// <summary>
        /// Students with no Matricula, or whose class ID is not in the map, get an empty string.
        /// </summary>
        internal static string TurmaAluno(Student s, Dictionary<string, string> nomesTurmas)
        {
            if (s.Matricula != null && nomesTurmas.TryGetValue(s.Matricula.IDClasse, out var nome))
                return nome;
            return "";
        }

        internal static string NormalizarNomeTurma(string nome)
        {
            if (string.IsNullOrWhiteSpace(nome)) return "";
            // Keeps only letters and digits, without the ordinal signs, so "10.º A" and "10A" both
            // become "10A".
            return new string(nome.Where(c => char.IsLetterOrDigit(c) && c != 'º' && c != 'ª').ToArray()).ToUpperInvariant();
        }

        /// <summary>
        /// Numeric input loses its padding and leading zeros, so " 007 " becomes "7". Non-numeric
        /// input is only trimmed and uppercased.
        /// </summary>
        internal static string NormalizarNumeroAluno(string n)
        {
            if (string.IsNullOrWhiteSpace(n)) return "";
            var texto = n.Trim();
            if (!long.TryParse(texto, out var num)) return texto.ToUpperInvariant();
            return num.ToString();
        }

        /// <summary>
        /// A case-insensitive exact match on Nome wins. Otherwise the first class whose normalised
        /// name equals the normalised query is returned, so "10a" finds "10.º A".
        /// </summary>
        internal static Classe EncontrarTurma(List<Classe> turmas, string nomeProcurado)
        {
            if (string.IsNullOrWhiteSpace(nomeProcurado)) return null;
            var exact = turmas.FirstOrDefault(t => t.Nome.Equals(nomeProcurado, StringComparison.OrdinalIgnoreCase));
            if (exact != null) return exact;
            var norm = NormalizarNomeTurma(nomeProcurado);
            return turmas.FirstOrDefault(t => NormalizarNomeTurma(t.Nome) == norm);
        }

        /// <summary>
        /// Uses the same two-stage matching as EncontrarTurma but returns every match. A blank
        /// query returns the same list instance, and no match returns an empty list.
        /// </summary>
        internal static List<Classe> FiltrarTurmas(List<Classe> turmas, string nomeProcurado)
        {
            if (string.IsNullOrWhiteSpace(nomeProcurado)) return turmas;
            var exact = turmas.Where(t => t.Nome.Equals(nomeProcurado, StringComparison.OrdinalIgnoreCase)).ToList();
            if (exact.Any()) return exact;
            var norm = NormalizarNomeTurma(nomeProcurado);
            return turmas.Where(t => NormalizarNomeTurma(t.Nome) == norm).ToList();
        }

        /// <summary>
        /// An exact case-insensitive match wins first. A substring search then returns the single
        /// hit; when it finds several, the method returns null and sets candidatos. For example,
        /// "mat" hitting "Matemática" and "Matemática A" yields null with both as candidates.
        /// </summary>
        internal static string EncontrarDisciplina(IEnumerable<string> disciplinas, string procurado, out List<string> candidatos)
        {
            candidatos = null;
            if (string.IsNullOrWhiteSpace(procurado)) return null;
            var listaDisc = disciplinas.Where(d => !string.IsNullOrWhiteSpace(d)).ToList();
            var exacto = listaDisc.FirstOrDefault(d => d.Equals(procurado, StringComparison.OrdinalIgnoreCase));
            if (exacto != null) return exacto;
            var matches = listaDisc.Where(d => d.IndexOf(procurado, StringComparison.OrdinalIgnoreCase) >= 0).ToList();
            if (matches.Count == 1) return matches[0];
            if (matches.Count > 1) { candidatos = matches; return null; }
            return null;
        }

        /// <summary>
        /// The negatives percentage is taken over students with results, not over the whole class:
        /// 3 of 12 gives 25.0. The average uses only students passing TenhoNotasQuantitativas. Both
        /// values are 0 when their base is empty, and a null class returns null.
        /// </summary>
        internal static object EstatisticasTurma(List<Student> alunos, Classe turma, PeriodsEnum p)
        {
            if (turma == null) return null;
            var da = alunos.Where(s => s.Matricula?.IDClasse == turma.ID).ToList();
            int total = da.Count;
            int comNotas = da.Count(s => s.TenhoNotas(p));
            int comNeg = da.Count(s => s.ComNegativas(p));
            var comQ = da.Where(s => s.TenhoNotasQuantitativas(p)).ToList();
            return new
            {
                total,
                com_notas = comNotas,
                com_negativas = comNeg,
                percentagem_negativas = comNotas > 0 ? Math.Round(comNeg * 100.0 / comNotas, 1) : 0,
                media_turma = comQ.Any() ? Math.Round(comQ.Average(s => s.MediaAluno(p)), 2) : 0
            };
        }
    }
}
