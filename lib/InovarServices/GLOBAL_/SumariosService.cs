/*
 * Lists a teacher's summaries so they can be picked for copying. Each summary is joined to its
 * class and subject through its shift offer and is flagged when any resource is attached to it.
 */
using Dapper;
using InovarDal;
using System;
using System.Collections.Generic;
using System.Linq;

namespace InovarServices.GLOBAL_
{
    public class SumarioParaCopiarDTO
    {
        public int IdSumario { get; set; }
        public string Turma { get; set; }
        public string Disciplina { get; set; }
        public DateTime DataSumario { get; set; }
        public string DescricaoSumario { get; set; }
        public bool TemRecursos { get; set; }
    }

    public class SumariosService
    {
        /// <summary>The teacher's summaries of the application between the two moments, newest first.</summary>
        public List<SumarioParaCopiarDTO> GetSumariosParaCopiar(int app, int idProfessor, DateTime inicio, DateTime fim)
        {
            using (var db = Connections.Open("InovarGlobal"))
            {
                // Inner joins drop a summary whose offer, class or subject row is missing. The
                // range includes inicio but excludes fim: for example, inicio 1 September 00:00
                // and fim 1 October 00:00 cover all of September. TemRecursos matches
                // SumarioRecursoLink on IdSumario alone.
                return db.Query<SumarioParaCopiarDTO>(
                    @"SELECT s.Id AS IdSumario, t.NomeTurma AS Turma, d.NomeExtenso AS Disciplina, s.Data AS DataSumario, s.Descricao AS DescricaoSumario,
                             EXISTS (SELECT 1 FROM SumarioRecursoLink r WHERE r.IdSumario = s.Id) AS TemRecursos
                      FROM Sumario s JOIN OfertaTurno o ON o.Id = s.IdOfertaTurno JOIN Turma t ON t.Pk_Turma = o.IdTurma
                      JOIN Disciplina d ON d.Pk_Disciplina = o.IdDisciplina
                      WHERE s.IdProfessor = @idProfessor AND s.App = @app AND s.Data >= @inicio AND s.Data < @fim ORDER BY s.Data DESC",
                    new { app, idProfessor, inicio, fim }).ToList();
            }
        }
    }
}
