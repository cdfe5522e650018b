/*
 * Stores a school year's pathways in the InovarGlobal database: the pathway rows, the activities
 * linked to each and the students enrolled in each. Reads load the pathway row and then fill in
 * its activity ids and the year's terms through Completo. Save writes the row, replaces its
 * activity links and hands the terms to ConfiguracoesService, all in one transaction, and writes
 * the log only after the commit. Enrolments live in their own table, and Delete refuses a pathway
 * that still has any.
 */
using Dapper;
using galnevex.Services.AtividadesExtra.Models;
using galnevex.Services.Responses;
using InovarDal;
using System.Collections.Generic;
using System.Data;
using System.Linq;

namespace galnevex.Services.AtividadesExtra.Services
{
    /// <summary>The outcome of enrolments, with how many were new.</summary>
    public class AtividadeExtraInscreverResult : Result
    {
        /// <summary>
        /// The number of enrolment rows actually inserted, so students who were already enrolled
        /// are not counted; it is 0 when the call fails.
        /// </summary>
        public int Inscritos { get; set; }

        public AtividadeExtraInscreverResult(bool ok, string message, int inscritos) : base(ok, message)
        {
            Inscritos = inscritos;
        }
    }

    /// <summary>The pathways of a year: their activities, the terms' limits and the students enrolled.</summary>
    public static class PercursosService
    {
        /// <summary>
        /// Reuses the caller's open connection. The activity ids come back in id order. The terms
        /// are read by the pathway's year, not by the pathway, so every pathway of one year gets
        /// the same terms.
        /// </summary>
        static AtividadeExtraPercurso Completo(IDbConnection db, AtividadeExtraPercurso percurso)
        {
            percurso.Atividades = db.Query<int>("SELECT IdAtividade FROM AtividadeExtraPercursoAtividade WHERE IdPercurso = @Id ORDER BY IdAtividade", percurso).ToList();
            percurso.Periodos = ConfiguracoesService.Periodos(db, percurso.AnoLetivo);
            return percurso;
        }

        public static Result<List<AtividadeExtraPercursoSimples>> GetPercursos(int anoLetivo)
        {
            using (var db = Connections.Open("InovarGlobal"))
            {
                return Result<List<AtividadeExtraPercursoSimples>>.FromOk(db.Query<AtividadeExtraPercursoSimples>(
                    "SELECT Id, AnoLetivo, Nome FROM AtividadeExtraPercurso WHERE AnoLetivo = @anoLetivo ORDER BY Nome", new { anoLetivo }).ToList());
            }
        }

        public static Result<AtividadeExtraPercurso> GetById(int id)
        {
            using (var db = Connections.Open("InovarGlobal"))
            {
                var percurso = db.QueryFirstOrDefault<AtividadeExtraPercurso>("SELECT Id, AnoLetivo, Nome FROM AtividadeExtraPercurso WHERE Id = @id", new { id });
                // An unknown id gives a failed result with an empty message, not a null value.
                return percurso == null ? Result<AtividadeExtraPercurso>.FromError("") : Result<AtividadeExtraPercurso>.FromOk(Completo(db, percurso));
            }
        }

        /// <summary>Adds the pathway (id 0) or updates it, with its activities and the terms' limits.</summary>
        public static Result Save(AtividadeExtraPercurso percurso, string userName, string ip)
        {
            // Checked before any connection opens, so an invalid pathway writes nothing.
            if (percurso == null || string.IsNullOrWhiteSpace(percurso.Nome) || percurso.AnoLetivo <= 0)
                return Result.FromError("Indique o nome e o ano letivo do percurso.");

            using (var db = Connections.Open("InovarGlobal"))
            using (var transaction = db.BeginTransaction())
            {
                // Id 0 inserts a new row, and the id from last_insert_rowid() is stored back on
                // the pathway so the link rows and the log below use it. An update that matches no
                // row returns before Commit, so disposing the transaction rolls it back.
                if (percurso.Id == 0)
                    percurso.Id = db.ExecuteScalar<int>("INSERT INTO AtividadeExtraPercurso (AnoLetivo, Nome) VALUES (@AnoLetivo, @Nome); SELECT last_insert_rowid()", percurso, transaction);
                else if (db.Execute("UPDATE AtividadeExtraPercurso SET AnoLetivo = @AnoLetivo, Nome = @Nome WHERE Id = @Id", percurso, transaction) == 0)
                    return Result.FromError("");

                // The links are replaced, not merged: all the old rows go, then the current list
                // goes in. Duplicate ids are removed first, a null list inserts nothing, and
                // Dapper runs the insert once per element.
                db.Execute("DELETE FROM AtividadeExtraPercursoAtividade WHERE IdPercurso = @Id", percurso, transaction);
                db.Execute("INSERT INTO AtividadeExtraPercursoAtividade (IdPercurso, IdAtividade) VALUES (@Id, @idAtividade)",
                    (percurso.Atividades ?? new List<int>()).Distinct().Select(idAtividade => new { percurso.Id, idAtividade }), transaction);
                // The terms are saved in the same transaction. A failure here returns before
                // Commit and so also undoes the pathway row and its links.
                var periodos = ConfiguracoesService.GravaPeriodos(db, transaction, percurso.Periodos);
                if (!periodos.Ok)
                    return periodos;
                transaction.Commit();
            }
            // Placed after the using blocks, so only a committed save is logged.
            new InovarServices.EnsinoBasico.LogService(userName, ip).SetLog("AtividadesExtra", "Percurso gravado: " + percurso.Id + " - " + percurso.Nome);
            return Result.FromOk();
        }

