/*
 * Keeps the lesson summaries of the activities, each with its teachers present and students
 * absent, plus a student's absence totals and the per-term assessments of an enrolment. A summary
 * is read by loading its row with the shared column list and then its teacher and absence ids
 * through Completo. GetNew only builds an unsaved summary for a day. Save inserts or updates it
 * and replaces its teachers and absences in one transaction, after checking that every absent
 * student is enrolled. The log is written only after a save or delete succeeds.
 */
using Dapper;
using galnevex.Services.AtividadesExtra.Models;
using galnevex.Services.Responses;
using InovarDal;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;

namespace galnevex.Services.AtividadesExtra.Services
{
    /// <summary>The lesson summaries of the activities, with the teachers present and the students absent.</summary>
    public static class SumariosService
    {
        /// <summary>
        /// Shared by both reads, so they map the same fields onto a summary.
        /// </summary>
        const string Colunas = "Id, IdAtividade, IdHorario, Data, Numero, Texto";

        /// <summary>
        /// Runs two queries per summary on the caller's open connection; both lists come back in id
        /// order.
        /// </summary>
        static AtividadeExtraSumario Completo(IDbConnection db, AtividadeExtraSumario sumario)
        {
            sumario.Professores = db.Query<int>("SELECT IdProfessor FROM AtividadeExtraSumarioProfessor WHERE IdSumario = @Id ORDER BY IdProfessor", sumario).ToList();
            sumario.Faltas = db.Query<int>("SELECT IdAluno FROM AtividadeExtraFalta WHERE IdSumario = @Id ORDER BY IdAluno", sumario).ToList();
            return sumario;
        }

        public static Result<List<AtividadeExtraSumario>> GetByAtividade(int idAtividade)
        {
            using (var db = Connections.Open("InovarGlobal"))
            {
                // Completo runs lazily inside Select, so ToList must stay inside the using block
                // while the connection is still open.
                return Result<List<AtividadeExtraSumario>>.FromOk(db.Query<AtividadeExtraSumario>($"SELECT {Colunas} FROM AtividadeExtraSumario WHERE IdAtividade = @idAtividade ORDER BY Data, Numero",
                    new { idAtividade }).Select(s => Completo(db, s)).ToList());
            }
        }

        /// <summary>The summary; null when there is none.</summary>
        public static AtividadeExtraSumario GetById(int idSumario)
        {
            using (var db = Connections.Open("InovarGlobal"))
            {
                var sumario = db.QueryFirstOrDefault<AtividadeExtraSumario>($"SELECT {Colunas} FROM AtividadeExtraSumario WHERE Id = @idSumario", new { idSumario });
                // A missing summary gives null, not a failed result.
                return sumario == null ? null : Completo(db, sumario);
            }
        }

        /// <summary>A summary to write for the day: the next lesson number, the session of that day and the activity's teachers.</summary>
        public static Result<AtividadeExtraSumario> GetNew(int idAtividade, DateTime data)
        {
            using (var db = Connections.Open("InovarGlobal"))
            {
                // An unknown activity fails. Nothing is written in either case, because the
                // summary is only built here.
                if (db.ExecuteScalar<int>("SELECT COUNT(*) FROM AtividadeExtra WHERE Id = @idAtividade", new { idAtividade }) == 0)
                    return Result<AtividadeExtraSumario>.FromError("");
                // The number follows the activity's highest one: lessons 1, 2 and 5 give 6, and no
                // lessons give 1. The session is the activity's earliest one on that calendar day,
                // or 0 when there is none, and the teachers default to all of the activity's
                // teachers.
                return Result<AtividadeExtraSumario>.FromOk(new AtividadeExtraSumario
                {
                    IdAtividade = idAtividade,
                    Data = data.Date,
                    Numero = db.ExecuteScalar<int>("SELECT IFNULL(MAX(Numero), 0) + 1 FROM AtividadeExtraSumario WHERE IdAtividade = @idAtividade", new { idAtividade }),
                    IdHorario = db.ExecuteScalar<int?>("SELECT Id FROM AtividadeExtraHorario WHERE IdAtividade = @idAtividade AND date(Inicio) = date(@data) ORDER BY Inicio LIMIT 1",
                        new { idAtividade, data }) ?? 0,
                    Professores = db.Query<int>("SELECT IdProfessor FROM AtividadeExtraProfessor WHERE IdAtividade = @idAtividade ORDER BY IdProfessor", new { idAtividade }).ToList()
                });
            }
        }

