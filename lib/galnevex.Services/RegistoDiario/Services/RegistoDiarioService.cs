/*
 * Handles a class's daily records. Each record is one day of one class, holding answers per
 * student and descriptor, checked against the questionnaire linked to the class. Ler loads a
 * record with only the students who answered. The two-argument GetRegistoDiario merges those
 * answers onto the class's active students. Saving, the cartaz service and the Excel export all
 * rely on that merged view. Deletion also removes answers, reactions and notices, all inside one
 * transaction.
 */
using ClosedXML.Excel;
using Dapper;
using galnevex.Services.RegistoDiario.Models;
using galnevex.Services.Responses;
using InovarDal;
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;

namespace galnevex.Services.RegistoDiario.Services
{
    /// <summary>A class's daily records: each student's answers to the class's questionnaire.</summary>
    public static class RegistoDiarioService
    {
        /// <summary>
        /// Active enrolments only (DataAnulacao null), in class-number order and then by name. The
        /// ids come back as IdMatricula to fit RegistoDiarioAluno.
        /// </summary>
        internal const string AlunosTurma = @"SELECT m.Pk_Matricula AS IdMatricula, a.Nome FROM Matricula m JOIN Aluno a ON a.Pk_Aluno = m.FK_Aluno
            WHERE m.FK_Turma = @idTurma AND m.DataAnulacao IS NULL ORDER BY m.NumeroOrdemTurma, a.Nome";

        public static Result<RegistoDiarioQuestionario> GetConfiguracaoByTurma(int idTurma)
        {
            using (var db = Connections.Open("InovarGlobal"))
            {
                // The questionnaire linked to the class. If several were linked, Ler's ordering by
                // name picks the first alphabetically.
                var questionario = QuestionarioService.Ler(db, "Id IN (SELECT IdQuestionario FROM RegistoDiarioQuestionarioTurma WHERE IdTurma = @idTurma)", new { idTurma }).FirstOrDefault();
                return questionario == null ? Result<RegistoDiarioQuestionario>.FromError("A turma não tem questionário de registo diário.") : Result<RegistoDiarioQuestionario>.FromOk(questionario);
            }
        }

