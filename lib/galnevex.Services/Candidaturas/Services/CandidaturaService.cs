/*
 * Reads and changes applications in the InovarGlobal database through Dapper. Most single-field
 * changes go through Altera. It runs the update inside a transaction, limits it to an active row
 * and writes a history entry before committing, so a change and its record are saved together or
 * not at all. GetSimplesById is the existence check used before notes, answers and student
 * creation. Respostas groups an application's stored answers by form and pairs each group with its
 * form, and the structured view, the flat list and the workbook are all built from it.
 */
using ClosedXML.Excel;
using Dapper;
using galnevex.Services.Candidaturas.Models;
using galnevex.Services.Responses;
using InovarDal;
using InovarServices.DALDTOs;
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;

namespace galnevex.Services.Candidaturas.Services
{
    /// <summary>An application as the staff manage it: state, validation, grade, notes, answers and files, the student created from it.</summary>
    public static class CandidaturaService
    {
        /// <summary>
        /// Shared column list for CandidaturaResumo reads. The analysis and communication services
        /// put it into their own queries too, so every column named here must exist on Candidatura
        /// and map onto that model.
        /// </summary>
        internal const string Colunas = "Id, NIF, Nome, Email, AnoLetivoDestino, Estado, Validada, Nota, Pontuacao, DataCriacao, DataPreInscricao, NumeroRecibo, Fk_Aluno, Ativa";

        /// <summary>The student with that tax number; an error when there is none.</summary>
        public static Result<DTOAlunoIdentSimples> GetAlunoComNIF(string nif)
        {
            // Blank or whitespace-only input is rejected before any query. Otherwise the trimmed
            // value is matched, so " 123 " looks up "123".
            if (string.IsNullOrWhiteSpace(nif))
            {
                return Result<DTOAlunoIdentSimples>.FromError("NIF inválido.");
            }

            using (var db = Connections.Open("InovarGlobal"))
            {
                // The alias gives the key column the name the DTO uses. If several students share
                // the number, only the first row returned is kept.
                var aluno = db.Query<DTOAlunoIdentSimples>("SELECT Pk_Aluno AS PK_Aluno, Processo, Nome, NIF FROM Aluno WHERE NIF = @nif",
                    new { nif = nif.Trim() }).FirstOrDefault();
                return aluno == null ? Result<DTOAlunoIdentSimples>.FromError("Aluno não encontrado.") : Result<DTOAlunoIdentSimples>.FromOk(aluno);
            }
        }

        public static Result<CandidaturaResumo> GetSimplesById(int id)
        {
            using (var db = Connections.Open("InovarGlobal"))
            {
                // Inactive applications are reported as not found, so deleted applications fail
                // every caller that checks existence through this method.
                var candidatura = db.Query<CandidaturaResumo>("SELECT " + Colunas + " FROM Candidatura WHERE Id = @id AND Ativa = 1", new { id }).FirstOrDefault();
                return candidatura == null ? Result<CandidaturaResumo>.FromError("Candidatura não encontrada.") : Result<CandidaturaResumo>.FromOk(candidatura);
            }
        }

        /// <summary>Runs an update of an active application and records it in its history.</summary>
        static Result Altera(int idCandidatura, string user, string sql, object param, string descricao)
        {
            using (var db = Connections.Open("InovarGlobal"))
            using (var transaction = db.BeginTransaction())
            {
                // The WHERE clause is appended here, so callers pass only the UPDATE ... SET part
                // and a parameter object that carries the application id. Zero affected rows means
                // the id is missing or the application is inactive. Returning before Commit leaves
                // the transaction uncommitted, so no history entry is kept.
                if (db.Execute(sql + " WHERE Id = @idCandidatura AND Ativa = 1", param, transaction) == 0)
                    return Result.FromError("Candidatura não encontrada.");
                // The history entry uses the same connection and transaction, so it is committed
                // only together with the change.
                CandidaturasHistoricoService.Regista(db, transaction, idCandidatura, user, descricao);
                transaction.Commit();
                return Result.FromOk();
            }
        }

