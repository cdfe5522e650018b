/*
 * Plain data holders for the lesson-summary screens: one describes a teacher's discipline entry in
 * the summaries menu, the other one student's absence flags at a lesson. Each type has an empty
 * constructor and one that sets every property in declaration order, so positional arguments must
 * follow that order.
 */
namespace InovarProfissionalDAL.DALDTOs
{
    /// <summary>
    /// Menu entry for one discipline, tied to a shift offer through FK_OfertaTurno and to a class
    /// through FK_Turma. Ordem is carried as given.
    /// </summary>
    public class DTODisciplinasProfessorMenuSumariosWeb
    {
        public int PK_Disciplina { get; set; }
        public string Nome_Disciplina { get; set; }
        public int FK_OfertaTurno { get; set; }
        public string Chave { get; set; }
        public int FK_Turma { get; set; }
        public int Ordem { get; set; }

        /// <summary>
        /// Parameterless constructor, so object initialisers and property-setting mappers can
        /// create the type.
        /// </summary>
        public DTODisciplinasProfessorMenuSumariosWeb()
        {
        }

        /// <summary>
        /// Copies each argument into the property at the same position. No value is checked or
        /// trimmed.
        /// </summary>
        public DTODisciplinasProfessorMenuSumariosWeb(int pkDisciplina, string nomeDisciplina, int fkOfertaTurno, string chave, int fkTurma, int ordem)
        {
            PK_Disciplina = pkDisciplina;
            Nome_Disciplina = nomeDisciplina;
            FK_OfertaTurno = fkOfertaTurno;
            Chave = chave;
            FK_Turma = fkTurma;
            Ordem = ordem;
        }
    }

    /// <summary>A student's absences (one flag per kind) at one lesson time.</summary>
    public class DTOFaltasAlunoParaSumario
    {
        public int PK_LinhaMatriculaFalta { get; set; }
        public int FK_LinhaMatricula { get; set; }
        public int FK_Aluno { get; set; }
        public string Nome_Aluno { get; set; }
        public int Numero_Processo { get; set; }
        public int Numero_Ordem { get; set; }
        /// <summary>
        /// The absence kinds are int flags rather than bools, unlike Dispensado.
        /// </summary>
        public int Falta_Injustificada { get; set; }
        public int Falta_Justificada { get; set; }
        public int Falta_Material { get; set; }
        public int Falta_Disciplinar { get; set; }
        public int Falta_Pontualidade { get; set; }
        public bool Dispensado { get; set; }

        /// <summary>
        /// Parameterless constructor for object initialisers and property-setting mappers.
        /// </summary>
        public DTOFaltasAlunoParaSumario()
        {
        }

        /// <summary>
        /// Twelve positional arguments: the six identity fields, then the five absence kinds in
        /// property order, then Dispensado. Swapping two adjacent int arguments still compiles, so
        /// call sites must keep this order.
        /// </summary>
        public DTOFaltasAlunoParaSumario(int pkLinhaMatriculaFalta, int fkLinhaMatricula, int fkAluno, string nomeAluno, int numeroProcesso, int numeroOrdem,
            int faltaInjustificada, int faltaJustificada, int faltaMaterial, int faltaDisciplinar, int faltaPontualidade, bool dispensado)
        {
            PK_LinhaMatriculaFalta = pkLinhaMatriculaFalta;
            FK_LinhaMatricula = fkLinhaMatricula;
            FK_Aluno = fkAluno;
            Nome_Aluno = nomeAluno;
            Numero_Processo = numeroProcesso;
            Numero_Ordem = numeroOrdem;
            Falta_Injustificada = faltaInjustificada;
            Falta_Justificada = faltaJustificada;
            Falta_Material = faltaMaterial;
            Falta_Disciplinar = faltaDisciplinar;
            Falta_Pontualidade = faltaPontualidade;
            Dispensado = dispensado;
        }
    }
}
