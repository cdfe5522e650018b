using Dapper;
using InovarDal;
using InovarMais.Core.Shared;
using InovarServices.DALDTOs;
using System.Collections.Generic;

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