        public static Result AlterarEstado(AlterarEstadoModel model, string user, string ip, int userId)
        {
            // The estado is stored as its integer value but described by name. With a reason, the
            // entry reads "Estado: <name>. <reason>"; without one, it ends at "Estado: <name>.".
            return Altera(model.IdCandidatura, user, "UPDATE Candidatura SET Estado = @estado", new { model.IdCandidatura, estado = (int)model.Estado },
                "Estado: " + model.Estado + (string.IsNullOrWhiteSpace(model.Motivo) ? "." : ". " + model.Motivo));
        }

        public static Result UpdateDataPreInscricao(AlterarDataPreInscricaoModel model, string user, string ip, int userId)
        {
            // The whole model is the parameter object, so its Data and IdCandidatura fill the
            // statement. A null Data clears the date and is recorded as "sem data".
            return Altera(model.IdCandidatura, user, "UPDATE Candidatura SET DataPreInscricao = @Data", model,
                "Data da pré-inscrição: " + (model.Data?.ToString("dd/MM/yyyy") ?? "sem data") + ".");
        }

        public static Result UpdateNota(CandidaturaNotaModel model, string user, string ip, int userId)
        {
            // A null Nota clears the grade and is recorded as "sem nota".
            return Altera(model.IdCandidatura, user, "UPDATE Candidatura SET Nota = @Nota", model, "Nota: " + (model.Nota?.ToString() ?? "sem nota") + ".");
        }

        public static Result UpdateValidacao(AlterarValidacaoModel model, string user, string ip, int userId)
        {
            return Altera(model.IdCandidatura, user, "UPDATE Candidatura SET Validada = @Validada", model, model.Validada ? "Validada." : "Validação retirada.");
        }

        public static Result DeleteCandidatura(int id, string user, string ip, int userId)
        {
            // Deletion only sets Ativa to 0. After that, Altera and GetSimplesById treat the
            // application as not found, so a second delete returns the not-found error.
            return Altera(id, user, "UPDATE Candidatura SET Ativa = 0", new { idCandidatura = id }, "Candidatura apagada.");
        }

