/*
 * Reads and writes the lessons and absences of professional course classes in the InovarGlobal
 * database; each query opens its own connection. The absence readers share the Faltas select and
 * add their own joins and filters. They return one DTO per enrolment line, with absence flags of 0
 * and a key of 0 when no absence row exists yet. GravaMarcacaoFaltasAlunos takes those DTOs back
 * and, in one transaction, inserts, updates or deletes each student's absence row depending on
 * that key and the flags. The other classes answer single questions about offers, summaries and
 * class or course directors.
 */
using Dapper;
using InovarDal;
using InovarProfissionalDAL.DALDTOs;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;

namespace InovarProfissionalDAL.DAL
{
    public class TempoLetivoSumario
    {
        public int PK_AnoLectivoTempoLectivo { get; set; }
        public int FK_AnoLectivo { get; set; }
        public int Tempo { get; set; }
        public string HoraInicio { get; set; }
        public string HoraTermo { get; set; }
    }

    /// <summary>Lessons and absences of the professional courses' classes.</summary>
    public class ProfessorWebServise
    {
        /// <summary>
        /// Joins each enrolment line to its enrolment and student. Callers must append a
        /// LinhaMatriculaFalta join aliased f, since the select list reads it. The IFNULLs turn a
        /// missing absence into zero flags and a key of 0.
        /// </summary>
        const string Faltas = @"SELECT IFNULL(f.PK_LinhaMatriculaFalta, 0) AS PK_LinhaMatriculaFalta, l.Pk_LinhaMatricula AS FK_LinhaMatricula, a.Pk_Aluno AS FK_Aluno,
                a.Nome AS Nome_Aluno, a.Processo AS Numero_Processo, m.NumeroOrdemTurma AS Numero_Ordem,
                IFNULL(f.Falta_Injustificada, 0) AS Falta_Injustificada, IFNULL(f.Falta_Justificada, 0) AS Falta_Justificada,
                IFNULL(f.Falta_Material, 0) AS Falta_Material, IFNULL(f.Falta_Disciplinar, 0) AS Falta_Disciplinar,
                IFNULL(f.Falta_Pontualidade, 0) AS Falta_Pontualidade
            FROM LinhaMatricula l JOIN Matricula m ON m.Pk_Matricula = l.FK_Matricula JOIN Aluno a ON a.Pk_Aluno = m.FK_Aluno";

