/*
 * Full form of a class minute, extending AtaDTSimples, with its agenda as a list of
 * AtaOrdemTrabalho items of id and text.
 */
using System.Collections.Generic;


namespace galnevex.API.Models.Turmas
{
    public class AtaDT : AtaDTSimples
    {
        public bool Encerrada { get; set; }
        public int IdSala { get; set; }
        public int NumeroAta { get; set; }
        public List<AtaOrdemTrabalho> OrdemTrabalho { get; set; }
        public string TextoAta { get; set; }
    }

    public class AtaOrdemTrabalho
    {
        public int Id { get; set; }
        public string Texto { get; set; }
    }
}
