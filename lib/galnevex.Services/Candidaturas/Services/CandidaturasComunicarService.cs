/*
 * Sends e-mails to applicants through EmailService. Comunicar checks the message and the
 * selection, then records the message and one recipient row per application. It then sends each
 * e-mail, stores whether it went out and writes a history entry; a simulation stops before
 * anything is recorded. The payment reminder checks the receipt and the year's fee from the
 * configuration service. Envia handles sending for both paths and turns a blank or invalid
 * address, or a caught send error, into false.
 */
using Dapper;
using galnevex.Services.Candidaturas.Models;
using galnevex.Services.Responses;
using InovarDal;
using InovarServices.GLOBAL_;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Mail;

namespace galnevex.Services.Candidaturas.Services
{
    /// <summary>E-mails to applicants: a message recorded with each recipient's state, and the payment reminder.</summary>
    public static class CandidaturasComunicarService
    {
        /// <summary>Records the message and sends it to each application's address; a simulation only counts the recipients.</summary>
        public static Result<int> Comunicar(CandidaturaComunicarModel model, string baseUrl, bool simulacao, string user, string ip)
        {
            // Subject and body are required, and a null model fails here too.
            if (string.IsNullOrWhiteSpace(model?.Assunto) || string.IsNullOrWhiteSpace(model.Corpo)) return Result<int>.FromError("Indique o assunto e a mensagem.");
            using (var db = Connections.Open("InovarGlobal"))
            {
                // Only active applications among the chosen ids are kept; unknown or deleted ids
                // are dropped without an error.
                var candidaturas = db.Query<CandidaturaResumo>("SELECT " + CandidaturaService.Colunas + " FROM Candidatura WHERE Id IN @ids AND Ativa = 1",
                    new { ids = model.IdsCandidaturas }).ToList();
                if (!candidaturas.Any()) return Result<int>.FromError("Escolha as candidaturas.");
                // A linked form is optional, but when one is given it must exist.
                if (model.IdFormulario != null && FormulariosService.Ler(db, model.IdFormulario.Value) == null) return Result<int>.FromError("Formulário não encontrado.");
                // A simulation returns how many applications would be written to and records
                // nothing.
                if (simulacao) return Result<int>.FromOk(candidaturas.Count);

                // last_insert_rowid returns the new message's id, which the recipient rows
                // reference.
                var id = db.ExecuteScalar<int>(@"INSERT INTO CandidaturaComunicacao (Data, Assunto, Corpo, Fk_Formulario, Utilizador)
                    VALUES (@agora, @Assunto, @Corpo, @IdFormulario, @user); SELECT last_insert_rowid()", new { agora = DateTime.Now, model.Assunto, model.Corpo, model.IdFormulario, user });
                // The address is copied into the recipient row when the message is recorded.
                foreach (var c in candidaturas)
                    db.Execute("INSERT INTO CandidaturaComunicacaoDestinatario (Fk_Comunicacao, Fk_Candidatura, Email) VALUES (@id, @Id2, @Email)", new { id, Id2 = c.Id, c.Email });

                // Recipient rows are read back to get their own ids, which go into each reply
                // link.
                foreach (var destino in db.Query<(int Id, int IdCandidatura, string Email)>("SELECT Id, Fk_Candidatura, Email FROM CandidaturaComunicacaoDestinatario WHERE Fk_Comunicacao = @id", new { id }).ToList())
                {
                    var candidatura = candidaturas.First(c => c.Id == destino.IdCandidatura);
                    // {Nome} and {Link} are replaced for each recipient. A trailing slash on
                    // baseUrl is trimmed so the path joins with one slash, and recipient 7 gets
                    // ".../candidaturas/responder/7".
                    var corpo = model.Corpo.Replace("{Nome}", candidatura.Nome).Replace("{Link}", baseUrl?.TrimEnd('/') + "/candidaturas/responder/" + destino.Id);
                    // State 1 marks an e-mail that was sent and state 2 one that failed.
                    db.Execute("UPDATE CandidaturaComunicacaoDestinatario SET Estado = @estado WHERE Id = @Id",
                        new { estado = Envia(destino.Email, model.Assunto, corpo) ? 1 : 2, destino.Id });
                    // History is written without a transaction, once per recipient, whether or not
                    // the send succeeded.
                    CandidaturasHistoricoService.Regista(db, null, destino.IdCandidatura, user, "Comunicação: " + model.Assunto);
                }
                // Unlike the simulation, a real send returns the new message's id rather than a
                // count.
                return Result<int>.FromOk(id);
            }
        }

        /// <summary>How many of the communication's e-mails are still to send; null when none.</summary>
        public static Result<int?> GetEstadoComunicacao(int id)
        {
            using (var db = Connections.Open("InovarGlobal"))
            {
                // Counts the recipients still in state 0 and turns zero into null.
                var porEnviar = db.ExecuteScalar<int>("SELECT COUNT(*) FROM CandidaturaComunicacaoDestinatario WHERE Fk_Comunicacao = @id AND Estado = 0", new { id });
                return Result<int?>.FromOk(porEnviar == 0 ? (int?)null : porEnviar);
            }
        }

        /// <summary>The chosen applications whose e-mail address is not valid.</summary>
        public static Result<List<CandidaturaResumo>> ValidarEmail(CandidaturaValidarEmailModel model)
        {
            using (var db = Connections.Open("InovarGlobal"))
            {
                // Addresses are checked with the same rule that Envia uses before sending.
                var invalidas = db.Query<CandidaturaResumo>("SELECT " + CandidaturaService.Colunas + " FROM Candidatura WHERE Id IN @ids AND Ativa = 1", new { ids = model.IdsCandidaturas })
                    .Where(c => string.IsNullOrWhiteSpace(c.Email) || !EmailService.EEmailValido(c.Email, true)).ToList();
                // The result is Ok only when every chosen application has a valid address; the
                // failing applications are returned in both cases.
                return new Result<List<CandidaturaResumo>>(!invalidas.Any(), invalidas.Any() ? "Há candidaturas sem email válido." : null, invalidas);
            }
        }

        /// <summary>Sends the guardian the pre-registration fee again, while it is unpaid.</summary>
        public static Result TryResendEmailPagamento(int id)
        {
            var candidatura = CandidaturaService.GetSimplesById(id);
            if (!candidatura.Ok) return candidatura;
            var c = candidatura.Value;
            // The fee comes from the target year's configuration. An unconfigured year gives 0,
            // which counts as nothing to pay.
            var valor = CandidaturasConfigService.ValorPreInscricao(c.AnoLetivoDestino);
            if (c.NumeroRecibo != null || valor <= 0) return Result.FromError("A pré-inscrição não tem pagamento pendente.");
            // The amount is formatted with two decimals, so a fee of 25 appears as 25.00 or 25,00
            // depending on the current culture.
            if (!Envia(c.Email, "Pagamento da pré-inscrição", $"A pré-inscrição nº {c.Id} de {c.Nome} para {c.AnoLetivoDestino} tem o pagamento de {valor:0.00} € pendente."))
                return Result.FromError("Não foi possível enviar o email.");
            using (var db = Connections.Open("InovarGlobal"))
            {
                // History is recorded only after a successful send, with no user.
                CandidaturasHistoricoService.Regista(db, null, id, null, "Email de pagamento reenviado.");
            }
            return Result.FromOk();
        }

        /// <summary>
        /// Returns false instead of throwing for a blank or invalid address and for SMTP or
        /// invalid-operation errors. Other exceptions still propagate.
        /// </summary>
        static bool Envia(string email, string assunto, string corpo)
        {
            if (string.IsNullOrWhiteSpace(email) || !EmailService.EEmailValido(email, true)) return false;
            try
            {
                EmailService.Envia(new MailMessage { To = { email }, Subject = assunto, Body = corpo });
                return true;
            }
            catch (Exception ex) when (ex is SmtpException || ex is InvalidOperationException)
            {
                return false;
            }
        }
    }
}
