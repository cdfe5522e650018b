/*
 * Reads the communications sent to applicants. A summary query joins each communication to its
 * recipients and counts them as sent, failed and answered. The search adds optional filters to
 * that query, and the unfiltered list is a search with an empty filter. A separate query lists the
 * recipients still owing an answer to a form.
 */
using Dapper;
using galnevex.Services.Candidaturas.Models;
using galnevex.Services.Responses;
using InovarDal;
using System.Collections.Generic;
using System.Linq;

namespace galnevex.Services.Candidaturas.Services
{
    /// <summary>The communications sent to applicants, with their recipients' states and answers.</summary>
    public static class ComunicacoesService
    {
        /// <summary>
        /// Each comparison is 1 when true, so SUM counts the recipients in that state. The inner
        /// join leaves out communications with no recipients.
        /// </summary>
        const string Resumo = @"SELECT m.Id, m.Data, m.Assunto, m.Utilizador, COUNT(d.Id) AS Destinatarios,
            SUM(d.Estado = 1) AS Enviados, SUM(d.Estado = 2) AS Erros, SUM(d.Respondido) AS Respondidos
            FROM CandidaturaComunicacao m JOIN CandidaturaComunicacaoDestinatario d ON d.Fk_Comunicacao = m.Id ";

        public static Result<List<ComunicacaoResumo>> GetComunicacoes()
        {
            return ComunicacoesPesquisa(new ComunicacaoPesquisa());
        }

        public static Result<List<ComunicacaoResumo>> ComunicacoesPesquisa(ComunicacaoPesquisa filtros)
        {
            using (var db = Connections.Open("InovarGlobal"))
            {
                // Each filter is skipped when its parameter is null. The end date becomes the next
                // midnight with a strict less-than, so an end of 10 March takes everything sent
                // that day. The text is trimmed and wrapped in % for a substring match on subject
                // or body. The application filter keeps communications that list it among the
                // recipients, while the counts still cover all recipients.
                return Result<List<ComunicacaoResumo>>.FromOk(db.Query<ComunicacaoResumo>(Resumo + @"WHERE (@DataInicio IS NULL OR m.Data >= @DataInicio)
                    AND (@fim IS NULL OR m.Data < @fim) AND (@texto IS NULL OR m.Assunto LIKE @texto OR m.Corpo LIKE @texto)
                    AND (@IdCandidatura IS NULL OR m.Id IN (SELECT Fk_Comunicacao FROM CandidaturaComunicacaoDestinatario WHERE Fk_Candidatura = @IdCandidatura))
                    GROUP BY m.Id ORDER BY m.Data DESC",
                    new { filtros.DataInicio, fim = filtros.DataFim?.Date.AddDays(1), texto = string.IsNullOrWhiteSpace(filtros.Texto) ? null : "%" + filtros.Texto.Trim() + "%", filtros.IdCandidatura }).ToList());
            }
        }

        /// <summary>The applicants who have not answered the form a communication sent them.</summary>
        public static Result<List<FormularioSemResposta>> GetListaFormulariosSemResposta()
        {
            using (var db = Connections.Open("InovarGlobal"))
            {
                // Only active applications appear. IdComunicacao holds the recipient row's id, the
                // id GetDadosParaResponderByComunicacao takes.
                return Result<List<FormularioSemResposta>>.FromOk(db.Query<FormularioSemResposta>(@"SELECT d.Id AS IdComunicacao, c.Id AS IdCandidatura, c.Nome, f.Titulo AS Formulario
                    FROM CandidaturaComunicacaoDestinatario d JOIN CandidaturaComunicacao m ON m.Id = d.Fk_Comunicacao
                    JOIN CandidaturaFormulario f ON f.Id = m.Fk_Formulario JOIN Candidatura c ON c.Id = d.Fk_Candidatura
                    WHERE d.Respondido = 0 AND c.Ativa = 1 ORDER BY c.Nome").ToList());
            }
        }
    }
}
