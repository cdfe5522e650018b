/*
 * Turns a year's warehouse into flat rows of dictionaries, one entity at a time, for the query
 * engines: alunos, avaliacoes, faltas, ocorrencias, and a resumo derived from the avaliacoes and
 * faltas rows. Every per-student row starts from the same student columns, built by one shared
 * lambda with case-insensitive keys, so filters and group fields match a field name in any case.
 * ResolveWarehouse picks which year's warehouse a request reads, and ValidateNominalAlunosListing
 * can refuse an oversized plain listing. FormatRowsForPresentation prepares the rows the answer
 * shows.
 */
using DW.Entities;
using galnevex.API.Services.InovarAlunos.DataWareHouse.Generic;
using System;
using System.Collections.Generic;
using System.Linq;

namespace DW
{
    /// <summary>The warehouse as rows of the query entities: alunos, avaliacoes, faltas, ocorrencias and resumo.</summary>
    public static class DataAdapter
    {
        /// <summary>
        /// Returned as an object so it drops straight into row dictionaries; year N becomes
        /// "N/N+1", the same text in rows and in the year check below.
        /// </summary>
        public static object FormatAnoLetivo(int ano) => $"{ano}/{ano + 1}";

        /// <summary>The previous year's warehouse when a filter asks for its school year.</summary>
        public static WareHouse ResolveWarehouse(WareHouse wh, WareHouse whAnterior, List<FilterClause> filters)
        {
            // Only filters on ano_letivo count here, matched in any case; all other fields are
            // ignored.
            var anos = filters?.Where(f => string.Equals(f.Field, "ano_letivo", StringComparison.OrdinalIgnoreCase)).ToList();
            // With no previous warehouse or year, or no year filter, the current warehouse is
            // kept.
            if (whAnterior?.Year == null || anos == null || !anos.Any()) return wh;
            var linha = new Dictionary<string, object> { ["ano_letivo"] = FormatAnoLetivo(whAnterior.Year.Year) };
            // A one-row table holding the previous year's label is run through the year filters;
            // if the row survives, the filters select the previous year. Any operator FilterEngine
            // knows thus works here as it does in queries.
            return FilterEngine.Apply(new List<Dictionary<string, object>> { linha }, anos).Any() ? whAnterior : wh;
        }

        public static List<Dictionary<string, object>> GetAlunosForQuery(WareHouse wh, List<FilterClause> filters)
        {
            return GetRows("alunos", wh);
        }

        /// <summary>Refuses a plain list of students longer than the limit (it asks for a filter or a limit).</summary>
        public static ValidationError ValidateNominalAlunosListing(WareHouse wh, QueryDataRequest request, int max)
        {
            // Passes at once unless this is a plain alunos listing: any grouping or aggregation,
            // or a limit up to max, lets the request through without counting. GroupBy and
            // Aggregations must not be null here.
            if (!string.Equals(request.Entity, "alunos", StringComparison.OrdinalIgnoreCase) || request.GroupBy.Any() || request.Aggregations.Any()
                || (request.Limit.HasValue && request.Limit.Value <= max))
                return null;
            // Counts the rows left after the request's filters: with max 200, 350 matching
            // students and no limit give the error, while 150 give null.
            var linhas = FilterEngine.Apply(GetRows("alunos", wh), request.Filters).Count();
            return linhas <= max ? null : new ValidationError
            {
                Code = "LISTAGEM_DEMASIADO_GRANDE",
                Message = $"A listagem teria {linhas} alunos (máximo {max}).",
                Suggestion = "Filtre por turma ou ano escolar, agrupe, ou indique um limite."
            };
        }

