/*
 * Reads the configurable ways a school year is split into periods, either by year or by id.
 * Looking up by id can also fill in the organization's periods, sorted by start date and read over
 * the same connection.
 */
using Dapper;
using galnevex.API.Models;
using InovarDal;
using InovarDal.IdentOrmModel;
using System;
using System.Collections.Generic;
using System.Linq;

namespace InovarServices.PeriodosConfiguraveis
{
    /// <summary>A way of dividing a school year into periods (classic terms, semesters…).</summary>
    public class OrganizacaoConfiguravel : galnevex.API.Models.Organizacao
    {
        public List<OrganizacaoPeriodo> Periodos { get; set; } = new List<OrganizacaoPeriodo>();
    }

    public static class PeriodosLetivosConfiguraveisService
    {
        public static List<OrganizacaoConfiguravel> GetByAnoLetivo(int anoLetivo)
        {
            using (var db = Connections.Open("InovarGlobal"))
            {
                // Periodos stays empty here; only GetById fills it.
                return db.Query<OrganizacaoConfiguravel>(
                    "SELECT * FROM Organizacao WHERE AnoLetivo = @anoLetivo ORDER BY Id", new { anoLetivo }).ToList();
            }
        }

        /// <summary>The organization, with its periods in date order when asked for.</summary>
        public static OrganizacaoConfiguravel GetById(int id, bool comPeriodos)
        {
            using (var db = Connections.Open("InovarGlobal"))
            {
                // Null when the id is unknown, and the periods are then not read.
                var organizacao = db.Query<OrganizacaoConfiguravel>("SELECT * FROM Organizacao WHERE Id = @id", new { id }).FirstOrDefault();
                if (organizacao != null && comPeriodos)
                {
                    // Reuses the open connection, passing the condition and its value.
                    organizacao.Periodos = GetPeriodos(db, "o.Id = @id", new { id });
                }
                return organizacao;
            }
        }

        internal static List<OrganizacaoPeriodo> GetPeriodos(System.Data.IDbConnection db, string organizacoes, object parameters)
        {
            // The condition text goes after WHERE exactly as given and may use the aliases p and
            // o; its values travel in parameters, as with GetById's o.Id = @id.
            return db.Query<OrganizacaoPeriodo>(
                "SELECT p.* FROM OrganizacaoPeriodo p JOIN Organizacao o ON o.Id = p.IdOrganizacao WHERE " + organizacoes + " ORDER BY p.Inicio",
                parameters).ToList();
        }
    }
}