        /// <summary>Creates the student's identity record from the application (or joins the student with its tax number).</summary>
        public static Result<int> ConverterParaIdent(CriarIdentModel model, string user, string ip, int userId)
        {
            var candidatura = GetSimplesById(model.IdCandidatura);
            if (!candidatura.Ok) return Result<int>.FromError(candidatura.Message);
            // Stops when the application is missing, inactive or already linked to a student, so
            // calling again does not create a second link.
            if (candidatura.Value.Fk_Aluno != null) return Result<int>.FromError("A candidatura já tem aluno.");

            using (var db = Connections.Open("InovarGlobal"))
            using (var transaction = db.BeginTransaction())
            {
                var nif = candidatura.Value.NIF.ToString();
                // A student with the same NIF is reused. Only when that lookup gives null is a new
                // student inserted, copying name, birth date and e-mail from the application. Its
                // process number is the highest plus one (457 gives 458; an empty table gives 1),
                // and last_insert_rowid returns its key.
                var idAluno = db.ExecuteScalar<int?>("SELECT Pk_Aluno FROM Aluno WHERE NIF = @nif", new { nif }, transaction)
                    ?? db.ExecuteScalar<int>(@"INSERT INTO Aluno (Nome, Processo, NIF, DataNascimento, EmailEE)
                        SELECT Nome, (SELECT IFNULL(MAX(Processo), 0) + 1 FROM Aluno), @nif, DataNascimento, Email FROM Candidatura WHERE Id = @Id;
                        SELECT last_insert_rowid()", new { nif, candidatura.Value.Id }, transaction);
                // The link and the history entry share the transaction with the insert, so a
                // failure before Commit undoes all three.
                db.Execute("UPDATE Candidatura SET Fk_Aluno = @idAluno WHERE Id = @Id", new { idAluno, candidatura.Value.Id }, transaction);
                CandidaturasHistoricoService.Regista(db, transaction, model.IdCandidatura, user, "Ficha do aluno criada.");
                transaction.Commit();
                // Returns the student's key, whether it was found or just created.
                return Result<int>.FromOk(idAluno);
            }
        }

        public static Result<List<CandidaturaObsModel>> GetObservacoes(int idCandidatura, string user)
        {
            using (var db = Connections.Open("InovarGlobal"))
            {
                // Propria compares each note's author with the caller in SQL, so every row says
                // whether the current user wrote it. Notes come oldest first.
                return Result<List<CandidaturaObsModel>>.FromOk(db.Query<CandidaturaObsModel>(@"SELECT Id, Fk_Candidatura AS IdCandidatura, Texto, Utilizador, Data, Utilizador = @user AS Propria
                    FROM CandidaturaObservacao WHERE Fk_Candidatura = @idCandidatura ORDER BY Data", new { idCandidatura, user }).ToList());
            }
        }

        /// <summary>Adds a note, or edits one of the user's own.</summary>
        public static Result UpdateObs(CandidaturaObsModel model, string user, string ip, int userId)
        {
            // Notes can be added or edited only on an active application.
            if (!GetSimplesById(model.IdCandidatura).Ok) return Result.FromError("Candidatura não encontrada.");
            using (var db = Connections.Open("InovarGlobal"))
            {
                var param = new { model.Id, model.IdCandidatura, model.Texto, user, data = DateTime.Now };
                // Id 0 adds a note. Any other id updates only a row of this application written by
                // this user, so zero affected rows means another user's note or a wrong id.
                // Editing also replaces the stored time with the current local time.
                if (model.Id == 0)
                    db.Execute("INSERT INTO CandidaturaObservacao (Fk_Candidatura, Utilizador, Data, Texto) VALUES (@IdCandidatura, @user, @data, @Texto)", param);
                else if (db.Execute("UPDATE CandidaturaObservacao SET Texto = @Texto, Data = @data WHERE Id = @Id AND Fk_Candidatura = @IdCandidatura AND Utilizador = @user", param) == 0)
                    return Result.FromError("Só pode alterar as suas observações.");
                return Result.FromOk();
            }
        }

        /// <summary>Replaces the answers to a form of the application (the pre-registration one when none is named).</summary>
        public static Result EditarRespostasCandidatura(RespostasCandidatura dados, string user, string ip)
        {
            // A null model is looked up as id 0, and a failed lookup is returned as it is.
            var candidatura = GetSimplesById(dados?.IdCandidatura ?? 0);
            if (!candidatura.Ok) return candidatura;
            using (var db = Connections.Open("InovarGlobal"))
            {
                // A positive form id loads that form; otherwise the pre-registration form is used.
                var questionario = dados.IdFormulario > 0 ? FormulariosService.Ler(db, dados.IdFormulario, true) : FormulariosService.LerPreInscricao(db);
                if (questionario == null) return Result.FromError("Formulário não encontrado.");
                // The pre-registration form is checked with the system questions added, because
                // its answers also fill the application's own columns further down.
                var perguntas = questionario.PreInscricao ? FormulariosService.ComPerguntasSistema(questionario) : questionario.Perguntas;
                // The ids of questions that already have a stored file for this application and
                // form are given to the validator along with the new answers.
                var guardados = db.Query<string>("SELECT IdPergunta FROM CandidaturaResposta WHERE Fk_Candidatura = @IdCandidatura AND Fk_Formulario = @Id AND Ficheiro IS NOT NULL",
                    new { dados.IdCandidatura, questionario.Id }).ToList();
                var erro = CriarCandidaturaService.Validar(perguntas, dados, guardados);
                if (erro != null) return Result.FromError(erro);
                var campos = CriarCandidaturaService.Campos(dados);
                // On the pre-registration form, the new NIF must not belong to another active
                // application for the same target year. The application being edited is excluded
                // by Id <> @id.
                if (questionario.PreInscricao && db.ExecuteScalar<int>("SELECT COUNT(*) FROM Candidatura WHERE NIF = @NIF AND Id <> @id AND Ativa = 1 AND AnoLetivoDestino = @ano",
                    new { campos.NIF, id = dados.IdCandidatura, ano = candidatura.Value.AnoLetivoDestino }) > 0)
                    return Result.FromError("Já existe uma candidatura com este NIF.");

                // The answers, the copied identity fields and the history entry are committed
                // together.
                using (var transaction = db.BeginTransaction())
                {
                    CriarCandidaturaService.GuardarRespostas(db, transaction, dados.IdCandidatura, questionario.Id, dados);
                    // Only the pre-registration form rewrites the application's NIF, name, birth
                    // date, e-mail and guardian NIF from the answers.
                    if (questionario.PreInscricao)
                        db.Execute("UPDATE Candidatura SET NIF = @NIF, Nome = @Nome, DataNascimento = @DataNascimento, Email = @Email, NIFEncarregado = @NIFEncarregado WHERE Id = @id",
                            new { campos.NIF, campos.Nome, campos.DataNascimento, campos.Email, campos.NIFEncarregado, id = dados.IdCandidatura }, transaction);
                    CandidaturasHistoricoService.Regista(db, transaction, dados.IdCandidatura, user, "Respostas do formulário " + questionario.Titulo + " alteradas.");
                    transaction.Commit();
                    return Result.FromOk();
                }
            }
        }

        /// <summary>
        /// One stored answer row. TemFicheiro is computed in SQL, so listing answers does not read
        /// the file bytes.
        /// </summary>
        internal class LinhaResposta
        {
            public int Id { get; set; }
            public int Fk_Formulario { get; set; }
            public string IdPergunta { get; set; }
            public string Valor { get; set; }
            public string NomeFicheiro { get; set; }
            public bool TemFicheiro { get; set; }
            public decimal? Pontuacao { get; set; }
        }

        /// <summary>The forms an application answered, each with its questions (system ones too) and the answers.</summary>
        internal static List<Tuple<Questionario, List<LinhaResposta>>> Respostas(IDbConnection db, int idCandidatura)
        {
            // Rows are ordered by form and then id, so each group keeps the answers' stored order.
            // Each form is loaded once for its group.
            return db.Query<LinhaResposta>(@"SELECT Id, Fk_Formulario, IdPergunta, Valor, NomeFicheiro, Ficheiro IS NOT NULL AS TemFicheiro, Pontuacao
                    FROM CandidaturaResposta WHERE Fk_Candidatura = @idCandidatura ORDER BY Fk_Formulario, Id", new { idCandidatura })
                .GroupBy(r => r.Fk_Formulario)
                .Select(g =>
                {
                    // A form that cannot be read becomes an empty one carrying only its id, so its
                    // answers are still returned.
                    var questionario = FormulariosService.Ler(db, g.Key, true) ?? new Questionario { Id = g.Key };
                    if (questionario.PreInscricao)
                        questionario.Perguntas = FormulariosService.ComPerguntasSistema(questionario);
                    return Tuple.Create(questionario, g.ToList());
                }).ToList();
        }

        public static Result<List<QuestionarioComRespostas>> GetQuestionariosComRespostas(int idCandidatura)
        {
            using (var db = Connections.Open("InovarGlobal"))
            {
                // Answers with a file are returned only as file entries with id and name; the
                // other answers carry their value.
                return Result<List<QuestionarioComRespostas>>.FromOk(Respostas(db, idCandidatura).Select(q => new QuestionarioComRespostas
                {
                    Questionario = q.Item1,
                    Respostas = q.Item2.Where(r => !r.TemFicheiro).Select(r => new RespostaPergunta { Id = r.Id, IdPergunta = r.IdPergunta, Valor = r.Valor }).ToList(),
                    Ficheiros = q.Item2.Where(r => r.TemFicheiro).Select(r => new RespostaFicheiroGuardado { Id = r.Id, IdPergunta = r.IdPergunta, NomeFicheiro = r.NomeFicheiro }).ToList()
                }).ToList());
            }
        }

        public static Result<List<RespostaSimples>> GetQuestionariosComRespostasSimples(int idCandidatura)
        {
            using (var db = Connections.Open("InovarGlobal"))
            {
                // Flattens all forms into title, question text and value. When a question is not
                // in its form, its id is shown instead of the text.
                return Result<List<RespostaSimples>>.FromOk(Respostas(db, idCandidatura).SelectMany(q => q.Item2.Select(r => new RespostaSimples
                {
                    Formulario = q.Item1.Titulo,
                    Pergunta = q.Item1.Perguntas.FirstOrDefault(p => p.Id == r.IdPergunta)?.Texto ?? r.IdPergunta,
                    Valor = r.Valor
                })).ToList());
            }
        }

        public static Result<byte[]> GetFileResposta(int idCandidatura, int idFile)
        {
            using (var db = Connections.Open("InovarGlobal"))
            {
                // Both the answer id and the application id must match, so an answer id belonging
                // to another application gets the not-found error.
                var ficheiro = db.ExecuteScalar<byte[]>("SELECT Ficheiro FROM CandidaturaResposta WHERE Id = @idFile AND Fk_Candidatura = @idCandidatura", new { idCandidatura, idFile });
                return ficheiro == null ? Result<byte[]>.FromError("Ficheiro não encontrado.") : Result<byte[]>.FromOk(ficheiro);
            }
        }

        /// <summary>The other active applications of the same guardian (by their tax number).</summary>
        public static Result<List<CandidaturaResumo>> GetIrmaosPreInscritos(int idCandidatura)
        {
            using (var db = Connections.Open("InovarGlobal"))
            {
                // Siblings are matched by the guardian's NIF. The IFNULL check stops applications
                // with a missing or empty guardian number from matching each other, and the
                // current application is excluded.
                return Result<List<CandidaturaResumo>>.FromOk(db.Query<CandidaturaResumo>("SELECT " + Colunas + @" FROM Candidatura c WHERE Ativa = 1 AND Id <> @idCandidatura
                    AND IFNULL(NIFEncarregado, '') <> '' AND NIFEncarregado = (SELECT NIFEncarregado FROM Candidatura WHERE Id = @idCandidatura) ORDER BY Nome",
                    new { idCandidatura }).ToList());
            }
        }

        /// <summary>The year's active applications as a workbook: their data and the pre-registration answers (and the sub-forms', when asked).</summary>
        public static Result<byte[]> GetExcel(int anoLetivo, bool incluirSubForm = false)
        {
            var candidaturas = GestaoService.GetCandidaturas(anoLetivo, true).Value;
            using (var db = Connections.Open("InovarGlobal"))
            using (var livro = new XLWorkbook())
            {
                // Applications fill rows from 2 onward. Row 1 is written at the end, because
                // answer columns are found while the rows are filled.
                var folha = livro.Worksheets.Add("Candidaturas " + anoLetivo);
                var cabecalho = new List<string> { "Nº", "Nome", "NIF", "Email", "Estado", "Validada", "Nota", "Pontuação", "Data", "Data da pré-inscrição" };
                // Maps each answer column title to its 1-based column number. The ten fixed
                // columns take 1 to 10.
                var colunas = new Dictionary<string, int>();
                var linha = 2;
                foreach (var c in candidaturas)
                {
                    var valores = new object[] { c.Id, c.Nome, c.NIF, c.Email, c.Estado.ToString(), c.Validada ? "Sim" : "Não", c.Nota, c.Pontuacao, c.DataCriacao, c.DataPreInscricao };
                    for (var i = 0; i < valores.Length; i++) folha.Cell(linha, i + 1).Value = XLCellValue.FromObject(valores[i]);
                    // Answers from sub-forms are added only when incluirSubForm is set.
                    foreach (var q in Respostas(db, c.Id).Where(q => incluirSubForm || q.Item1.PreInscricao))
                        foreach (var r in q.Item2)
                        {
                            // Pre-registration questions use the question text alone, while others
                            // get the form title as a prefix, as in "Saúde - Alergias". The same
                            // question in two forms therefore gets two columns.
                            var titulo = (q.Item1.PreInscricao ? "" : q.Item1.Titulo + " - ") + (q.Item1.Perguntas.FirstOrDefault(p => p.Id == r.IdPergunta)?.Texto ?? r.IdPergunta);
                            // A new title is appended to the header and takes the next column, so
                            // the first one found goes to column 11.
                            if (!colunas.ContainsKey(titulo)) { cabecalho.Add(titulo); colunas[titulo] = cabecalho.Count; }
                            folha.Cell(linha, colunas[titulo]).Value = r.Valor;
                        }
                    linha++;
                }
                // The header is written now that every title is known.
                for (var i = 0; i < cabecalho.Count; i++) folha.Cell(1, i + 1).Value = cabecalho[i];
                folha.Row(1).Style.Font.Bold = true;
                using (var stream = new MemoryStream())
                {
                    livro.SaveAs(stream);
                    return Result<byte[]>.FromOk(stream.ToArray());
                }
            }
        }
    }
}
