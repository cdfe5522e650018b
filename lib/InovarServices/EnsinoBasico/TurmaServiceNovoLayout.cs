using Dapper;
using InovarDal;
using InovarServices.DALDTOs;
using System.Collections.Generic;

namespace InovarServices.EnsinoBasico
{
    public class TurmaServiceNovoLayout
    {
        /// <summary>The classes take the lesson times of their school level in that year.</summary>
        public void GuardaTemposLectivosParaTodasTurmasDaMesmaEscolaNivel(int pkEscolaAgrupamentoNivel, int pkAnoLectivo, string utilizador, List<DTOTurmas> turmas)
        {
            using (var db = Connections.Open("InovarGlobal"))
            using (var transaction = db.BeginTransaction())
            {
                foreach (var turma in turmas)
                {
                    var parameters = new { pkEscolaAgrupamentoNivel, pkAnoLectivo, turma.PK_Turma };
                    db.Execute("DELETE FROM TempoLectivoTurma WHERE IdTurma = @PK_Turma AND IdAnoLetivo = @pkAnoLectivo", parameters, transaction);
                    db.Execute(@"INSERT INTO TempoLectivoTurma (IdAnoLetivo, IdTurma, Tempo, HoraInicio, HoraTermo)
                                 SELECT FK_AnoLectivo, @PK_Turma, Tempo, HoraInicio, HoraTermo FROM AnoLectivoTempoLectivo
                                 WHERE FK_AnoLectivo = @pkAnoLectivo AND FK_EscolaAgrupamentoNivelEnsino = @pkEscolaAgrupamentoNivel",
                        parameters, transaction);
                }
                transaction.Commit();
            }
        }
    }
}
