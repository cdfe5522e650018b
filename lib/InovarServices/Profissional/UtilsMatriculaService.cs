using Dapper;
using InovarDal;
using System.Collections.Generic;
using System.Linq;

namespace InovarServices.Profissional
{
    public class UtilsMatriculaService
    {
        /// <summary>The situation of the enrolment line (1 = in force); 0 when there is no such line.</summary>
        public int GetFKSituacaoLinhaMatricula(int idLinhaMatricula)
        {
            using (var db = Connections.Open("InovarGlobal"))
            {
                return db.ExecuteScalar<int?>("SELECT FK_Situacao FROM LinhaMatricula WHERE Pk_LinhaMatricula = @idLinhaMatricula", new { idLinhaMatricula }) ?? 0;
            }
        }

        /// <summary>
        /// For each student of the class, their line in the curricular offer, when its situation is
        /// the one given (X: any situation).
        /// </summary>
        public Dictionary<int, int> GetFKLinhaMatriculaAluno_Situacao(List<int> idsAluno, int idTurma, int idOfertaCurricular, string situacao)
        {
            using (var db = Connections.Open("InovarGlobal"))
            {
                return db.Query<(int Aluno, int Linha)>(
                    @"SELECT m.FK_Aluno, min(l.Pk_LinhaMatricula) FROM LinhaMatricula l JOIN Matricula m ON m.Pk_Matricula = l.FK_Matricula
                      WHERE m.FK_Aluno IN @idsAluno AND m.FK_Turma = @idTurma AND l.FK_OfertaCurricular = @idOfertaCurricular
                        AND (@situacao = 'X' OR CAST(l.FK_Situacao AS TEXT) = @situacao)
                      GROUP BY m.FK_Aluno", new { idsAluno, idTurma, idOfertaCurricular, situacao }).ToDictionary(x => x.Aluno, x => x.Linha);
            }
        }
    }
}