        public static List<RegistoDiarioTurmaModel> GetRegistosDiariosDaTurma(int idTurma)
        {
            using (var db = Connections.Open("InovarGlobal"))
            {
                // Respostas counts answer rows over all students and descriptors.
                return db.Query<RegistoDiarioTurmaModel>(@"SELECT d.Id, d.Data, d.Publicado, d.Resumo, (SELECT COUNT(*) FROM RegistoDiarioResposta r WHERE r.IdRegistoDiario = d.Id) AS Respostas
                    FROM RegistoDiario d WHERE d.IdTurma = @idTurma ORDER BY d.Data DESC", new { idTurma }).ToList();
            }
        }

        /// <summary>
        /// Returns null for an unknown id. Only students with at least one answer appear.
        /// </summary>
        static RegistoDiarioModel Ler(IDbConnection db, int id)
        {
            var registo = db.Query<RegistoDiarioModel>("SELECT Id, IdTurma, Data, IdQuestionario, Publicado, Resumo FROM RegistoDiario WHERE Id = @id", new { id }).FirstOrDefault();
            if (registo == null)
                return null;
            // Names come only for enrolments that answered in this record. An enrolment without a
            // matching student row gets a null name.
            var nomes = db.Query<(int IdMatricula, string Nome)>(@"SELECT m.Pk_Matricula, a.Nome FROM Matricula m JOIN Aluno a ON a.Pk_Aluno = m.FK_Aluno
                WHERE m.Pk_Matricula IN (SELECT IdMatricula FROM RegistoDiarioResposta WHERE IdRegistoDiario = @id)", new { id }).ToDictionary(n => n.IdMatricula, n => n.Nome);
            // Answer rows are grouped by enrolment into one student entry each.
            registo.Alunos = db.Query<RegistoDiarioResposta>("SELECT IdMatricula, IdDescritor, Valor FROM RegistoDiarioResposta WHERE IdRegistoDiario = @id", new { id })
                .GroupBy(r => r.IdMatricula).Select(g => new RegistoDiarioAluno { IdMatricula = g.Key, Nome = nomes.TryGetValue(g.Key, out var nome) ? nome : null, Respostas = g.ToList() }).ToList();
            return registo;
        }

        public static Result<RegistoDiarioModel> GetRegistoDiario(int idRegistoDiario)
        {
            using (var db = Connections.Open("InovarGlobal"))
            {
                var registo = Ler(db, idRegistoDiario);
                return registo == null ? Result<RegistoDiarioModel>.FromError("Registo diário não encontrado.") : Result<RegistoDiarioModel>.FromOk(registo);
            }
        }

        /// <summary>The record with every student of the class (a new day's record when the id is 0).</summary>
        public static Result<RegistoDiarioModel> GetRegistoDiario(int idRegistoDiario, int idTurma)
        {
            using (var db = Connections.Open("InovarGlobal"))
            {
                // Id 0 produces an unsaved record for the class dated today.
                var registo = idRegistoDiario == 0 ? new RegistoDiarioModel { IdTurma = idTurma, Data = DateTime.Today } : Ler(db, idRegistoDiario);
                // The record must belong to the given class, so a record cannot be read through
                // another class's id.
                if (registo == null || registo.IdTurma != idTurma) return Result<RegistoDiarioModel>.FromError("Registo diário não encontrado.");
                // A saved record keeps its stored questionnaire. A new one takes the class's
                // current questionnaire, or null when the class has none.
                registo.IdQuestionario = registo.IdQuestionario ?? GetConfiguracaoByTurma(idTurma).Value?.Id;
                // The student list is rebuilt from active enrolments, each taking its saved
                // answers or an empty list. Answers from students no longer active drop out of the
                // result.
                registo.Alunos = db.Query<RegistoDiarioAluno>(AlunosTurma, new { idTurma }).Select(a =>
                {
                    a.Respostas = registo.Alunos.FirstOrDefault(r => r.IdMatricula == a.IdMatricula)?.Respostas ?? new List<RegistoDiarioResposta>();
                    return a;
                }).ToList();
                return Result<RegistoDiarioModel>.FromOk(registo);
            }
        }

        /// <summary>Saves a class's day (one record a day) with the answers its questionnaire takes.</summary>
        public static Result<int> SaveRegistoDiario(RegistoDiarioModel model, string user, string ip)
        {
            // Answers are checked against the class's current questionnaire, not the one stored on
            // an existing record.
            var questionario = GetConfiguracaoByTurma(model.IdTurma);
            if (!questionario.Ok) return Result<int>.FromError(questionario.Message);
            // Each answer is stamped with its student's enrolment. Blank values are dropped, so
            // clearing an answer removes it on save.
            var respostas = model.Alunos.SelectMany(a => a.Respostas.Select(r => new RegistoDiarioResposta { IdMatricula = a.IdMatricula, IdDescritor = r.IdDescritor, Valor = r.Valor }))
                .Where(r => !string.IsNullOrWhiteSpace(r.Valor)).ToList();
            foreach (var r in respostas)
            {
                var pergunta = questionario.Value.Perguntas.FirstOrDefault(p => p.Id == r.IdDescritor);
                // The descriptor must exist in the questionnaire. Options-type descriptors
                // ("Opcao") need the value to equal one option's text exactly. Other types accept
                // any text. The first bad answer stops the save.
                if (pergunta == null || (pergunta.Tipo == "Opcao" && pergunta.Opcoes.All(o => o.Texto != r.Valor)))
                    return Result<int>.FromError("Resposta inválida: " + (pergunta?.Texto ?? r.IdDescritor));
            }

            using (var db = Connections.Open("InovarGlobal"))
            using (var transaction = db.BeginTransaction())
            {
                // Membership is checked against active enrolments inside the transaction, before
                // any write.
                var alunos = db.Query<int>("SELECT Pk_Matricula FROM Matricula WHERE FK_Turma = @IdTurma AND DataAnulacao IS NULL", model, transaction).ToList();
                if (respostas.Any(r => !alunos.Contains(r.IdMatricula))) return Result<int>.FromError("Há alunos que não são da turma.");
                // The date is cut to midnight so that the one-record-a-day check compares whole
                // days.
                var param = new { model.Id, model.IdTurma, data = model.Data.Date, IdQuestionario = questionario.Value.Id, model.Publicado, model.Resumo, user };
                // For a new record, Id is 0, so every other record of the class on that day counts
                // as a clash.
                if (db.ExecuteScalar<int>("SELECT COUNT(*) FROM RegistoDiario WHERE IdTurma = @IdTurma AND Data = @data AND Id <> @Id", param, transaction) > 0)
                    return Result<int>.FromError("A turma já tem registo diário nesse dia.");
                var id = model.Id;
                // A new record stores the current questionnaire. An update changes only date,
                // publication, summary and user, and only when the id belongs to the class.
                if (id == 0)
                    id = db.ExecuteScalar<int>(@"INSERT INTO RegistoDiario (IdTurma, Data, IdQuestionario, Publicado, Resumo, Utilizador)
                        VALUES (@IdTurma, @data, @IdQuestionario, @Publicado, @Resumo, @user); SELECT last_insert_rowid()", param, transaction);
                else if (db.Execute("UPDATE RegistoDiario SET Data = @data, Publicado = @Publicado, Resumo = @Resumo, Utilizador = @user WHERE Id = @Id AND IdTurma = @IdTurma", param, transaction) == 0)
                    return Result<int>.FromError("Registo diário não encontrado.");
                // All answers of the record are replaced by the validated set. Any earlier return
                // leaves the transaction uncommitted.
                db.Execute("DELETE FROM RegistoDiarioResposta WHERE IdRegistoDiario = @id", new { id }, transaction);
                db.Execute("INSERT INTO RegistoDiarioResposta (IdRegistoDiario, IdMatricula, IdDescritor, Valor) VALUES (@id, @IdMatricula, @IdDescritor, @Valor)",
                    respostas.Select(r => new { id, r.IdMatricula, r.IdDescritor, r.Valor }), transaction);
                transaction.Commit();
                return Result<int>.FromOk(id);
            }
        }

        /// <summary>Deletes the record with its answers, notices and reactions.</summary>
        public static Result DeleteRegistoDiario(int idRegistoDiario)
        {
            using (var db = Connections.Open("InovarGlobal"))
            using (var transaction = db.BeginTransaction())
            {
                var param = new { idRegistoDiario };
                // Removing the record row first doubles as the existence check.
                if (db.Execute("DELETE FROM RegistoDiario WHERE Id = @idRegistoDiario", param, transaction) == 0) return Result.FromError("Registo diário não encontrado.");
                // Notice links and files are deleted before the notices, because their subqueries
                // find the notices through RegistoDiarioCartaz rows.
                db.Execute(@"DELETE FROM RegistoDiarioResposta WHERE IdRegistoDiario = @idRegistoDiario;
                    DELETE FROM RegistoDiarioReacao WHERE IdRegistoDiario = @idRegistoDiario;
                    DELETE FROM RegistoDiarioCartazAluno WHERE IdCartaz IN (SELECT Id FROM RegistoDiarioCartaz WHERE IdRegistoDiario = @idRegistoDiario);
                    DELETE FROM RegistoDiarioCartazFicheiro WHERE IdCartaz IN (SELECT Id FROM RegistoDiarioCartaz WHERE IdRegistoDiario = @idRegistoDiario);
                    DELETE FROM RegistoDiarioCartaz WHERE IdRegistoDiario = @idRegistoDiario", param, transaction);
                transaction.Commit();
                return Result.FromOk();
            }
        }

        /// <summary>The record's grid as a workbook: a row per student, a column per descriptor; null when there is no record.</summary>
        public static byte[] GetGridAsExcel(int idRegistoDiario)
        {
            // Returns null when the record is missing. Otherwise its class is used to load every
            // active student, including those with no answers.
            var registo = GetRegistoDiario(idRegistoDiario);
            if (!registo.Ok) return null;
            var registoTurma = GetRegistoDiario(idRegistoDiario, registo.Value.IdTurma).Value;
            // Uses the questionnaire stored on the record. If it cannot be loaded, the sheet has
            // only the name column.
            var perguntas = QuestionarioService.GetQuestionarioById(registo.Value.IdQuestionario).Value?.Perguntas ?? new List<InovarDal.QuestionariosCommonObjects.QPergunta>();
            using (var livro = new XLWorkbook())
            {
                // The sheet is named after the record's day in yyyy-MM-dd form.
                var folha = livro.Worksheets.Add(registo.Value.Data.ToString("yyyy-MM-dd"));
                folha.Cell(1, 1).Value = "Aluno";
                // Descriptors fill row 1 from column 2. With three descriptors, for example, the
                // headers go in columns 2 to 4 after "Aluno".
                for (var c = 0; c < perguntas.Count; c++) folha.Cell(1, c + 2).Value = perguntas[c].Texto;
                var linha = 2;
                foreach (var aluno in registoTurma.Alunos)
                {
                    folha.Cell(linha, 1).Value = aluno.Nome;
                    // Each student's answer goes under the matching descriptor column. A missing
                    // answer leaves the cell without a value.
                    for (var c = 0; c < perguntas.Count; c++)
                        folha.Cell(linha, c + 2).Value = aluno.Respostas.FirstOrDefault(r => r.IdDescritor == perguntas[c].Id)?.Valor;
                    linha++;
                }
                folha.Row(1).Style.Font.Bold = true;
                using (var stream = new MemoryStream())
                {
                    // The workbook is written to memory and returned as bytes.
                    livro.SaveAs(stream);
                    return stream.ToArray();
                }
            }
        }
    }
}
