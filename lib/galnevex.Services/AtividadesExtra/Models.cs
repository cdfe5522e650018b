using System;
using System.Collections.Generic;

namespace galnevex.Services.AtividadesExtra.Models
{
    /// <summary>An extracurricular activity of a school year, with its teachers and the school years (grades) it is for.</summary>
    public class AtividadeExtra
    {
        public int Id { get; set; }
        public int AnoLetivo { get; set; }
        public string Nome { get; set; }
        public string Descricao { get; set; }
        /// <summary>True for an activity chosen inside a pathway.</summary>
        public bool IsPercurso { get; set; }
        /// <summary>0 for no limit.</summary>
        public int Vagas { get; set; }
        public List<int> Professores { get; set; } = new List<int>();
        public List<int> Anos { get; set; } = new List<int>();
    }

    public class AtividadeExtraSimples
    {
        public int Id { get; set; }
        public string Nome { get; set; }
    }

    /// <summary>A teacher who runs an activity.</summary>
    public class AtividadeExtraTecnico
    {
        public int IdProfessor { get; set; }
        public string Nome { get; set; }
    }

    /// <summary>An activity's places and enrolments.</summary>
    public class AtividadeExtraAnalise
    {
        public int IdAtividade { get; set; }
        public string Nome { get; set; }
        public int Vagas { get; set; }
        public int Inscritos { get; set; }
    }

    /// <summary>How many summaries a teacher wrote for an activity in a period.</summary>
    public class AtividadeExtraAnaliseSumarios
    {
        public int IdAtividade { get; set; }
        public string Nome { get; set; }
        public int Sumarios { get; set; }
        public DateTime? UltimoSumario { get; set; }
    }
}
