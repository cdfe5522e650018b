/*
 * Handles the public side of applications. CriarCandidatura checks that the year is open and
 * validates the answers against the pre-registration form with its system questions. It reads the
 * system answers into the application's fields and refuses a tax number already used for an open
 * year. It then inserts the application, its answers and a history line in one transaction.
 * SaveRespostasSubFormulario does the same for a sub-form sent by a communication and marks it
 * answered; GetComprovativoCandidatura builds a PDF receipt.
 */
using Dapper;
using galnevex.Services.Candidaturas.Models;
using galnevex.Services.Responses;
using InovarDal;
using InovarDal.QuestionariosCommonObjects;
using InovarMais.Reporting.Utils;
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using Telerik.Reporting;

namespace galnevex.Services.Candidaturas.Services
{
    /// <summary>The public side: an application created from the pre-registration form, sub-forms answered, the receipt.</summary>
    public static class CriarCandidaturaService
    {
        /// <summary>False when another active application with the tax number is for a year open now.</summary>
        public static Result<bool> PodeCriarCandidatura(int nif, int idCandidatura)
        {
            // Only applications for the years CandidaturasConfigService opens today block a new
            // one. The given id is excluded, so 0 on creation excludes none and an application's
            // own id excludes itself.
            var anos = CandidaturasConfigService.AnosAbertos(DateTime.Today).Select(a => a.Fk_AnoLetivo).ToList();
            using (var db = Connections.Open("InovarGlobal"))
            {
                var existe = db.ExecuteScalar<int>("SELECT COUNT(*) FROM Candidatura WHERE NIF = @nif AND Id <> @idCandidatura AND Ativa = 1 AND AnoLetivoDestino IN @anos",
                    new { nif, idCandidatura, anos }) > 0;
                // A refusal carries false and the message, which CriarCandidatura returns as its
                // error.
                return existe ? new Result<bool>(false, "Já existe uma candidatura com este NIF.", false) : Result<bool>.FromOk(true);
            }
        }

        public static Result<int> CriarCandidatura(RespostasCandidatura dados)
        {
            if (dados == null) return Result<int>.FromError("Sem respostas.");
            // All over an empty list is true, so with no year open every application is refused.
            if (CandidaturasConfigService.AnosAbertos(DateTime.Today).All(a => a.Fk_AnoLetivo != dados.AnoLetivoDestino))
                return Result<int>.FromError("As candidaturas para esse ano letivo não estão abertas.");

            using (var db = Connections.Open("InovarGlobal"))
            {
                var questionario = FormulariosService.LerPreInscricao(db);
                if (questionario == null) return Result<int>.FromError("Não existe formulário de pré-inscrição.");
                // Adding the system questions makes name, tax number, birth date and e-mail
                // required even when the stored form lacks them.
                var erro = Validar(FormulariosService.ComPerguntasSistema(questionario), dados);
                if (erro != null) return Result<int>.FromError(erro);

                var campos = Campos(dados);
                // Campos reads the tax number as an int; a value that passed the decimal check but
                // is not an integer becomes 0.
                var pode = PodeCriarCandidatura(campos.NIF, 0);
                if (!pode.Value) return Result<int>.FromError(pode.Message);

                using (var transaction = db.BeginTransaction())
                {
                    // The insert and the id read run as one batch, so the id is that of this row;
                    // DataCriacao is the server's local time.
                    var id = db.ExecuteScalar<int>(@"INSERT INTO Candidatura (NIF, Nome, DataNascimento, Email, NIFEncarregado, AnoLetivoDestino, DataCriacao)
                        VALUES (@NIF, @Nome, @DataNascimento, @Email, @NIFEncarregado, @ano, @agora); SELECT last_insert_rowid()",
                        new { campos.NIF, campos.Nome, campos.DataNascimento, campos.Email, campos.NIFEncarregado, ano = dados.AnoLetivoDestino, agora = DateTime.Now }, transaction);
                    // Answers are stored against the pre-registration form's id. The history line
                    // has no user, since the applicant submits it.
                    GuardarRespostas(db, transaction, id, questionario.Id, dados);
                    CandidaturasHistoricoService.Regista(db, transaction, id, null, "Candidatura submetida.");
                    transaction.Commit();
                    return Result<int>.FromOk(id);
                }
            }
        }

