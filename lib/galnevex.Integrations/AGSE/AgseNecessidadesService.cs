/*
 * Works out the weekly hours of lessons with no teacher, per school, recruitment group, class and
 * subject. It then overlays the hours and notes users saved in AgseNecessidade. Todas does the
 * merge, and the two getters group or filter its result. Save writes user changes, which the next
 * Todas call reads back.
 */
using Dapper;
using galnevex.Integrations.AGSE.Models;
using galnevex.Services.Models;
using galnevex.Services.Responses;
using InovarDal;
using InovarServices.EnsinoBasico;
using System.Collections.Generic;
using System.Linq;

namespace galnevex.Integrations.AGSE
{
    /// <summary>The hours with no teacher, per school and recruitment group: computed from the timetables, adjusted by what was saved.</summary>
    public static class AgseNecessidadesService
    {
        static List<ManchaHorariaNecessidade> Todas(int anoLetivo)
        {
            using (var db = Connections.Open("InovarGlobal"))
            {
                // Only lessons with a null IdProfessor count as needs. Lessons with no group are
                // keyed under "" rather than null, so a saved row matches them only when it has
                // that same code. For example, two unassigned 0.83-hour lessons of one subject and
                // class give HorasSemDocente 1.66.
                var calculadas = Aula.DoAno(db, anoLetivo).Where(a => a.IdProfessor == null)
                    .GroupBy(a => new { a.IdEscola, CodigoGrupo = a.CodigoGrupo ?? "", a.IdTurma, a.IdDisciplina })
                    .Select(g => new ManchaHorariaNecessidade
                    {
                        AnoLetivo = anoLetivo, IdEscola = g.Key.IdEscola, CodigoGrupo = g.Key.CodigoGrupo, IdTurma = g.Key.IdTurma, Turma = g.First().Turma,
                        IdDisciplina = g.Key.IdDisciplina, Disciplina = g.First().Disciplina, HorasSemDocente = g.Sum(a => a.Horas)
                    }).ToList();
                // Horas starts as the computed figure and is replaced below when a saved row
                // exists.
                foreach (var n in calculadas) n.Horas = n.HorasSemDocente;
                foreach (var guardada in db.Query<ManchaHorariaNecessidade>("SELECT * FROM AgseNecessidade WHERE AnoLetivo = @anoLetivo", new { anoLetivo }))
                {
                    // A saved row must match on school, group, class and subject; its Horas and
                    // Observacoes then replace the computed ones.
                    var n = calculadas.FirstOrDefault(c => c.IdEscola == guardada.IdEscola && c.CodigoGrupo == guardada.CodigoGrupo && c.IdTurma == guardada.IdTurma && c.IdDisciplina == guardada.IdDisciplina);
                    // Saved rows with no computed counterpart, such as once the lesson has a
                    // teacher, are kept as read.
                    if (n == null) calculadas.Add(n = guardada);
                    n.Horas = guardada.Horas;
                    n.Observacoes = guardada.Observacoes;
                }
                return calculadas;
            }
        }

        public static Result<List<TotalNecessidades>> GetTotaisPorGrupoRecrutamento(int anoLetivo)
        {
            using (var db = Connections.Open("InovarGlobal"))
            {
                // Lookup from group code to name; codes missing from it are labelled Sem grupo
                // below.
                var grupos = db.Query<NamedItem<string>>("SELECT Codigo AS Id, Nome AS Name FROM AgseGrupoRecrutamento").ToDictionary(g => g.Id, g => g.Name);
                // Totals sum Horas, so saved adjustments count rather than HorasSemDocente.
                return Result<List<TotalNecessidades>>.FromOk(Todas(anoLetivo).GroupBy(n => new { n.IdEscola, n.CodigoGrupo }).Select(g => new TotalNecessidades
                {
                    IdEscola = g.Key.IdEscola, CodigoGrupo = g.Key.CodigoGrupo, Grupo = grupos.TryGetValue(g.Key.CodigoGrupo, out var nome) ? nome : "Sem grupo",
                    Horas = g.Sum(n => n.Horas)
                }).OrderBy(t => t.IdEscola).ThenBy(t => t.CodigoGrupo).ToList());
            }
        }

        public static Result<List<ManchaHorariaNecessidade>> GetByPorGrupoRecrutamento(int anoLetivo, string idEscola, string grupo)
        {
            // Pass "" as grupo to get the needs that have no recruitment group.
            return Result<List<ManchaHorariaNecessidade>>.FromOk(Todas(anoLetivo).Where(n => n.IdEscola == idEscola && n.CodigoGrupo == grupo).OrderBy(n => n.Turma).ThenBy(n => n.Disciplina).ToList());
        }

        /// <summary>Keeps the hours and notes given for needs.</summary>
        public static Result Save(List<ManchaHorariaNecessidade> model, string user, string ip)
        {
            // Checked before any write, so a single negative value rejects the whole list.
            if (model.Any(n => n.Horas < 0)) return Result.FromError("As horas não podem ser negativas.");
            using (var db = Connections.Open("InovarGlobal"))
            {
                // INSERT OR REPLACE is SQLite: a row that clashes on a unique key is deleted and
                // the new one inserted. Dapper runs the statement once per list item without a
                // transaction, so a failure midway leaves the earlier items written.
                db.Execute(@"INSERT OR REPLACE INTO AgseNecessidade (AnoLetivo, IdEscola, CodigoGrupo, IdTurma, IdDisciplina, Horas, Observacoes)
                    VALUES (@AnoLetivo, @IdEscola, @CodigoGrupo, @IdTurma, @IdDisciplina, @Horas, @Observacoes)", model);
            }
            new LogService(user, ip).SetLog("AGSE", $"Necessidades gravadas ({model.Count}).");
            return Result.FromOk();
        }
    }
}
