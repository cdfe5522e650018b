/*
 * Holds one booking with its keys, description, day and start and end times kept as text. The two
 * methods combine the day with a parsed time to give full timestamps.
 */
using System;

namespace InovarServices.DALDTOs
{
    /// <summary>A booking in a class's test calendar.</summary>
    public class DTOAgenda
    {
        public int Pk_ProfessorAgenda { get; set; }
        public int Fk_Turma { get; set; }
        public int Fk_Professor { get; set; }
        public int Fk_Disciplina { get; set; }
        public string Descricao { get; set; }
        public DateTime Data { get; set; }
        public string HoraInicio { get; set; }
        public string HoraTermo { get; set; }
        public string Disciplina { get; set; }
        public DateTime CreatedOn { get; set; }

        public DTOAgenda()
        {
        }

        public DTOAgenda(int id, int idTurma, int idProfessor, int idDisciplina, string descricao, DateTime data, string horaInicio, string horaTermo,
            string disciplina, DateTime createdOn)
        {
            Pk_ProfessorAgenda = id;
            Fk_Turma = idTurma;
            Fk_Professor = idProfessor;
            Fk_Disciplina = idDisciplina;
            Descricao = descricao;
            Data = data;
            HoraInicio = horaInicio;
            HoraTermo = horaTermo;
            Disciplina = disciplina;
            CreatedOn = createdOn;
        }

        /// <summary>
        /// Data.Date drops any time already on Data, then adds HoraInicio parsed by
        /// TimeSpan.TryParse. Example: "10:30" gives 10:30 that day; null, empty or unparsable text
        /// gives midnight.
        /// </summary>
        public DateTime DataInicio() => Data.Date.Add(TimeSpan.TryParse(HoraInicio, out var h) ? h : TimeSpan.Zero);

        /// <summary>
        /// Same rule for HoraTermo, so a missing end time also falls back to midnight of the day.
        /// </summary>
        public DateTime DataTermo() => Data.Date.Add(TimeSpan.TryParse(HoraTermo, out var h) ? h : TimeSpan.Zero);
    }
}