        /// <summary>The class's disciplines by shift offer (of one teacher, when given).</summary>
        public List<DTODisciplinasProfessorMenuSumariosWeb> DaListaDisciplinasProfessorMenuSumariosWeb(int idTurma, int idProfessor, bool soComTempos)
        {
            using (var db = Connections.Open("InovarGlobal"))
            {
                // An idProfessor of 0 returns every offer of the class; otherwise only the offers
                // the teacher is linked to are returned. Chave joins the discipline and offer ids,
                // as in 14_203.
                return db.Query<DTODisciplinasProfessorMenuSumariosWeb>(
                    @"SELECT d.Pk_Disciplina AS PK_Disciplina, d.NomeExtenso AS Nome_Disciplina, o.Id AS FK_OfertaTurno,
                             d.Pk_Disciplina || '_' || o.Id AS Chave, o.IdTurma AS FK_Turma, o.Turno AS Ordem
                      FROM OfertaTurno o JOIN Disciplina d ON d.Pk_Disciplina = o.IdDisciplina
                      WHERE o.IdTurma = @idTurma AND (@idProfessor = 0 OR EXISTS (SELECT 1 FROM OfertaTurnoProfessor p WHERE p.IdOfertaTurno = o.Id AND p.IdProfessor = @idProfessor))
                      ORDER BY d.NomeExtenso, o.Turno", new { idTurma, idProfessor }).ToList();
            }
        }

        /// <summary>The discipline's lesson times in the class's timetable that day (of one shift offer when given).</summary>
        public List<TempoLetivoSumario> GetListaTemposLetivoSumarioDia(DateTime data, int idDisciplina, int idTurma, int idOfertaTurno)
        {
            using (var db = Connections.Open("InovarGlobal"))
            {
                // The timetable is matched by DayOfWeek as a number, Sunday 0 to Saturday 6, so
                // HorarioTurma.DiaSemana must use the same numbering. The school-year id is the
                // lowest AnoLectivo for the class's year, or 0 when there is none. An offer id of
                // 0 takes every offer of the discipline.
                return db.Query<TempoLetivoSumario>(
                    @"SELECT h.Id AS PK_AnoLectivoTempoLectivo,
                             IFNULL((SELECT min(a.Pk_AnoLectivo) FROM AnoLectivo a WHERE a.Ano = t.AnoLectivo), 0) AS FK_AnoLectivo,
                             h.Tempo, h.HoraInicio, h.HoraTermo
                      FROM HorarioTurma h JOIN OfertaTurno o ON o.Id = h.Fk_OfertaTurno JOIN Turma t ON t.Pk_Turma = h.IdTurma
                      WHERE h.IdTurma = @idTurma AND h.DiaSemana = @diaSemana AND o.IdDisciplina = @idDisciplina AND (@idOfertaTurno = 0 OR o.Id = @idOfertaTurno)
                      ORDER BY h.Tempo", new { idTurma, idDisciplina, idOfertaTurno, diaSemana = (int)data.DayOfWeek }).ToList();
            }
        }

        /// <summary>The students of the summary's lesson with their absences at it.</summary>
        public List<DTOFaltasAlunoParaSumario> DaListaAlunosParaFaltasSumario(int idSumario)
        {
            using (var db = Connections.Open("InovarGlobal"))
            {
                // The students are those enrolled in the summary's shift offer. Absences are
                // matched by calendar day only, so a student with two absence rows that day
                // appears twice.
                return db.Query<DTOFaltasAlunoParaSumario>(Faltas + @"
                      JOIN Sumario s ON s.Id = @idSumario AND s.IdOfertaTurno = l.FK_OfertaTurno
                      LEFT JOIN LinhaMatriculaFalta f ON f.FK_LinhaMatricula = l.Pk_LinhaMatricula AND date(f.Data) = date(s.Data)",
                    new { idSumario }).ToList();
            }
        }

        /// <summary>The class's students with their absences that day.</summary>
        public List<DTOFaltasAlunoParaSumario> DaListaAlunosParaFaltasSumario(int idTurma, DateTime data)
        {
            using (var db = Connections.Open("InovarGlobal"))
            {
                // Keeps only the lowest enrolment line of each enrolment, so each student appears
                // once per enrolment with that line's absences for the day.
                return db.Query<DTOFaltasAlunoParaSumario>(Faltas + @"
                      LEFT JOIN LinhaMatriculaFalta f ON f.FK_LinhaMatricula = l.Pk_LinhaMatricula AND date(f.Data) = date(@data)
                      WHERE m.FK_Turma = @idTurma AND l.Pk_LinhaMatricula = (SELECT min(Pk_LinhaMatricula) FROM LinhaMatricula WHERE FK_Matricula = m.Pk_Matricula)",
                    new { idTurma, data }).ToList();
            }
        }

        /// <summary>The students of the discipline's shift offer with their absences at that lesson time.</summary>
        public List<DTOFaltasAlunoParaSumario> DaListaAlunosParaFaltasSemSumario(int idProfessor, int idTurma, int idDisciplina, int idOfertaTurno,
            int idTempoLetivo, DateTime data, string horaInicio, string horaTermo)
        {
            using (var db = Connections.Open("InovarGlobal"))
            {
                // Filters by the discipline of the line's curricular offer and by its shift offer,
                // where 0 means all. Absences must match both the day and the start hour, which is
                // the same key GravaMarcacaoFaltasAlunos uses.
                return db.Query<DTOFaltasAlunoParaSumario>(Faltas + @"
                      JOIN OfertaCurricular c ON c.Pk_OfertaCurricular = l.FK_OfertaCurricular
                      LEFT JOIN LinhaMatriculaFalta f ON f.FK_LinhaMatricula = l.Pk_LinhaMatricula AND date(f.Data) = date(@data) AND f.HoraInicio = @horaInicio
                      WHERE m.FK_Turma = @idTurma AND c.IdDisciplina = @idDisciplina AND (@idOfertaTurno = 0 OR l.FK_OfertaTurno = @idOfertaTurno)",
                    new { idTurma, idDisciplina, idOfertaTurno, data, horaInicio }).ToList();
            }
        }

        /// <summary>Deletes a lesson summary written within the school year's limits.</summary>
        public void ApagaSumarioWeb(int idSumario, DateTime inicio, DateTime fim, int userId, string perfil, string ip)
        {
            using (var db = Connections.Open("InovarGlobal"))
            {
                // Only type 1 summaries whose day falls between inicio and fim, both included, are
                // deleted. Any other id leaves the table untouched and raises no error.
                db.Execute("DELETE FROM Sumario WHERE Id = @idSumario AND Tipo = 1 AND date(Data) BETWEEN date(@inicio) AND date(@fim)", new { idSumario, inicio, fim });
            }
        }

        /// <summary>Writes each student's absence flags at the lesson time (a row of none is removed).</summary>
        public void GravaMarcacaoFaltasAlunos(List<DTOFaltasAlunoParaSumario> alunos, DateTime data, int idTempoLectivo, string horaInicio, string horaTermo,
            string user, string origem, string log, int idAnoLectivo, string ip)
        {
            using (var db = Connections.Open("InovarGlobal"))
            using (var transaction = db.BeginTransaction())
            {
                foreach (var a in alunos)
                {
                    // The DTO's properties become parameters such as @FK_LinhaMatricula and the
                    // five flags, and the lesson values are added alongside them.
                    var parametros = new DynamicParameters(a);
                    parametros.AddDynamicParams(new { data = data.Date, idTempoLectivo, horaInicio, horaTermo, origem, log });
                    // A student whose five flags are all 0 has nothing to record, so that
                    // student's row for this lesson is removed.
                    var nenhuma = a.Falta_Injustificada + a.Falta_Justificada + a.Falta_Material + a.Falta_Disciplinar + a.Falta_Pontualidade == 0;
                    // A key of 0 may still have a row written since the list was read, so the row
                    // is looked up by enrolment line, day and start hour. The key found is written
                    // back into the DTO the caller holds.
                    if (a.PK_LinhaMatriculaFalta == 0)
                        a.PK_LinhaMatriculaFalta = db.ExecuteScalar<int?>(
                            @"SELECT PK_LinhaMatriculaFalta FROM LinhaMatriculaFalta WHERE FK_LinhaMatricula = @FK_LinhaMatricula
                              AND date(Data) = date(@data) AND HoraInicio = @horaInicio", parametros, transaction) ?? 0;
                    // Makes the statements below use the key that the lookup found.
                    parametros.Add("PK_LinhaMatriculaFalta", a.PK_LinhaMatriculaFalta);
                    // With no flags and a key of 0 the delete matches nothing, so nothing is
                    // written. Otherwise a known key updates the flags and log, and a key of 0
                    // inserts a new row with the lesson time, hours and origin.
                    if (nenhuma)
                        db.Execute("DELETE FROM LinhaMatriculaFalta WHERE PK_LinhaMatriculaFalta = @PK_LinhaMatriculaFalta", parametros, transaction);
                    else if (a.PK_LinhaMatriculaFalta > 0)
                        db.Execute(@"UPDATE LinhaMatriculaFalta SET Falta_Injustificada = @Falta_Injustificada, Falta_Justificada = @Falta_Justificada,
                                     Falta_Material = @Falta_Material, Falta_Disciplinar = @Falta_Disciplinar, Falta_Pontualidade = @Falta_Pontualidade, Log = @log
                                     WHERE PK_LinhaMatriculaFalta = @PK_LinhaMatriculaFalta", parametros, transaction);
                    else
                        db.Execute(@"INSERT INTO LinhaMatriculaFalta (FK_LinhaMatricula, Data, FK_AnoLectivoTempoLectivo, HoraInicio, HoraTermo, Falta_Injustificada,
                                     Falta_Justificada, Falta_Material, Falta_Disciplinar, Falta_Pontualidade, Origem, Log)
                                     VALUES (@FK_LinhaMatricula, @data, @idTempoLectivo, @horaInicio, @horaTermo, @Falta_Injustificada, @Falta_Justificada,
                                     @Falta_Material, @Falta_Disciplinar, @Falta_Pontualidade, @origem, @log)", parametros, transaction);
                }
                // All students are committed together; if an exception occurs before this line,
                // none of the changes are kept.
                transaction.Commit();
            }
        }
    }

    public class ApoiosService
    {
        public void ApagaSumarioApoioIndividual(int idSumario, string user, string ip)
        {
            // Deletes the summary through the basic-education service as one of the
            // individual-support type.
            InovarServices.EnsinoBasico.ProfessorService.ApagaSumarioDoTipo(idSumario, InovarServices.EnsinoBasico.Professor.PresencaService.TipoSumario.ApoioIndividualizado);
        }
    }

    public class CursoService
    {
        /// <summary>The class's curricular offer of the discipline; 0 when there is none.</summary>
        public int DaIDOfertaCurricularPelaTurmaDisciplina(int idTurma, int idDisciplina)
        {
            using (var db = Connections.Open("InovarGlobal"))
            {
                // A missing row gives null, which is read as 0; with several rows the first one
                // returned is used.
                return db.ExecuteScalar<int?>("SELECT Pk_OfertaCurricular FROM OfertaCurricular WHERE IdTurma = @idTurma AND IdDisciplina = @idDisciplina",
                    new { idTurma, idDisciplina }) ?? 0;
            }
        }
    }

    public class CursoServiceNew
    {
        public int GetIDOfertaCurricularPelaOfertaTurno(int idOfertaTurno)
        {
            using (var db = Connections.Open("InovarGlobal"))
            {
                // Returns 0 when the shift offer does not exist.
                return db.ExecuteScalar<int?>("SELECT IdOfertaCurricular FROM OfertaTurno WHERE Id = @idOfertaTurno", new { idOfertaTurno }) ?? 0;
            }
        }
    }

    public partial class TurmaService
    {
        public bool VerificaDirectorTumaDaTurma(int idTurma, int idProfessor)
        {
            return new InovarServices.EnsinoBasico.TurmaServiceNovoLayout().VerificaDirectorTumaDaTurma(idTurma, idProfessor);
        }

        /// <summary>True when the teacher directs the class.</summary>
        public static bool IsDiretorTurma(int idProfessor, InovarMais.Core.Shared.AppItem app, int idTurma)
        {
            // The app argument does not change the result, because both methods ask the same
            // service.
            return new InovarServices.EnsinoBasico.TurmaServiceNovoLayout().VerificaDirectorTumaDaTurma(idTurma, idProfessor);
        }

        /// <summary>True when the teacher directs the class's course.</summary>
        public bool VerificaDirectorCursoDaTurma(int idTurma, int idProfessor)
        {
            using (var db = Connections.Open("InovarGlobal"))
            {
                // A teacher id of 0 or less returns false without running the query.
                return idProfessor > 0 && db.ExecuteScalar<int>(
                    "SELECT count(*) FROM Turma t JOIN Curso c ON c.Pk_Curso = t.FK_Curso WHERE t.Pk_Turma = @idTurma AND c.FK_DirectorCurso = @idProfessor",
                    new { idTurma, idProfessor }) > 0;
            }
        }
    }
}
