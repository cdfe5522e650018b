/*
 * Plain property containers for a calendar view. Agenda groups two lists of EventoAgenda entries
 * and a list of strings. Each EventoAgenda is one timed entry with start and end times, class,
 * teacher and subject ids, a text and a flag.
 */
using System;
using System.Collections.Generic;

namespace galnevex.API.Models.Avaliacoes
{
    public class Agenda
    {
        public List<EventoAgenda> Horario { get; set; }
        public List<EventoAgenda> Eventos { get; set; }
        public List<string> MarcacoesMes { get; set; }
    }

    public class EventoAgenda
    {
        public int Id { get; set; }
        public DateTime Inicio { get; set; }
        public DateTime Fim { get; set; }
        public string Descricao { get; set; }
        public int IdTurma { get; set; }
        public int IdProfessor { get; set; }
        public int IdDisciplina { get; set; }
        public string Disciplina { get; set; }
        public DateTime CreatedOn { get; set; }
        public bool IsPAA { get; set; }
    }
}
