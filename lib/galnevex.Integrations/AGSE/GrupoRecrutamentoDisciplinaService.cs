/*
 * Maintains the per-year mapping from subject, and optionally class, to recruitment group, which
 * Aula.DoAno uses to resolve each lesson's CodigoGrupo. The read methods list the mappings, the
 * groups, and the classes with their subjects. Save adds or edits mappings inside one transaction,
 * and Eliminar deletes one. A mapping with IdTurma 0 covers every class of the year.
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
    /// <summary>The recruitment group of each subject (for all the year's classes, or for one).</summary>
    public static class GrupoRecrutamentoDisciplinaService
    {
        public static Result<List<GrupoRecrutamentoDisciplina>> GetAll(int anoLetivo)
        {
            using (var db = Connections.Open("InovarGlobal"))
            {
                // The inner join on Disciplina drops mappings of unknown subjects. The left joins
                // leave Turma null for IdTurma 0 and Grupo null for unknown codes.
                return Result<List<GrupoRecrutamentoDisciplina>>.FromOk(db.Query<GrupoRecrutamentoDisciplina>(@"SELECT m.Id, m.IdDisciplina, d.NomeExtenso AS Disciplina, m.IdTurma,
                    t.NomeTurma AS Turma, m.CodigoGrupo, g.Nome AS Grupo FROM AgseGrupoRecrutamentoDisciplina m JOIN Disciplina d ON d.Pk_Disciplina = m.IdDisciplina
                    LEFT JOIN Turma t ON t.Pk_Turma = m.IdTurma LEFT JOIN AgseGrupoRecrutamento g ON g.Codigo = m.CodigoGrupo
                    WHERE m.AnoLetivo = @anoLetivo ORDER BY d.NomeExtenso, m.IdTurma", new { anoLetivo }).ToList());
            }
        }

        public static Result<List<NamedItem<string>>> GetGruposRecrutamento()
        {
            using (var db = Connections.Open("InovarGlobal"))
            {
                return Result<List<NamedItem<string>>>.FromOk(db.Query<NamedItem<string>>("SELECT Codigo AS Id, Nome AS Name FROM AgseGrupoRecrutamento ORDER BY Codigo").ToList());
            }
        }

        /// <summary>The year's classes with the subjects their timetables hold.</summary>
        public static Result<List<TurmaDisciplinas>> GetTurmas(int anoLetivo)
        {
            using (var db = Connections.Open("InovarGlobal"))
            {
                // Dapper maps the three columns to the tuple by position. A class with no offers
                // gives one row with a null subject, which is filtered out below, so that class
                // gets an empty list. Distinct keeps first occurrences, so the SQL order keeps the
                // subjects sorted.
                return Result<List<TurmaDisciplinas>>.FromOk(db.Query<(int IdTurma, string Turma, string Disciplina)>(@"SELECT t.Pk_Turma, t.NomeTurma, d.NomeExtenso FROM Turma t
                    LEFT JOIN OfertaTurno o ON o.IdTurma = t.Pk_Turma LEFT JOIN Disciplina d ON d.Pk_Disciplina = o.IdDisciplina
                    WHERE t.AnoLectivo = @anoLetivo ORDER BY t.NomeTurma, d.NomeExtenso", new { anoLetivo })
                    .GroupBy(r => r.IdTurma).Select(g => new TurmaDisciplinas
                    {
                        IdTurma = g.Key, Turma = g.First().Turma, Disciplinas = g.Where(r => r.Disciplina != null).Select(r => r.Disciplina).Distinct().ToList()
                    }).ToList());
            }
        }

        /// <summary>Adds or changes mappings; a subject has one group per class (0: every class).</summary>
        public static Result Save(List<GrupoRecrutamentoDisciplina> model, string user, string ip, int anoLetivo)
        {
            // Rejects two entries for the same subject and class in one request before the
            // database is touched.
            if (model.GroupBy(m => new { m.IdDisciplina, m.IdTurma }).Any(g => g.Count() > 1)) return Result.FromError("Há disciplinas repetidas.");
            using (var db = Connections.Open("InovarGlobal"))
            using (var transaction = db.BeginTransaction())
            {
                // Every code must exist in AgseGrupoRecrutamento. Returning here disposes the
                // transaction without a commit.
                var grupos = db.Query<string>("SELECT Codigo FROM AgseGrupoRecrutamento", transaction: transaction).ToList();
                if (model.Any(m => !grupos.Contains(m.CodigoGrupo))) return Result.FromError("Grupo de recrutamento desconhecido.");
                foreach (var m in model)
                {
                    var param = new { m.Id, anoLetivo, m.IdDisciplina, m.IdTurma, m.CodigoGrupo };
                    // Looks for another row of the year with the same subject and class, excluding
                    // the item's own Id. The check sees writes made earlier in this loop. Take A
                    // (subject 5, class 10) and B (subject 5, class 0) with a request moving A to
                    // 0 and B to 10: A fails because B still holds class 0. A failure returns
                    // without Commit, which rolls back all of the request's writes.
                    if (db.ExecuteScalar<int>("SELECT COUNT(*) FROM AgseGrupoRecrutamentoDisciplina WHERE AnoLetivo = @anoLetivo AND IdDisciplina = @IdDisciplina AND IdTurma = @IdTurma AND Id <> @Id", param, transaction) > 0)
                        return Result.FromError("A disciplina já tem grupo de recrutamento.");
                    // Id 0 marks a new mapping. Any other Id updates that row only if it belongs
                    // to the year; an Id from another year matches nothing.
                    if (m.Id == 0)
                        db.Execute("INSERT INTO AgseGrupoRecrutamentoDisciplina (AnoLetivo, IdDisciplina, IdTurma, CodigoGrupo) VALUES (@anoLetivo, @IdDisciplina, @IdTurma, @CodigoGrupo)", param, transaction);
                    else
                        db.Execute("UPDATE AgseGrupoRecrutamentoDisciplina SET IdDisciplina = @IdDisciplina, IdTurma = @IdTurma, CodigoGrupo = @CodigoGrupo WHERE Id = @Id AND AnoLetivo = @anoLetivo", param, transaction);
                }
                // The inserts and updates become visible only here.
                transaction.Commit();
            }
            new LogService(user, ip).SetLog("AGSE", $"Grupos de recrutamento das disciplinas de {anoLetivo} gravados ({model.Count}).");
            return Result.FromOk();
        }

        public static Result Eliminar(int id, int anoLetivo, string user, string ip)
        {
            using (var db = Connections.Open("InovarGlobal"))
            {
                // The year in the WHERE keeps a delete by id within the year. Zero affected rows
                // is reported as not found.
                if (db.Execute("DELETE FROM AgseGrupoRecrutamentoDisciplina WHERE Id = @id AND AnoLetivo = @anoLetivo", new { id, anoLetivo }) == 0)
                    return Result.FromError("Correspondência não encontrada.");
            }
            new LogService(user, ip).SetLog("AGSE", $"Grupo de recrutamento de disciplina {id} eliminado.");
            return Result.FromOk();
        }
    }
}
