/*
 * A plain data holder carrying a teacher id, a list of student id pairs, an entity kind, yes/no
 * flags for each related party, module and view strings, and detail lists that are either flat or
 * grouped per entity kind.
 */
using System.Collections.Generic;

namespace galnevex.API.Models
{
    public enum TipoEntidade
    {
        Aluno,
        Matricula,
        Pai,
        Mae,
        EE,
        Professor
    }

    public class RGPDObj
    {
        public int IdProfessor { get; set; }

        public List<IdsAlunoMatricula> Alunos { get; set; }
        public TipoEntidade Entidade { get; set; }

        public bool AddAlunos { get; set; }
        public bool AddMatrics { get; set; }
        public bool AddPais { get; set; }
        public bool AddMaes { get; set; }
        public bool AddEEs { get; set; }
        public bool AddEEsProprio { get; set; }

        public string Modulo { get; set; }
        public string Vista { get; set; }
        /// <summary>
        /// Detalhes starts as an empty list, while Alunos and DetalhesPorEntidade stay null until
        /// they are assigned.
        /// </summary>
        public List<string> Detalhes { get; set; } = new List<string>();
        public Dictionary<TipoEntidade, List<string>> DetalhesPorEntidade { get; set; }
    }
}
