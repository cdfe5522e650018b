/*
 * Data shapes for the timetabling screens and services, filled by Dapper from query columns or
 * bound from requests. Several fields follow conventions set by the services. Days run 2 to 7 for
 * Monday to Saturday, and times are strings parsed by Agse.Horas. Teacher 0 marks unassigned
 * lessons, and IdTurma 0 marks a mapping for every class.
 */
using System;
using System.Collections.Generic;

namespace galnevex.Integrations.AGSE.Models
{
    /// <summary>An event of a weekly load map: a lesson, a non-teaching slot or an extra hour.</summary>
    public class ManchaEvento
    {
        public int Id { get; set; }
        /// <summary>
        /// 2 is Monday and 7 is Saturday; Agse.Validar rejects anything else.
        /// </summary>
        public int DiaSemana { get; set; }
        /// <summary>
        /// Time text such as 08:30, read with TimeSpan.TryParse; unparseable text counts as 0
        /// hours.
        /// </summary>
        public string HoraInicio { get; set; }
        public string HoraFim { get; set; }
        /// <summary>
        /// Editing accepts Letiva, NaoLetiva or Extra. Imports write Letiva and extra hours write
        /// Extra.
        /// </summary>
        public string Tipo { get; set; }
        public int? IdTurma { get; set; }
        /// <summary>
        /// Filled from the Turma join on read, and not written back.
        /// </summary>
        public string Turma { get; set; }
        public int? IdDisciplina { get; set; }
        public string Disciplina { get; set; }
        public string Descricao { get; set; }
    }

    public class HorarioDocente
    {
        /// <summary>
        /// Imported timetables use teacher-year-yyyyMMdd, with the date being the week's Monday.
        /// </summary>
        public string Id { get; set; }
        /// <summary>
        /// 0 for the timetable of unassigned lessons.
        /// </summary>
        public int IdProfessor { get; set; }
        public int AnoLetivo { get; set; }
        public string Nome { get; set; }
        public DateTime Inicio { get; set; }
    }

    /// <summary>A timetable's load map: its events and the hours of each kind.</summary>
    public class ManchaHoraria
    {
        public HorarioDocente Horario { get; set; }
        public string Docente { get; set; }
        public List<ManchaEvento> Eventos { get; set; }
        /// <summary>
        /// Hours per event type; a type with no events has no key.
        /// </summary>
        public Dictionary<string, decimal> HorasPorTipo { get; set; }
    }

    public class GuardarHoraExtraRequest
    {
        public string IdHorario { get; set; }
        public int DiaSemana { get; set; }
        public string HoraInicio { get; set; }
        public string HoraFim { get; set; }
        public string Descricao { get; set; }
    }

    public class GuardarManchaHorariaRequest
    {
        public string IdHorario { get; set; }
        public int AnoLetivo { get; set; }
        /// <summary>
        /// Starts empty, so a request with no events clears the timetable when saved.
        /// </summary>
        public List<ManchaEvento> Eventos { get; set; } = new List<ManchaEvento>();
    }

    /// <summary>Recreate the load maps of the week holding Data from the classes' timetables.</summary>
    public class RecriarManchaHorariaSemanaRequest
    {
        public DateTime Data { get; set; }
        public bool IncluirSemDocenteAtribuido { get; set; }
    }

    /// <summary>Hours of a class's subject with no teacher, for a school and recruitment group.</summary>
    public class ManchaHorariaNecessidade
    {
        public int AnoLetivo { get; set; }
        public string IdEscola { get; set; }
        public string CodigoGrupo { get; set; }
        public int IdTurma { get; set; }
        public string Turma { get; set; }
        public int IdDisciplina { get; set; }
        public string Disciplina { get; set; }
        /// <summary>
        /// Summed from the unassigned lessons. Horas starts equal to it and takes the saved value
        /// when one exists.
        /// </summary>
        public decimal HorasSemDocente { get; set; }
        public decimal Horas { get; set; }
        public string Observacoes { get; set; }
    }

    public class TotalNecessidades
    {
        public string IdEscola { get; set; }
        /// <summary>
        /// "" for needs with no recruitment group.
        /// </summary>
        public string CodigoGrupo { get; set; }
        public string Grupo { get; set; }
        public decimal Horas { get; set; }
    }

    /// <summary>The recruitment group of a subject (of one class, or of all when IdTurma is 0).</summary>
    public class GrupoRecrutamentoDisciplina
    {
        public int Id { get; set; }
        public int IdDisciplina { get; set; }
        public string Disciplina { get; set; }
        public int IdTurma { get; set; }
        public string Turma { get; set; }
        public string CodigoGrupo { get; set; }
        public string Grupo { get; set; }
    }

    public class TurmaDisciplinas
    {
        public int IdTurma { get; set; }
        public string Turma { get; set; }
        public List<string> Disciplinas { get; set; } = new List<string>();
    }

    public class AgseDashboard
    {
        /// <summary>
        /// Distinct teachers with a timetable in the year, excluding teacher 0.
        /// </summary>
        public int Docentes { get; set; }
        public int Horarios { get; set; }
        public decimal HorasLetivas { get; set; }
        public decimal HorasNaoLetivas { get; set; }
        public decimal HorasExtra { get; set; }
        public decimal HorasNecessidades { get; set; }
        public int TurmasSemCorrespondencia { get; set; }
        public int Exportacoes { get; set; }
    }

    public class ExportacaoResumo
    {
        public int Id { get; set; }
        public string Tipo { get; set; }
        public DateTime Data { get; set; }
        public string Utilizador { get; set; }
        public string Relatorio { get; set; }
    }
}
