/*
 * Looks up shift offers and guardians and records a guardian's address on an enrolment, all
 * against "InovarGlobal". The lookups return 0 or an empty DTO in place of null.
 * GravaDadosMatriculaEncEdu sends both of its updates in one command, then writes a log entry
 * after its connection has closed.
 */
using Dapper;
using InovarDal;
using System.Linq;

namespace InovarServices.GLOBAL_
{
    public class MatriculaService
    {
        /// <summary>The shift offer of a curricular offer; 0 when there is none.</summary>
        public int DaIdOfertaTurno(int idOfertaCurricular, int turno)
        {
            using (var db = Connections.Open("InovarGlobal"))
            {
                return db.ExecuteScalar<int?>("SELECT Id FROM OfertaTurno WHERE IdOfertaCurricular = @idOfertaCurricular AND Turno = @turno",
                    new { idOfertaCurricular, turno }) ?? 0;
            }
        }

        /// <summary>The guardian; an empty one when the id is unknown.</summary>
        public DALDTOs.DTOEncarregadoEducacao DaDadosEncarregadoEducacao(int idEE)
        {
            using (var db = Connections.Open("InovarGlobal"))
            {
                // An unknown id gives a DTO whose fields hold their default values.
                return db.Query<DALDTOs.DTOEncarregadoEducacao>("SELECT Id, Tipo, Residencia, Fk_CodigoPostal FROM EncarregadoEducacao WHERE Id = @idEE", new { idEE })
                    .FirstOrDefault() ?? new DALDTOs.DTOEncarregadoEducacao();
            }
        }

        /// <summary>Saves the guardian's address and makes them the enrolment's guardian.</summary>
        public void GravaDadosMatriculaEncEdu(int idMatricula, DALDTOs.DTOEncarregadoEducacao ee, string userName, string ip)
        {
            using (var db = Connections.Open("InovarGlobal"))
            {
                // Both statements read the same parameter object: ee.Id picks the guardian row to
                // update and also becomes the enrolment's FK_EncarregadoEducacao.
                db.Execute(@"UPDATE EncarregadoEducacao SET Residencia = @Residencia, Fk_CodigoPostal = @Fk_CodigoPostal WHERE Id = @Id;
                    UPDATE Matricula SET FK_EncarregadoEducacao = @Id WHERE Pk_Matricula = @idMatricula", new { ee.Residencia, ee.Fk_CodigoPostal, ee.Id, idMatricula });
            }
            // Reached only when Execute returned without throwing, so a failed update is never
            // logged.
            new EnsinoBasico.LogService(userName, ip).SetLog("Matricula", "Morada do encarregado de educação alterada: matrícula " + idMatricula);
        }
    }
}
