using Dapper;
using galnevex.API.Models;
using InovarDal;
using InovarDal.IdentOrmModel;
using InovarServices.PeriodosConfiguraveis;
using System.Collections.Generic;

namespace InovarServices.Semestres
{
    /// <summary>The assessment moments of a year: its terms, or its semesters.</summary>
    public static class MomentosAvaliacaoHelper
    {
        /// <summary>True when the year's base organization divides it into semesters.</summary>
        public static bool VerificaConfiguracaoUsaSemestres(int anoLetivo)
        {
            using (var db = Connections.Open("InovarGlobal"))
            {
                return db.ExecuteScalar<int>(
                    "SELECT count(*) FROM Organizacao WHERE AnoLetivo = @anoLetivo AND Base = 1 AND Tipo = @semestre",
                    new { anoLetivo, semestre = (int)TipoOrganizacao.Semestre }) > 0;
            }
        }

        /// <summary>True when the class is set to be assessed by semesters.</summary>
        public static bool VerificaTurmaUsaSemestres(int idTurma, InovarMais.Core.Shared.AppItem app)
        {
            return ((IDadosExtraTurmaService)new DadosExtraTurmaService()).Get<ConfigTurmaAvaliacaoSemestres>(idTurma).UsaSemestres;
        }

        /// <summary>The semesters of the year, or the periods of its base organization.</summary>
        public static List<OrganizacaoPeriodo> GetMomentosOuPeriodosByAnoLetivo(int anoLetivo, bool usaSemestres)
        {
            using (var db = Connections.Open("InovarGlobal"))
            {
                return usaSemestres
                    ? PeriodosLetivosConfiguraveisService.GetPeriodos(db, "o.AnoLetivo = @anoLetivo AND o.Tipo = @semestre",
                        new { anoLetivo, semestre = (int)TipoOrganizacao.Semestre })
                    : PeriodosLetivosConfiguraveisService.GetPeriodos(db, "o.AnoLetivo = @anoLetivo AND o.Base = 1", new { anoLetivo });
            }
        }
    }
}