        /// <summary>A pathway is deleted only while nobody is enrolled in it.</summary>
        public static Result Delete(int id)
        {
            using (var db = Connections.Open("InovarGlobal"))
            {
                if (db.ExecuteScalar<int>("SELECT COUNT(*) FROM AtividadeExtraPercursoInscricao WHERE IdPercurso = @id", new { id }) > 0)
                    return Result.FromError("O percurso tem alunos inscritos.");
                // The link rows are deleted before the pathway row, in one command; an id that
                // deletes nothing gives a failed result.
                return db.Execute("DELETE FROM AtividadeExtraPercursoAtividade WHERE IdPercurso = @id; DELETE FROM AtividadeExtraPercurso WHERE Id = @id", new { id }) > 0
                    ? Result.FromOk() : Result.FromError("");
            }
        }

        public static Result<List<AtividadeExtraPercursoInscricao>> GetInscricoes(int idPercurso)
        {
            using (var db = Connections.Open("InovarGlobal"))
            {
                // The LEFT JOIN keeps an enrolment whose student has no Aluno row; its NomeAluno
                // is then null.
                return Result<List<AtividadeExtraPercursoInscricao>>.FromOk(db.Query<AtividadeExtraPercursoInscricao>(@"SELECT i.IdPercurso, i.IdAluno, a.Nome AS NomeAluno
                    FROM AtividadeExtraPercursoInscricao i LEFT JOIN Aluno a ON a.Pk_Aluno = i.IdAluno WHERE i.IdPercurso = @idPercurso ORDER BY a.Nome", new { idPercurso }).ToList());
            }
        }

        /// <summary>Enrols the students not yet enrolled in their pathway; the result counts the new enrolments.</summary>
        public static AtividadeExtraInscreverResult SavePercursoInscricao(List<AtividadeExtraPercursoInscricao> inscricoes, string userName, string ip)
        {
            // A null or empty list fails with a count of 0 and writes no log.
            if (inscricoes == null || !inscricoes.Any())
                return new AtividadeExtraInscreverResult(false, "", 0);

            int inscritos;
            using (var db = Connections.Open("InovarGlobal"))
            {
                // Dapper runs this once per item and sums the rows inserted, and NOT EXISTS turns
                // an existing pair into a no-op. Example: three items, one already enrolled, give
                // 2. The same pair sent twice counts once, because the second run sees the first
                // insert.
                inscritos = db.Execute(@"INSERT INTO AtividadeExtraPercursoInscricao (IdPercurso, IdAluno) SELECT @IdPercurso, @IdAluno
                    WHERE NOT EXISTS (SELECT 1 FROM AtividadeExtraPercursoInscricao WHERE IdPercurso = @IdPercurso AND IdAluno = @IdAluno)", inscricoes);
            }
            new InovarServices.EnsinoBasico.LogService(userName, ip).SetLog("AtividadesExtra", "Inscrições em percursos: " + inscritos);
            return new AtividadeExtraInscreverResult(true, "", inscritos);
        }

        public static Result DeleteInscricao(AtividadeExtraPercursoInscricao inscricao)
        {
            // Null fails at once; otherwise the call succeeds only when a matching pair is
            // removed.
            if (inscricao == null)
                return Result.FromError("");

            using (var db = Connections.Open("InovarGlobal"))
            {
                return db.Execute("DELETE FROM AtividadeExtraPercursoInscricao WHERE IdPercurso = @IdPercurso AND IdAluno = @IdAluno", inscricao) > 0
                    ? Result.FromOk() : Result.FromError("");
            }
        }

        /// <summary>True when the student is enrolled in the pathway.</summary>
        public static bool VerificarAlunoPercurso(int idAluno, int idPercurso)
        {
            using (var db = Connections.Open("InovarGlobal"))
            {
                return db.ExecuteScalar<int>("SELECT COUNT(*) FROM AtividadeExtraPercursoInscricao WHERE IdAluno = @idAluno AND IdPercurso = @idPercurso", new { idAluno, idPercurso }) > 0;
            }
        }
    }
}
