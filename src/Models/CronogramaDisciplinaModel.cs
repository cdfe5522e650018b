/*
 * Shapes for a subject schedule report. CronogramaDisciplinasResponse holds one flag and a list of
 * CronogramaDisciplinaModel, and each of those holds a list of CronogramaModuloModel. The subject
 * level and the module level share the same tempo counters, dates and flags.
 */
using System;
using System.Collections.Generic;

namespace galnevex.API.Models
{
    public class CronogramaDisciplinaModel
    {
        public int DisciplinaId { get; set; }
        public int Turno { get; set; }
        public int GrupoOpcaoDisciplinarId { get; set; }
        public int OfertaCurricularId { get; set; }
        public int OfertaTurnoId { get; set; }
        public string Disciplina { get; set; }
        public string Professores { get; set; }
        /// <summary>
        /// The counts are double, so fractional values are allowed.
        /// </summary>
        public double TemposCurriculares { get; set; }
        public double TemposDados { get; set; }
        public double TemposFalta { get; set; }
        /// <summary>
        /// Nullable, so a subject or module can have no start or end date set.
        /// </summary>
        public DateTime? DataInicio { get; set; }
        public DateTime? DataTermo { get; set; }
        public bool TemMaisTemposAposDataFim { get; set; }
        public double TemposQueFaltamNoHorario { get; set; }

        public List<CronogramaModuloModel> Modulos { get; set; }
    }

    public class CronogramaModuloModel
    {
        public int Ordem { get; set; }
        public string Modulo { get; set; }
        public string Codigo { get; set; }
        public string Docentes { get; set; }
        public double TemposCurriculares { get; set; }
        public double TemposDados { get; set; }
        public double TemposFalta { get; set; }
        public DateTime? DataInicio { get; set; }
        public DateTime? DataTermo { get; set; }
        public bool TemMaisTemposAposDataFim { get; set; }
        public double TemposQueFaltamNoHorario { get; set; }
    }

    public class CronogramaDisciplinasResponse
    {
        /// <summary>
        /// One flag for the whole response rather than one per subject.
        /// </summary>
        public bool UsaHoras { get; set; }
        public List<CronogramaDisciplinaModel> Disciplinas { get; set; }
    }
}