        public static List<Dictionary<string, object>> GetRows(string entity, WareHouse wh)
        {
            if (wh == null) throw new ArgumentException("Não há dados para o ano letivo pedido.");
            // A warehouse without a year labels its rows "0/1".
            var ano = FormatAnoLetivo(wh.Year?.Year ?? 0);
            // Maps each class ID to its name for the turma column; ToDictionary throws if two
            // classes share an ID.
            var turmas = wh.Turmas.ToDictionary(t => t.ID, t => t.Nome);
            // The turma column is null without enrolment or for an unknown class, and ciclo comes
            // from the enrolment's level. genero is "M" only for Male and "F" for every other
            // value.
            Func<Student, Dictionary<string, object>> aluno = s => new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase)
            {
                ["aluno_id"] = s.ID,
                ["numero"] = s.Number,
                ["turma"] = s.Matricula != null && turmas.TryGetValue(s.Matricula.IDClasse, out var t) ? t : null,
                ["ano_escolar"] = s.Matricula?.Level?.ID,
                ["ciclo"] = Ciclo(s.Matricula?.Level?.ID ?? 0),
                ["genero"] = s.Sexo == GenderEnum.Male ? "M" : "F",
                ["nee"] = s.NEE,
                ["ano_letivo"] = ano
            };
            // Adds the name under a field chosen per entity: "nome" for alunos, "nome_aluno" for
            // the others.
            Func<Student, string, Dictionary<string, object>> comNome = (s, campo) => { var r = aluno(s); r[campo] = s.Nome; return r; };

            // Entity names match in any case; a null entity is treated as empty text and so
            // reaches the error.
            switch ((entity ?? "").ToLowerInvariant())
            {
                case "alunos":
                    return wh.Students.Select(s =>
                    {
                        var r = comNome(s, "nome");
                        r["nif"] = s.NIF;
                        r["data_nascimento"] = s.DataNascimento?.ToString("yyyy-MM-dd");
                        return r;
                    }).ToList();
                case "avaliacoes":
                    // Only grades with non-blank text are kept. nota is null for non-numeric text,
                    // and nota_positiva is then null too; for numeric grades it is true unless
                    // Negativa holds on the student's own scale.
                    return wh.Students.SelectMany(s => s.Notas.Where(n => !string.IsNullOrWhiteSpace(n.Texto)).Select(n =>
                    {
                        var r = comNome(s, "nome_aluno");
                        r["disciplina"] = n.Disciplina;
                        r["periodo"] = n.Periodo.ToString();
                        r["nota"] = n.Valor;
                        r["nota_positiva"] = n.Valor.HasValue ? (object)!s.Negativa(n) : null;
                        return r;
                    })).ToList();
                case "faltas":
                    // Absences come from the grade lines of P1 to P3 only, blank grades included,
                    // so a term with absences but no grade still yields a row.
                    return wh.Students.SelectMany(s => s.Notas.Where(n => n.Periodo <= PeriodsEnum.P3).Select(n =>
                    {
                        var r = comNome(s, "nome_aluno");
                        r["disciplina"] = n.Disciplina;
                        r["periodo"] = n.Periodo.ToString();
                        r["justificadas"] = n.FaltasJustificadas;
                        r["injustificadas"] = n.FaltasInjustificadas;
                        return r;
                    })).ToList();
                case "ocorrencias":
                    return wh.Students.SelectMany(s => s.Ocorrencias.Select(o =>
                    {
                        var r = comNome(s, "nome_aluno");
                        r["data"] = o.Data.ToString("yyyy-MM-dd");
                        r["tipo"] = o.Tipo;
                        r["positiva"] = o.Positiva;
                        r["disciplina"] = o.Disciplina;
                        r["descricao"] = o.Descricao;
                        return r;
                    })).ToList();
                case "resumo":
                    // Built from the other two entities' rows, so it inherits their rules, such as
                    // absences from P1 to P3 only.
                    return Resumo(GetRows("avaliacoes", wh), GetRows("faltas", wh), ano);
                default:
                    throw new ArgumentException($"Entidade desconhecida: {entity}. Use alunos, avaliacoes, faltas, ocorrencias ou resumo.");
            }
        }

        /// <summary>
        /// Maps school year to cycle: 1 to 4, 5 to 6, 7 to 9, and 10 upward as secondary. 0 or
        /// less, as for a student without a level, gives null; 6 gives "2.º ciclo".
        /// </summary>
        static string Ciclo(int ano) => ano <= 0 ? null : ano <= 4 ? "1.º ciclo" : ano <= 6 ? "2.º ciclo" : ano <= 9 ? "3.º ciclo" : "Secundário";

