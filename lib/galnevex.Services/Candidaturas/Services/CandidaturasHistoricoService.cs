/*
 * Keeps an application's history. Regista appends a line with the time, user and text inside a
 * caller's transaction, and Get reads the lines back in the order they were written.
 */
using Dapper;
using galnevex.Services.Candidaturas.Models;
using galnevex.Services.Responses;
using InovarDal;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;

namespace galnevex.Services.Candidaturas.Services
{
    /// <summary>What happened to an application, by whom and when.</summary>
    public static class CandidaturasHistoricoService
    {
        public static Result<List<CandidaturaHistorico>> Get(int idCandidatura)
        {
            using (var db = Connections.Open("InovarGlobal"))
            {
                // Ordering by Id gives writing order, since Regista only inserts.
                return Result<List<CandidaturaHistorico>>.FromOk(db.Query<CandidaturaHistorico>(
                    "SELECT Data, Utilizador, Descricao FROM CandidaturaHistorico WHERE Fk_Candidatura = @idCandidatura ORDER BY Id", new { idCandidatura }).ToList());
            }
        }

        /// <summary>
        /// Runs on the caller's connection and transaction, so the line commits or rolls back with
        /// the change it describes; the public submissions pass a null user.
        /// </summary>
        internal static void Regista(IDbConnection db, IDbTransaction transaction, int idCandidatura, string utilizador, string descricao)
        {
            db.Execute("INSERT INTO CandidaturaHistorico (Fk_Candidatura, Data, Utilizador, Descricao) VALUES (@idCandidatura, @data, @utilizador, @descricao)",
                new { idCandidatura, data = DateTime.Now, utilizador, descricao }, transaction);
        }
    }
}
