/*
 * Bills a pre-registration once. It checks that the application exists, has no receipt yet and
 * that its target year charges a positive amount. Then, in one transaction, it gives the
 * application the next receipt number, stamps the payment time and records the event in its
 * history. The result is the new receipt number.
 */
using Dapper;
using galnevex.Services.Responses;
using InovarDal;
using System;
using System.Linq;

namespace galnevex.Services.Candidaturas.Services
{
    /// <summary>Bills a pre-registration: the next receipt number, once.</summary>
    public static class CandidaturasFaturacaoService
    {
        public static Result<int> FaturarPreInscricao(int idPreInscricao, string user, string ip)
        {
            var candidatura = CandidaturaService.GetSimplesById(idPreInscricao);
            if (!candidatura.Ok) return Result<int>.FromError(candidatura.Message);
            // A non-null receipt number marks an application already billed, so a second call
            // fails here and takes no new number.
            if (candidatura.Value.NumeroRecibo != null) return Result<int>.FromError("A pré-inscrição já foi faturada.");
            var valor = CandidaturasConfigService.ValorPreInscricao(candidatura.Value.AnoLetivoDestino);
            if (valor <= 0) return Result<int>.FromError("A pré-inscrição deste ano letivo não é paga.");

            using (var db = Connections.Open("InovarGlobal"))
            using (var transaction = db.BeginTransaction())
            {
                // Receipt numbers continue from the highest in the table; with none yet, IFNULL
                // gives 0, so the first is 1.
                var numero = db.ExecuteScalar<int>("SELECT IFNULL(MAX(NumeroRecibo), 0) + 1 FROM Candidatura", transaction: transaction);
                db.Execute("UPDATE Candidatura SET NumeroRecibo = @numero, DataPagamento = @agora WHERE Id = @idPreInscricao",
                    new { numero, agora = DateTime.Now, idPreInscricao }, transaction);
                // The history line shares the transaction, so it commits together with the receipt
                // number.
                CandidaturasHistoricoService.Regista(db, transaction, idPreInscricao, user, $"Faturada: recibo nº {numero} de {valor:0.00} €.");
                transaction.Commit();
                return Result<int>.FromOk(numero);
            }
        }
    }
}
