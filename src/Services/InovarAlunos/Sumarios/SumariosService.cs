/*
 * Exposes summary lookups for the API: a user string built by the basic-education utility and a
 * list of a teacher's recent summaries that can be copied into a new one. Results from the global
 * service are mapped into SumarioParaCopiar.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using galnevex.API.Models.Sumarios;
using galnevex.Services.Responses;
using InovarServices.EnsinoBasico;
using InovarServices.EnsinoBasico.DTOs;
using InovarServices.GLOBAL_;


using InovarServices.DALDTOs;

namespace galnevex.API.Services.InovarAlunos.Sumarios
{
    public class SumariosService
    {
        /// <summary>
        /// Delegates to BuildBySubSonic with a fixed 250 argument and returns its string unchanged.
        /// </summary>
        internal static string GetUser(string user, string ip)
        {
            return InovarServices.EnsinoBasico.UtilService.BuildBySubSonic(user, ip, 250);
        }

        public static Result<List<SumarioParaCopiar>> GetSumariosAnterioresParaCopiar(int idProfessor, int idAplicacao, int idTurma,
            DateTime dataHoraSumarioAtual)
        {
            // 1 Semana (incluindo data de hoje, ou seja, 8 dias fixo para trás)
            var dateInicial = dataHoraSumarioAtual.AddDays(-8);

            // The window runs from eight days before dataHoraSumarioAtual up to it, keeping the
            // time of day: an input at 10:00 starts the window at 10:00 eight days earlier.
            // idTurma is not passed on, and IdAplicacao comes from the argument rather than from
            // each source row.
            return Result<List<SumarioParaCopiar>>.FromOk(new InovarServices.GLOBAL_.SumariosService().GetSumariosParaCopiar(idAplicacao, idProfessor,
                dateInicial, dataHoraSumarioAtual).Select(s => new SumarioParaCopiar
                {
                    IdSumario = s.IdSumario,
                    IdAplicacao = idAplicacao,

                    Turma = s.Turma,
                    Disciplina = s.Disciplina,
                    Data = s.DataSumario,
                    Texto = s.DescricaoSumario,
                    TemRecursos = s.TemRecursos
                }).ToList());
        }
    }
}