        /// <summary>The answers to the sub-form a communication sent, once per applicant.</summary>
        public static Result SaveRespostasSubFormulario(RespostasCandidatura dados)
        {
            // A null data object or id passes 0 to the lookup, whose failure result is returned as
            // it is.
            var destino = FormulariosService.GetDadosParaResponderByComunicacao(dados?.IdComunicacao ?? 0);
            if (!destino.Ok) return destino;
            // Once Respondido is set, the sub-form cannot be answered again by that recipient.
            if (destino.Value.Respondido) return Result.FromError("O formulário já foi respondido.");
            var erro = Validar(destino.Value.Questionario.Perguntas, dados);
            if (erro != null) return Result.FromError(erro);

            using (var db = Connections.Open("InovarGlobal"))
            using (var transaction = db.BeginTransaction())
            {
                // The application and form come from the communication, not from ids in the
                // submitted data.
                GuardarRespostas(db, transaction, destino.Value.IdCandidatura, destino.Value.Questionario.Id, dados);
                // Marking the recipient answered in the same transaction means the flag and the
                // answers commit together.
                db.Execute("UPDATE CandidaturaComunicacaoDestinatario SET Respondido = 1 WHERE Id = @IdComunicacao", new { dados.IdComunicacao }, transaction);
                CandidaturasHistoricoService.Regista(db, transaction, destino.Value.IdCandidatura, null, "Respondeu ao formulário " + destino.Value.Questionario.Titulo + ".");
                transaction.Commit();
                return Result.FromOk();
            }
        }

        /// <summary>The receipt of an application as PDF: its data and the pre-registration answers.</summary>
        public static Result<byte[]> GetComprovativoCandidatura(int idCandidatura)
        {
            var candidatura = CandidaturaService.GetSimplesById(idCandidatura);
            if (!candidatura.Ok) return Result<byte[]>.FromError(candidatura.Message);
            var c = candidatura.Value;
            var report = new Report();
            // The report has three text boxes: the title with the application number, a line with
            // name, tax number, year and submission time, and the answers.
            report.Items.Add(new TextBox { Value = "Comprovativo da candidatura nº " + c.Id, FontSize = 14, Bold = true });
            report.Items.Add(new TextBox { Value = $"{c.Nome} (NIF {c.NIF}) - ano letivo {c.AnoLetivoDestino} - submetida em {c.DataCriacao:dd/MM/yyyy HH:mm}" });
            var respostas = CandidaturaService.GetQuestionariosComRespostasSimples(idCandidatura).Value;
            // One "question: value" line per answer.
            report.Items.Add(new TextBox { Value = string.Join(Environment.NewLine, respostas.Select(r => r.Pergunta + ": " + r.Valor)) });
            return Result<byte[]>.FromOk(report.ToPDF());
        }

        /// <summary>What the system questions answered.</summary>
        internal class CamposSistema
        {
            /// <summary>
            /// 0 when the answer is absent or not an integer.
            /// </summary>
            public int NIF { get; set; }
            public string Nome { get; set; }
            /// <summary>
            /// Null when the answer is absent or does not parse as a date.
            /// </summary>
            public DateTime? DataNascimento { get; set; }
            public string Email { get; set; }
            /// <summary>
            /// Kept as text; no parse is attempted.
            /// </summary>
            public string NIFEncarregado { get; set; }
        }

        internal static CamposSistema Campos(RespostasCandidatura dados)
        {
            // Finds the answer by question id and trims it; a missing answer or value gives null.
            Func<string, string> valor = id => dados.Respostas.FirstOrDefault(r => r.IdPergunta == id)?.Valor?.Trim();
            // The parse result is ignored, so a failed parse leaves 0.
            int.TryParse(valor("nif"), out var nif);
            return new CamposSistema
            {
                NIF = nif, Nome = valor("nome"), Email = valor("email"), NIFEncarregado = valor("nifencarregado"),
                DataNascimento = DateTime.TryParse(valor("datanascimento"), CultureInfo.InvariantCulture, DateTimeStyles.None, out var data) ? data : (DateTime?)null
            };
        }