        public static Result<List<AtividadeExtraTecnico>> GetProfessoresPresentes(int idSumario)
        {
            using (var db = Connections.Open("InovarGlobal"))
            {
                // The inner join drops a teacher id that has no Professor row.
                return Result<List<AtividadeExtraTecnico>>.FromOk(db.Query<AtividadeExtraTecnico>(@"SELECT p.Pk_Professor AS IdProfessor, p.Nome FROM AtividadeExtraSumarioProfessor s
                    JOIN Professor p ON p.Pk_Professor = s.IdProfessor WHERE s.IdSumario = @idSumario ORDER BY p.Nome", new { idSumario }).ToList());
            }
        }

        /// <summary>Adds the summary (id 0) or updates it; the students absent must be enrolled in the activity.</summary>
        public static Result Save(AtividadeExtraSumario sumario, string userName, string ip)
        {
            // Checked before any connection opens, so an invalid summary writes nothing.
            if (sumario == null || sumario.IdAtividade <= 0 || string.IsNullOrWhiteSpace(sumario.Texto))
                return Result.FromError("Escreva o sumário.");

            using (var db = Connections.Open("InovarGlobal"))
            {
                // Duplicates are removed here, and this same list is both checked and inserted.
                var faltas = (sumario.Faltas ?? new List<int>()).Distinct().ToList();
                var inscritos = db.Query<int>("SELECT IdAluno FROM AtividadeExtraMatricula WHERE IdAtividade = @IdAtividade", sumario).ToList();
                // Any enrolment in the activity counts, whatever its dates. Example: absences 4
                // and 7 with only 4 enrolled fail, and nothing is written.
                if (faltas.Except(inscritos).Any())
                    return Result.FromError("Só os alunos inscritos na atividade podem ter faltas.");

                using (var transaction = db.BeginTransaction())
                {
                    // Id 0 inserts and takes the new id from last_insert_rowid(). An update that
                    // matches no row returns before Commit, so the transaction rolls back.
                    if (sumario.Id == 0)
                        sumario.Id = db.ExecuteScalar<int>(@"INSERT INTO AtividadeExtraSumario (IdAtividade, IdHorario, Data, Numero, Texto) VALUES (@IdAtividade, @IdHorario, @Data, @Numero, @Texto);
                            SELECT last_insert_rowid()", sumario, transaction);
                    else if (db.Execute("UPDATE AtividadeExtraSumario SET IdAtividade = @IdAtividade, IdHorario = @IdHorario, Data = @Data, Numero = @Numero, Texto = @Texto WHERE Id = @Id",
                        sumario, transaction) == 0)
                        return Result.FromError("");

                    // Both link lists are replaced, not merged: the old rows go first. Dapper runs
                    // each insert once per element, so an empty list inserts nothing.
                    db.Execute("DELETE FROM AtividadeExtraSumarioProfessor WHERE IdSumario = @Id; DELETE FROM AtividadeExtraFalta WHERE IdSumario = @Id", sumario, transaction);
                    db.Execute("INSERT INTO AtividadeExtraSumarioProfessor (IdSumario, IdProfessor) VALUES (@Id, @idProfessor)",
                        (sumario.Professores ?? new List<int>()).Distinct().Select(idProfessor => new { sumario.Id, idProfessor }), transaction);
                    db.Execute("INSERT INTO AtividadeExtraFalta (IdSumario, IdAluno) VALUES (@Id, @idAluno)", faltas.Select(idAluno => new { sumario.Id, idAluno }), transaction);
                    transaction.Commit();
                }
            }
            // Reached only after Commit.
            new InovarServices.EnsinoBasico.LogService(userName, ip).SetLog("AtividadesExtra", "Sumário gravado: atividade " + sumario.IdAtividade + ", lição " + sumario.Numero);
            return Result.FromOk();
        }

        public static Result Delete(int id, string userName, string ip)
        {
            using (var db = Connections.Open("InovarGlobal"))
            {
                // Teachers and absences are deleted before the summary, in one command with no
                // transaction. When nothing is deleted the call fails and nothing is logged.
                if (db.Execute("DELETE FROM AtividadeExtraSumarioProfessor WHERE IdSumario = @id; DELETE FROM AtividadeExtraFalta WHERE IdSumario = @id; DELETE FROM AtividadeExtraSumario WHERE Id = @id",
                    new { id }) == 0)
                    return Result.FromError("");
            }
            new InovarServices.EnsinoBasico.LogService(userName, ip).SetLog("AtividadesExtra", "Sumário apagado: " + id);
            return Result.FromOk();
        }
    }

    /// <summary>
    /// Counts one student's absences in each activity of a year.
    /// </summary>
    public static class FaltasService
    {
        /// <summary>The student's absences in each of the year's activities they are enrolled in.</summary>
        public static Result<List<AtividadeExtraFaltasAluno>> GetFaltasMenuInicial(int anoLetivo, int idAluno)
        {
            using (var db = Connections.Open("InovarGlobal"))
            {
                // EXISTS keeps only the activities the student is enrolled in. The count covers
                // all of the activity's summaries, so an enrolled student with no absences gets 0.
                return Result<List<AtividadeExtraFaltasAluno>>.FromOk(db.Query<AtividadeExtraFaltasAluno>(@"SELECT a.Id AS IdAtividade, a.Nome,
                        (SELECT COUNT(*) FROM AtividadeExtraFalta f JOIN AtividadeExtraSumario s ON s.Id = f.IdSumario WHERE s.IdAtividade = a.Id AND f.IdAluno = @idAluno) AS Faltas
                    FROM AtividadeExtra a WHERE a.AnoLetivo = @anoLetivo AND EXISTS (SELECT 1 FROM AtividadeExtraMatricula m WHERE m.IdAtividade = a.Id AND m.IdAluno = @idAluno)
                    ORDER BY a.Nome", new { anoLetivo, idAluno }).ToList());
            }
        }
    }

    /// <summary>
    /// Reads and writes the per-term assessments of an enrolment, which is named by the enrolment's
    /// Id.
    /// </summary>
    public static class AvaliacaoService
    {
        /// <summary>The enrolment's assessments, term by term.</summary>
        public static Result<List<AtividadesExtraAvaliacaoModel>> GetAvaliacaoPorMatricula(int idAtividadeAluno)
        {
            using (var db = Connections.Open("InovarGlobal"))
            {
                // Ordered by term id.
                return Result<List<AtividadesExtraAvaliacaoModel>>.FromOk(db.Query<AtividadesExtraAvaliacaoModel>(
                    "SELECT IdAtividadeAluno, IdPeriodo, Avaliacao, Observacoes FROM AtividadeExtraAvaliacao WHERE IdAtividadeAluno = @idAtividadeAluno ORDER BY IdPeriodo",
                    new { idAtividadeAluno }).ToList());
            }
        }

        /// <summary>Saves the enrolment's assessment of the term (one per term).</summary>
        public static Result SaveAvaliacao(AtividadesExtraAvaliacaoModel avaliacao, string userName, string ip)
        {
            if (avaliacao == null)
                return Result.FromError("");

            using (var db = Connections.Open("InovarGlobal"))
            {
                // IdAtividadeAluno is matched against the enrolment table's Id, so it names an
                // enrolment, not a student.
                if (db.ExecuteScalar<int>("SELECT COUNT(*) FROM AtividadeExtraMatricula WHERE Id = @IdAtividadeAluno", avaliacao) == 0)
                    return Result.FromError("O aluno não está inscrito na atividade.");
                // The delete followed by the insert in one command keeps a single row per
                // enrolment and term; saving a term again replaces its assessment and notes.
                db.Execute(@"DELETE FROM AtividadeExtraAvaliacao WHERE IdAtividadeAluno = @IdAtividadeAluno AND IdPeriodo = @IdPeriodo;
                    INSERT INTO AtividadeExtraAvaliacao (IdAtividadeAluno, IdPeriodo, Avaliacao, Observacoes) VALUES (@IdAtividadeAluno, @IdPeriodo, @Avaliacao, @Observacoes)", avaliacao);
            }
            // Logged only after the write.
            new InovarServices.EnsinoBasico.LogService(userName, ip).SetLog("AtividadesExtra", "Avaliação gravada: inscrição " + avaliacao.IdAtividadeAluno + ", período " + avaliacao.IdPeriodo);
            return Result.FromOk();
        }
    }
}