        /// <summary>The figures per class, discipline and school year, each per moment.</summary>
        static List<Dictionary<string, object>> Resumo(List<Dictionary<string, object>> avaliacoes, List<Dictionary<string, object>> faltas, object ano)
        {
            var linhas = new List<Dictionary<string, object>>();
            // The same avaliacoes rows are summarised three times, once per dimension, and each
            // output row names its dimension; summing across dimensions counts each grade three
            // times.
            foreach (var dimensao in new[] { "turma", "disciplina", "ano_escolar" })
                foreach (var g in avaliacoes.GroupBy(r => Tuple.Create(r[dimensao]?.ToString(), r["periodo"]?.ToString())))
                {
                    // Only numeric grades carry a bool nota_positiva, so qualitative ones count in
                    // total_avaliacoes but not in the rates.
                    var classificadas = g.Where(r => r["nota_positiva"] is bool).ToList();
                    var notas = g.Where(r => r["nota"] != null).Select(r => Convert.ToDecimal(r["nota"])).ToList();
                    // Absences match on the same dimension value and moment text, so faltas rows
                    // of a moment with no avaliacoes rows never appear.
                    var faltasGrupo = faltas.Where(r => r[dimensao]?.ToString() == g.Key.Item1 && r["periodo"]?.ToString() == g.Key.Item2).ToList();
                    var alunos = g.Select(r => r["aluno_id"]).Distinct().Count();
                    var negativas = classificadas.Count(r => !(bool)r["nota_positiva"]);
                    // Rates are over classified grades only: 8 classified with 2 negatives give
                    // taxa_sucesso 75.0 and taxa_negativas 25.0, and both are null when no grade
                    // is numeric. Absence averages divide by the group's distinct students: 7
                    // justified absences over 3 students give 2.33.
                    linhas.Add(new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase)
                    {
                        ["dimensao"] = dimensao,
                        ["chave"] = g.Key.Item1,
                        ["periodo"] = g.Key.Item2,
                        ["total_alunos"] = alunos,
                        ["total_avaliacoes"] = g.Count(),
                        ["total_negativas"] = negativas,
                        ["taxa_sucesso"] = classificadas.Any() ? Math.Round((classificadas.Count - negativas) * 100m / classificadas.Count, 1) : (decimal?)null,
                        ["taxa_negativas"] = classificadas.Any() ? Math.Round(negativas * 100m / classificadas.Count, 1) : (decimal?)null,
                        ["media_notas"] = notas.Any() ? Math.Round(notas.Average(), 2) : (decimal?)null,
                        ["media_faltas_just"] = alunos == 0 ? 0 : Math.Round((decimal)faltasGrupo.Sum(r => (int)r["justificadas"]) / alunos, 2),
                        ["media_faltas_injust"] = alunos == 0 ? 0 : Math.Round((decimal)faltasGrupo.Sum(r => (int)r["injustificadas"]) / alunos, 2),
                        ["ano_letivo"] = ano
                    });
                }
            return linhas;
        }

        /// <summary>The rows as the answer shows them: the moment's name beside its code, internal fields out, decimals rounded.</summary>
        public static List<Dictionary<string, object>> FormatRowsForPresentation(List<Dictionary<string, object>> rows, TipoOrganizacao org)
        {
            return rows.Select(r =>
            {
                var linha = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
                // Every field but aluno_id is copied, with decimal and double values rounded to
                // two places; other types pass unchanged.
                foreach (var campo in r.Where(c => !string.Equals(c.Key, "aluno_id", StringComparison.OrdinalIgnoreCase)))
                    linha[campo.Key] = campo.Value is decimal d ? Math.Round(d, 2) : campo.Value is double x ? Math.Round(x, 2) : campo.Value;
                // A periodo that parses as PeriodsEnum, by name such as "P2" or by number, adds
                // momento_avaliacao with the organisation's name for that moment; periodo itself
                // stays.
                if (r.TryGetValue("periodo", out var p) && Enum.TryParse<PeriodsEnum>(p?.ToString(), out var periodo))
                    linha["momento_avaliacao"] = galnevex.API.Services.InovarAlunos.DataWareHouse.SchoolHelpers.NomePeriodo(periodo, org);
                return linha;
            }).ToList();
        }
    }
}
