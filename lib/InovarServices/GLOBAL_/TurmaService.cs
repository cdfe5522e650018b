/*
 * Lists the classes a user may see, with the whole access rule inside one SQL query against
 * "InovarGlobal".
 */
using Dapper;
using InovarDal;
using InovarServices.DALDTOs;
using System.Collections.Generic;
using System.Linq;

namespace InovarServices.GLOBAL_
{
    public class TurmaService
    {
        /// <summary>
        /// The classes of the years that the user may see: a teacher sees the classes that they
        /// teach or direct, anyone else every class; professional courses' classes only when
        /// asked for, and only the course's when one is given.
        /// </summary>
        public List<DTOTurmas> DaListaTurmasParaUtilizador(int pkEscola, int anoInicial, int anoFinal, int pkUtilizador, int pkCurso,
            bool comRegulares, bool comVocacionais, bool comEFA, bool comCEF, bool soDirectorTurma, bool comProfissional)
        {
            using (var db = Connections.Open("InovarGlobal"))
            {
                // BETWEEN includes both years, and pkCurso 0 accepts any course. A class of the
                // professional modality passes only when comProfissional is true. A user with no
                // Professor row sees every class; otherwise a class passes when one of that user's
                // professor rows is its director, sub-director or secretary, or teaches one of its
                // shift offers. For example, a user with no professor row, years 2023 to 2024,
                // pkCurso 0 and comProfissional false gets every non-professional class of both
                // years. The LEFT JOIN keeps classes that have no school row, with a null
                // NomeEscola. The aliases have to match DTOTurmas property names.
                return db.Query<DTOTurmas>(
                    @"SELECT t.Pk_Turma AS PK_Turma, t.NomeTurma, t.AnoLectivo, t.FK_Ano, t.AnoEscolar, t.NomeAnoEscolarFinal, t.FK_Curso, t.Curso,
                             t.FK_DirectorTurma, t.FK_SubDirectorTurma, t.FK_Gestor, t.FK_NivelEnsino, t.FK_EscolaAgrupamento, t.FK_ProfessorSecretario,
                             t.DiaSemanaAtende_DT, t.HoraInicioAtendimentoDT, t.HoraTermoAtendimentoDT, t.IDQuestionarioCaracterizacao,
                             t.MigrouTurmaNovoAno, t.ModalidadeEnsino AS ModalidadeEnsino_, t.AppItem AS AppItem_, e.NomeImpressao AS NomeEscola
                      FROM Turma t LEFT JOIN Escola e ON e.Pk_Escola = t.Fk_Escola
                      WHERE t.AnoLectivo BETWEEN @anoInicial AND @anoFinal
                        AND (@pkCurso = 0 OR t.FK_Curso = @pkCurso)
                        AND (t.ModalidadeEnsino <> @profissional OR @comProfissional = 1)
                        AND (NOT EXISTS (SELECT 1 FROM Professor WHERE Fk_Utilizador = @pkUtilizador)
                             OR EXISTS (SELECT 1 FROM Professor p WHERE p.Fk_Utilizador = @pkUtilizador AND (
                                  p.Pk_Professor IN (t.FK_DirectorTurma, t.FK_SubDirectorTurma, t.FK_ProfessorSecretario)
                                  OR EXISTS (SELECT 1 FROM OfertaTurno o JOIN OfertaTurnoProfessor op ON op.IdOfertaTurno = o.Id
                                             WHERE o.IdTurma = t.Pk_Turma AND op.IdProfessor = p.Pk_Professor))))
                      ORDER BY t.AnoEscolar, t.NomeTurma",
                    new { anoInicial, anoFinal, pkUtilizador, pkCurso, comProfissional, profissional = (int)ModalidadeDeEnsino.Profissional }).ToList();
            }
        }
    }
}
