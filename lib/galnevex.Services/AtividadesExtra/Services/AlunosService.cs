/*
 * Manages registrations (AtividadeExtraInscricao) and enrolments (AtividadeExtraMatricula) in
 * extracurricular activities, each call opening its own InovarGlobal connection. A registration
 * and an enrolment are linked by the activity and student pair, not by id. An enrolment is created
 * from a registration, and a registration with an enrolment for the same pair cannot be removed.
 * Writes other than RemoverInscricao are logged after their connection closes. When an update or
 * delete touches no row, an error with an empty message returns and nothing is logged.
 */
using Dapper;
using galnevex.Services.AtividadesExtra.Models;
using galnevex.Services.Responses;
using InovarDal;
using System;
using System.Collections.Generic;
using System.Linq;

namespace galnevex.Services.AtividadesExtra.Services
{
    /// <summary>Students registered for the activities and enrolled in them.</summary>
    public static class AlunosService
    {
        /// <summary>
        /// Every entry goes under the AtividadesExtra category, attributed to the user and IP.
        /// </summary>
        static void Log(string userName, string ip, string mensagem)
        {
            new InovarServices.EnsinoBasico.LogService(userName, ip).SetLog("AtividadesExtra", mensagem);
        }

        public static Result<List<AtividadeExtraInscricao>> GetInscritos(int idAtividade)
        {
            using (var db = Connections.Open("InovarGlobal"))
            {
                // Matriculado is true when any enrolment exists for the same activity and student;
                // the left join keeps registrations whose student row is gone, with a null name.
                return Result<List<AtividadeExtraInscricao>>.FromOk(db.Query<AtividadeExtraInscricao>(@"SELECT i.Id, i.IdAtividade, i.IdAluno, a.Nome, i.Observacoes,
                        EXISTS (SELECT 1 FROM AtividadeExtraMatricula m WHERE m.IdAtividade = i.IdAtividade AND m.IdAluno = i.IdAluno) AS Matriculado
                    FROM AtividadeExtraInscricao i LEFT JOIN Aluno a ON a.Pk_Aluno = i.IdAluno WHERE i.IdAtividade = @idAtividade ORDER BY a.Nome", new { idAtividade }).ToList());
            }
        }

        /// <summary>
        /// Registers each student, but for those already registered, those past the activity's
        /// places, and those registered in another activity with a session at the same time; the
        /// message names the refused ones.
        /// </summary>
        public static AtividadeExtraInscreverResult InscreverAlunosAtividade(AtividadeExtraInscreverAtividadeObj model, string userName, string ip)
        {
            // An empty request and, below, an unknown activity return failure with an empty
            // message and nothing logged.
            if (model == null || model.Alunos == null || !model.Alunos.Any())
                return new AtividadeExtraInscreverResult(false, "", 0);

            var recusados = new List<string>();
            var inscritos = 0;
            using (var db = Connections.Open("InovarGlobal"))
            {
                var vagas = db.ExecuteScalar<int?>("SELECT Vagas FROM AtividadeExtra WHERE Id = @IdAtividade", model);
                if (vagas == null)
                    return new AtividadeExtraInscreverResult(false, "", 0);

                // Repeated ids are handled once; the name falls back to the id for refusal
                // messages.
                foreach (var idAluno in model.Alunos.Distinct())
                {
                    var nome = db.ExecuteScalar<string>("SELECT Nome FROM Aluno WHERE Pk_Aluno = @idAluno", new { idAluno }) ?? idAluno.ToString();
                    var parametros = new { model.IdAtividade, idAluno };
                    // A student already registered is skipped without counting as refused.
                    if (db.ExecuteScalar<int>("SELECT COUNT(*) FROM AtividadeExtraInscricao WHERE IdAtividade = @IdAtividade AND IdAluno = @idAluno", parametros) > 0)
                        continue;
                    // Places are recounted on each pass, so students inserted earlier in this loop
                    // count: with 10 places, 9 taken and three students, the first is registered
                    // and the other two refused. 0 places means no limit.
                    if (vagas > 0 && db.ExecuteScalar<int>("SELECT COUNT(*) FROM AtividadeExtraInscricao WHERE IdAtividade = @IdAtividade", parametros) >= vagas)
                        recusados.Add(nome + ": a atividade não tem vagas.");
                    else if (db.ExecuteScalar<int>(@"SELECT COUNT(*) FROM AtividadeExtraHorario h JOIN AtividadeExtraInscricao i ON i.IdAtividade = h.IdAtividade AND i.IdAluno = @idAluno
                        JOIN AtividadeExtraHorario n ON n.IdAtividade = @IdAtividade AND n.Inicio < h.Fim AND n.Fim > h.Inicio WHERE h.IdAtividade <> @IdAtividade", parametros) > 0)
                        recusados.Add(nome + ": tem outra atividade ao mesmo tempo.");
                    else
                        inscritos += db.Execute("INSERT INTO AtividadeExtraInscricao (IdAtividade, IdAluno) VALUES (@IdAtividade, @idAluno)", parametros);
                }
            }
            Log(userName, ip, "Inscrições na atividade " + model.IdAtividade + ": " + inscritos);
            // Success only when nobody was refused; the message joins the refusals line by line,
            // and the count is of those inserted.
            return new AtividadeExtraInscreverResult(!recusados.Any(), string.Join(Environment.NewLine, recusados), inscritos);
        }

        /// <summary>A registration is removed while it has not become an enrolment.</summary>
        public static Result RemoverInscricao(int id)
        {
            using (var db = Connections.Open("InovarGlobal"))
            {
                // Checks for an enrolment by the registration's activity and student, since
                // enrolments do not point to a registration id.
                if (db.ExecuteScalar<int>(@"SELECT COUNT(*) FROM AtividadeExtraInscricao i JOIN AtividadeExtraMatricula m ON m.IdAtividade = i.IdAtividade AND m.IdAluno = i.IdAluno
                    WHERE i.Id = @id", new { id }) > 0)
                    return Result.FromError("O aluno já está matriculado na atividade.");
                // An unknown id yields an error with an empty message.
                return db.Execute("DELETE FROM AtividadeExtraInscricao WHERE Id = @id", new { id }) > 0 ? Result.FromOk() : Result.FromError("");
            }
        }

        public static Result AtualizarObservacoes(int id, string observacoes, string userName, string ip)
        {
            using (var db = Connections.Open("InovarGlobal"))
            {
                if (db.Execute("UPDATE AtividadeExtraInscricao SET Observacoes = @observacoes WHERE Id = @id", new { id, observacoes }) == 0)
                    return Result.FromError("");
            }
            Log(userName, ip, "Observações da inscrição " + id);
            return Result.FromOk();
        }

        public static Result<List<AtividadeExtraMatricula>> GetMatriculados(int idAtividade)
        {
            using (var db = Connections.Open("InovarGlobal"))
            {
                return Result<List<AtividadeExtraMatricula>>.FromOk(db.Query<AtividadeExtraMatricula>(@"SELECT m.Id, m.IdAtividade, m.IdAluno, a.Nome, m.DataInicio, m.DataFim
                    FROM AtividadeExtraMatricula m LEFT JOIN Aluno a ON a.Pk_Aluno = m.IdAluno WHERE m.IdAtividade = @idAtividade ORDER BY a.Nome", new { idAtividade }).ToList());
            }
        }

        /// <summary>Enrols the registered students from the day (those enrolled already stay); returns how many.</summary>
        public static Result<int> Matricular(List<AtividadeExtraMatricularObj> matriculas, string userName, string ip)
        {
            if (matriculas == null || !matriculas.Any())
                return Result<int>.FromError("");

            int matriculados;
            using (var db = Connections.Open("InovarGlobal"))
            {
                // Dapper runs the statement once per list item and sums the rows. NOT EXISTS
                // leaves students already enrolled as they are, and an unknown registration id
                // inserts nothing, so the count may be below the list's length.
                matriculados = db.Execute(@"INSERT INTO AtividadeExtraMatricula (IdAtividade, IdAluno, DataInicio) SELECT i.IdAtividade, i.IdAluno, @DataInicio FROM AtividadeExtraInscricao i
                    WHERE i.Id = @IdInscricao AND NOT EXISTS (SELECT 1 FROM AtividadeExtraMatricula m WHERE m.IdAtividade = i.IdAtividade AND m.IdAluno = i.IdAluno)", matriculas);
            }
            Log(userName, ip, "Matrículas em atividades: " + matriculados);
            return Result<int>.FromOk(matriculados);
        }

        public static Result<int> Matricular(int idAtividade, DateTime dataInicio, string userName, string ip)
        {
            using (var db = Connections.Open("InovarGlobal"))
            {
                // Registrations are read into a list before the call, which opens its own
                // connection while this one is still open; an activity with no registrations gets
                // the empty-list error.
                return Matricular(db.Query<int>("SELECT Id FROM AtividadeExtraInscricao WHERE IdAtividade = @idAtividade", new { idAtividade })
                    .Select(id => new AtividadeExtraMatricularObj { IdInscricao = id, DataInicio = dataInicio }).ToList(), userName, ip);
            }
        }

        public static Result RemoverMatricula(int id, string userName, string ip)
        {
            using (var db = Connections.Open("InovarGlobal"))
            {
                if (db.Execute("DELETE FROM AtividadeExtraMatricula WHERE Id = @id", new { id }) == 0)
                    return Result.FromError("");
            }
            Log(userName, ip, "Matrícula em atividade removida: " + id);
            return Result.FromOk();
        }

        /// <summary>Sets the enrolment's last day, which may not come before its first.</summary>
        public static Result UpdateDataTermo(AtividadeExtraMatriculaUpdateObj model, string userName, string ip)
        {
            if (model == null)
                return Result.FromError("");

            using (var db = Connections.Open("InovarGlobal"))
            {
                // Null when the enrolment is missing or has no start.
                var inicio = db.ExecuteScalar<DateTime?>("SELECT DataInicio FROM AtividadeExtraMatricula WHERE Id = @Id", model);
                // The lifted comparison is false when either side is null, so a null DataTermo
                // clears the end date and a missing start skips the check; for example, a start of
                // 10 January with an end of 5 January is refused.
                if (model.DataTermo < inicio)
                    return Result.FromError("A data de termo não pode ser anterior à data de início.");
                if (db.Execute("UPDATE AtividadeExtraMatricula SET DataFim = @DataTermo WHERE Id = @Id", model) == 0)
                    return Result.FromError("");
            }
            Log(userName, ip, "Termo da matrícula em atividade " + model.Id);
            return Result.FromOk();
        }
    }
}
