/*
 * Scores applications. GetQuestionarios lists an application's non-file answers, each scored by
 * its stored value or else by the option whose text matches. SavePontuacao lays the submitted
 * scores over that list, then writes every answer's score and their sum to the application in one
 * transaction and logs it. GetCandidaturasAvaliar ranks a year's applications by that sum.
 */
using Dapper;
using galnevex.Services.Candidaturas.Models;
using galnevex.Services.Models;
using galnevex.Services.Responses;
using InovarDal;
using System.Collections.Generic;
using System.Linq;

namespace galnevex.Services.Candidaturas.Services
{
    /// <summary>Scores the applications: each answer's points (its option's unless given), summed into the application's score.</summary>
    public static class CandidaturasPontuacaoService
    {
        public static Result<List<NamedItem<int>>> GetAnosLetivosDestino()
        {
            return GestaoService.GetAnosLetivosDestino(true);
        }

        /// <summary>The year's active applications, best score first.</summary>
        public static Result<List<CandidaturaResumo>> GetCandidaturasAvaliar(int anoLetivo)
        {
            var candidaturas = GestaoService.GetCandidaturas(anoLetivo, true).Value;
            // Unscored applications map to decimal.MinValue and so sink to the end; equal scores
            // go earliest created first.
            return Result<List<CandidaturaResumo>>.FromOk(candidaturas.OrderByDescending(c => c.Pontuacao ?? decimal.MinValue).ThenBy(c => c.DataCriacao).ToList());
        }

        /// <summary>The answers to score, with the points they have or their option gives.</summary>
        public static Result<List<QPontuacaoPergunta>> GetQuestionarios(int idCandidatura)
        {
            using (var db = Connections.Open("InovarGlobal"))
            {
                // Respostas yields pairs of form and answers; file answers are left out, as they
                // carry no value to score. When the form no longer has the question, its id stands
                // in for the text.
                return Result<List<QPontuacaoPergunta>>.FromOk(CandidaturaService.Respostas(db, idCandidatura).SelectMany(q => q.Item2.Where(r => !r.TemFicheiro).Select(r =>
                {
                    var pergunta = q.Item1.Perguntas.FirstOrDefault(p => p.Id == r.IdPergunta);
                    return new QPontuacaoPergunta
                    {
                        IdResposta = r.Id, Formulario = q.Item1.Titulo, Pergunta = pergunta?.Texto ?? r.IdPergunta, Resposta = r.Valor,
                        Pontuacao = r.Pontuacao ?? pergunta?.Opcoes.FirstOrDefault(o => o.Texto == r.Valor)?.Pontuacao
                    };
                })).ToList());
            }
        }

        public static Result<decimal> SavePontuacao(QPontuacaoCandidatura model, string user, string ip)
        {
            if (!CandidaturaService.GetSimplesById(model.IdCandidatura).Ok) return Result<decimal>.FromError("Candidatura não encontrada.");
            var pontuacoes = GetQuestionarios(model.IdCandidatura).Value;
            foreach (var p in pontuacoes)
                p.Pontuacao = model.Pontuacoes.FirstOrDefault(m => m.IdResposta == p.IdResposta)?.Pontuacao ?? p.Pontuacao;
            // Unscored answers count as 0: scores 3, null and 2.5 sum to 5.5.
            var total = pontuacoes.Sum(p => p.Pontuacao ?? 0);

            using (var db = Connections.Open("InovarGlobal"))
            using (var transaction = db.BeginTransaction())
            {
                // Dapper runs the update once per list item, so option-derived scores are written
                // to their answers too.
                db.Execute("UPDATE CandidaturaResposta SET Pontuacao = @Pontuacao WHERE Id = @IdResposta", pontuacoes, transaction);
                db.Execute("UPDATE Candidatura SET Pontuacao = @total WHERE Id = @IdCandidatura", new { total, model.IdCandidatura }, transaction);
                CandidaturasHistoricoService.Regista(db, transaction, model.IdCandidatura, user, $"Pontuação: {total}.");
                transaction.Commit();
            }
            return Result<decimal>.FromOk(total);
        }
    }
}
