using Dapper;
using InovarDal;
using InovarMais.Core.Shared;
using InovarServices.DALDTOs;
using System.Collections.Generic;
using System.Linq;

namespace InovarServices.GLOBAL_.Profissional
{
    /// <summary>School years of the professional courses.</summary>
    public class ProfissionalAnoLectivoService
    {
        /// <summary>The id of the professional courses' year; 0 when there is none.</summary>
        public static int GetIdAnoLetivo(int anoLetivo)
        {
            using (var db = Connections.Open("InovarGlobal"))
            {
                return db.ExecuteScalar<int?>("SELECT Pk_AnoLectivo FROM AnoLectivo WHERE Ano = @anoLetivo AND App = @app ORDER BY Pk_AnoLectivo LIMIT 1",
                    new { anoLetivo, app = (int)AppItem.Profissional }) ?? 0;
            }
        }

        /// <summary>
        /// The periods of the year (numbered from 1 in date order) with their first and last day;
        /// null when the year has none.
        /// </summary>
        public static Dictionary<int, System.Tuple<System.DateTime, System.DateTime>> DaDatasPeriodosAnoLectivo(int anoLetivo)
        {
            var periodos = Semestres.MomentosAvaliacaoHelper.GetMomentosOuPeriodosByAnoLetivo(anoLetivo, false)
                .Where(p => !p.Intercalar).ToList();
            if (periodos.Count == 0) return null;
            return periodos.Select((p, i) => new { i, p }).ToDictionary(x => x.i + 1, x => System.Tuple.Create(x.p.Inicio, x.p.Fim));
        }

        /// <summary>The classes take the lesson times of the year's grid, in place of the ones they had.</summary>
        public void GuardaTemposLectivosParaTurmas(int idAnoLetivo, int anoLetivo, string grelha, string utilizador, List<DTOTurmas> turmas)
        {
            using (var db = Connections.Open("InovarGlobal"))
            using (var transaction = db.BeginTransaction())
            {
                foreach (var turma in turmas)
                {
                    var parameters = new { idAnoLetivo, anoLetivo, grelha, turma.PK_Turma };
                    db.Execute("DELETE FROM TempoLectivoTurma WHERE IdTurma = @PK_Turma AND IdAnoLetivo = @idAnoLetivo", parameters, transaction);
                    db.Execute(@"INSERT INTO TempoLectivoTurma (IdAnoLetivo, IdTurma, Tempo, HoraInicio, HoraTermo)
                                 SELECT @idAnoLetivo, @PK_Turma, t.Tempo, t.HoraInicio, t.HoraTermo
                                 FROM GrelhaTempo t JOIN Grelha g ON g.Id = t.IdGrelha
                                 WHERE g.AnoLectivo = @anoLetivo AND g.Grelha = @grelha", parameters, transaction);
                }
                transaction.Commit();
            }
        }
    }
}
