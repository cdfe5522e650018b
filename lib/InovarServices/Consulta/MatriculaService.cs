using Dapper;
using InovarDal;
using InovarServices.Enumeracoes;
using System.Linq;

namespace InovarServices.Consulta
{
    /// <summary>The student and school year of an enrolment.</summary>
    public class StudentDetail
    {
        public int MatriculaId { get; set; }
        public int AlunoId { get; set; }
        public int AnoLectivo { get; set; }
        /// <summary>The school year (grade) of the enrolment's class.</summary>
        public int AnoId { get; set; }
    }

    public class MatriculaService
    {
        /// <summary>The enrolment's student and year; an empty detail when there is no such enrolment.</summary>
        public StudentDetail GetStudentDetails(int idMatricula, TiposEnsino tipoEnsino)
        {
            using (var db = Connections.Open("InovarGlobal"))
            {
                return db.Query<StudentDetail>(
                    @"SELECT m.Pk_Matricula AS MatriculaId, m.FK_Aluno AS AlunoId, t.AnoLectivo, t.FK_Ano AS AnoId FROM Matricula m JOIN Turma t ON t.Pk_Turma = m.FK_Turma
                      WHERE m.Pk_Matricula = @idMatricula", new { idMatricula }).FirstOrDefault() ?? new StudentDetail { MatriculaId = idMatricula };
            }
        }
    }
}