        /// <summary>The first fault of the answers: a required one missing (a file may be one stored before), or a value its type does not take.</summary>
        internal static string Validar(IEnumerable<QPergunta> perguntas, RespostasCandidatura dados, ICollection<string> ficheirosGuardados = null)
        {
            // Questions are checked in order and the first fault is returned; null means every
            // question passed.
            foreach (var pergunta in perguntas)
            {
                if (pergunta.Tipo == "Ficheiro")
                {
                    // A required file is met by a submitted file with content for the question, or
                    // by the question's id in ficheirosGuardados when that list is given.
                    if (pergunta.Obrigatoria && !dados.Ficheiros.Any(f => f.IdPergunta == pergunta.Id && f.FileContent != null) && ficheirosGuardados?.Contains(pergunta.Id) != true)
                        return "Falta o ficheiro: " + pergunta.Texto;
                    continue;
                }
                var valor = dados.Respostas.FirstOrDefault(r => r.IdPergunta == pergunta.Id)?.Valor;
                // Blank and whitespace values count as missing; an optional blank answer skips the
                // type checks.
                if (string.IsNullOrWhiteSpace(valor))
                {
                    if (pergunta.Obrigatoria) return "Falta a resposta: " + pergunta.Texto;
                    continue;
                }
                // Numbers and dates use the invariant culture, so a point, not a comma, marks
                // decimals. An option must equal an option's text exactly, case included. Other
                // types accept any non-blank value.
                if ((pergunta.Tipo == "Numero" && !decimal.TryParse(valor, NumberStyles.Number, CultureInfo.InvariantCulture, out _))
                    || (pergunta.Tipo == "Data" && !DateTime.TryParse(valor, CultureInfo.InvariantCulture, DateTimeStyles.None, out _))
                    || (pergunta.Tipo == "Opcao" && pergunta.Opcoes.All(o => o.Texto != valor)))
                    return "Resposta inválida: " + pergunta.Texto;
            }
            return null;
        }

        /// <summary>
        /// Replaces the form's answers, an unchanged one with its points; a file answer is replaced
        /// only when a new file comes.
        /// </summary>
        internal static void GuardarRespostas(IDbConnection db, IDbTransaction transaction, int idCandidatura, int idFormulario, RespostasCandidatura dados)
        {
            // Non-file answers already stored for this form are read first, inside the
            // transaction, so their scores can carry over.
            var anteriores = db.Query<(string IdPergunta, string Valor, decimal? Pontuacao)>(
                "SELECT IdPergunta, Valor, Pontuacao FROM CandidaturaResposta WHERE Fk_Candidatura = @idCandidatura AND Fk_Formulario = @idFormulario AND Ficheiro IS NULL",
                new { idCandidatura, idFormulario }, transaction).ToList();
            // They are then deleted, so the submitted answers replace them entirely; an answer
            // left out is gone.
            db.Execute("DELETE FROM CandidaturaResposta WHERE Fk_Candidatura = @idCandidatura AND Fk_Formulario = @idFormulario AND Ficheiro IS NULL",
                new { idCandidatura, idFormulario }, transaction);
            // Dapper runs the insert once per answer. An answer with the same question and value
            // as a stored one keeps its score; otherwise the default tuple gives a null score.
            // Stored ("q1", "Sim", 2) with "Sim" sent keeps 2, and with "Não" sent gets null.
            db.Execute("INSERT INTO CandidaturaResposta (Fk_Candidatura, Fk_Formulario, IdPergunta, Valor, Pontuacao) VALUES (@idCandidatura, @idFormulario, @IdPergunta, @Valor, @Pontuacao)",
                dados.Respostas.Select(r => new { idCandidatura, idFormulario, r.IdPergunta, r.Valor,
                    anteriores.FirstOrDefault(a => a.IdPergunta == r.IdPergunta && a.Valor == r.Valor).Pontuacao }), transaction);
            // Files without content are skipped, so a stored file answer stays unless a new file
            // comes for that question.
            foreach (var ficheiro in dados.Ficheiros.Where(f => f.FileContent != null))
            {
                var linha = new { idCandidatura, idFormulario, ficheiro.IdPergunta, ficheiro.NomeFicheiro, ficheiro.FileContent };
                // Removes any stored answer to that question before inserting the new file, whose
                // name is also written to Valor.
                db.Execute("DELETE FROM CandidaturaResposta WHERE Fk_Candidatura = @idCandidatura AND Fk_Formulario = @idFormulario AND IdPergunta = @IdPergunta", linha, transaction);
                db.Execute(@"INSERT INTO CandidaturaResposta (Fk_Candidatura, Fk_Formulario, IdPergunta, Valor, NomeFicheiro, Ficheiro)
                    VALUES (@idCandidatura, @idFormulario, @IdPergunta, @NomeFicheiro, @NomeFicheiro, @FileContent)", linha, transaction);
            }
        }
    }
}
