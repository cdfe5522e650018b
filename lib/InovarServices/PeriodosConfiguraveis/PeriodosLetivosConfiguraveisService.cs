using Dapper;
using galnevex.API.Models;
using InovarDal;
using System;
using System.Collections.Generic;
using System.Linq;

namespace InovarServices.PeriodosConfiguraveis
{
    /// <summary>A way of dividing a school year into periods (classic terms, semesters…).</summary>
    public class OrganizacaoConfiguravel : Organizacao
    {
        public List<PeriodoConfiguravel> Periodos { get; set; } = new List<PeriodoConfiguravel>();
    }

    public class PeriodoConfiguravel
    {
        public int Id { get; set; }
        public int IdOrganizacao { get; set; }
        public string Designacao { get; set; }
        public string DesignacaoCurta { get; set; }
        public string DesignacaoExtensaIntercalarCurta { get; set; }
        public DateTime Inicio { get; set; }
        public DateTime Fim { get; set; }
        public bool Ativo { get; set; }
        public bool Intercalar { get; set; }
        public int PeriodoClassico { get; set; }
    }

    public static class PeriodosLetivosConfiguraveisService
    {
        public static List<OrganizacaoConfiguravel> GetByAnoLetivo(int anoLetivo)
        {
            using (var db = Connections.Open("InovarGlobal"))
            {
                return db.Query<OrganizacaoConfiguravel>(
                    "SELECT * FROM Organizacao WHERE AnoLetivo = @anoLetivo ORDER BY Id", new { anoLetivo }).ToList();
            }
        }

        /// <summary>The organization, with its periods in date order when asked for.</summary>
        public static OrganizacaoConfiguravel GetById(int id, bool comPeriodos)
        {
            using (var db = Connections.Open("InovarGlobal"))
            {
                var organizacao = db.Query<OrganizacaoConfiguravel>("SELECT * FROM Organizacao WHERE Id = @id", new { id }).FirstOrDefault();
                if (organizacao != null && comPeriodos)
                {
                    organizacao.Periodos = GetPeriodos(db, "o.Id = @id", new { id });
                }
                return organizacao;
            }
        }

        internal static List<PeriodoConfiguravel> GetPeriodos(System.Data.IDbConnection db, string organizacoes, object parameters)
        {
            return db.Query<PeriodoConfiguravel>(
                "SELECT p.* FROM OrganizacaoPeriodo p JOIN Organizacao o ON o.Id = p.IdOrganizacao WHERE " + organizacoes + " ORDER BY p.Inicio",
                parameters).ToList();
        }
    }
}
