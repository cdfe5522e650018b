/*
 * Builds the year's summary figures for the timetabling screens. These are event hours by type
 * from all the year's load maps, counts of teachers, timetables and exports, and totals taken from
 * the needs service and from the classes with lessons lacking a recruitment group. Each helper
 * call opens its own connection while this one stays open.
 */
using Dapper;
using galnevex.Integrations.AGSE.Models;
using galnevex.Services.Responses;
using InovarDal;
using System;
using System.Collections.Generic;
using System.Linq;

namespace galnevex.Integrations.AGSE
{
    /// <summary>The year's figures of the timetabling.</summary>
    public static class AgseDashboardService
    {
        public static Result<AgseDashboard> GetDashboard(int anoLetivo)
        {
            using (var db = Connections.Open("InovarGlobal"))
            {
                // Only events whose timetable belongs to the year are taken, through the join to
                // AgseHorario.
                var eventos = db.Query<ManchaEvento>("SELECT " + Agse.ColunasEvento + "JOIN AgseHorario h ON h.Id = e.IdHorario WHERE h.AnoLetivo = @anoLetivo", new { anoLetivo }).ToList();
                var horas = Agse.HorasPorTipo(eventos);
                // Types with no events give 0 instead of a missing key.
                Func<string, decimal> tipo = t => horas.TryGetValue(t, out var h) ? h : 0;
                // Docentes counts IdProfessor > 0, which leaves out the timetable
                // HorariosImportacaoService files under 0 for unassigned lessons.
                // HorasNecessidades sums the per-group totals, which use saved hours where they
                // exist.
                return Result<AgseDashboard>.FromOk(new AgseDashboard
                {
                    Docentes = db.ExecuteScalar<int>("SELECT COUNT(DISTINCT IdProfessor) FROM AgseHorario WHERE AnoLetivo = @anoLetivo AND IdProfessor > 0", new { anoLetivo }),
                    Horarios = db.ExecuteScalar<int>("SELECT COUNT(*) FROM AgseHorario WHERE AnoLetivo = @anoLetivo", new { anoLetivo }),
                    HorasLetivas = tipo("Letiva"), HorasNaoLetivas = tipo("NaoLetiva"), HorasExtra = tipo("Extra"),
                    HorasNecessidades = AgseNecessidadesService.GetTotaisPorGrupoRecrutamento(anoLetivo).Value.Sum(t => t.Horas),
                    TurmasSemCorrespondencia = GetTurmasComDisciplinasSemCorrespondencia(anoLetivo).Value.Count,
                    Exportacoes = db.ExecuteScalar<int>("SELECT COUNT(*) FROM AgseExportacao WHERE AnoLetivo = @anoLetivo", new { anoLetivo })
                });
            }
        }

        /// <summary>The classes with subjects in their timetable that have no recruitment group.</summary>
        public static Result<List<TurmaDisciplinas>> GetTurmasComDisciplinasSemCorrespondencia(int anoLetivo)
        {
            using (var db = Connections.Open("InovarGlobal"))
            {
                // A lesson lands here only when neither a subject mapping nor the teacher's group
                // gives it a CodigoGrupo.
                return Result<List<TurmaDisciplinas>>.FromOk(Aula.DoAno(db, anoLetivo).Where(a => a.CodigoGrupo == null).GroupBy(a => a.IdTurma)
                    .Select(g => new TurmaDisciplinas { IdTurma = g.Key, Turma = g.First().Turma, Disciplinas = g.Select(a => a.Disciplina).Distinct().OrderBy(d => d).ToList() })
                    .OrderBy(t => t.Turma).ToList());
            }
        }
    }
}
