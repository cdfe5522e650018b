/*
 * One summary offered for copying, shown with its class, subject, date and text, and a flag saying
 * whether it has resources.
 */
using System;

namespace galnevex.API.Models.Sumarios
{
    public class SumarioParaCopiar
    {
        public int IdSumario { get; set; }
        public int IdAplicacao { get; set; }
        public string Turma { get; set; }
        public string Disciplina { get; set; }
        public DateTime Data { get; set; }
        public string Texto { get; set; }
        public bool TemRecursos { get; set; }
    }
}
