/*
 * Plain data holder for a class row, holding its year, grade, course, school and the keys of the
 * people assigned to it. FK_DirectorTurma holds a teacher key, since the class-director queries
 * compare it with a teacher's id. The director's attendance day and times are numbers and text,
 * and the properties ending in an underscore carry ModalidadeDeEnsino and AppItem values.
 */
using InovarMais.Core.Shared;

namespace InovarServices.DALDTOs
{
    public class DTOTurmas
    {
        public int PK_Turma { get; set; }
        public string NomeTurma { get; set; }
        public int AnoLectivo { get; set; }
        public int FK_Ano { get; set; }
        public string AnoEscolar { get; set; }
        public string NomeAnoEscolarFinal { get; set; }
        public int FK_Curso { get; set; }
        public string Curso { get; set; }
        public int FK_DirectorTurma { get; set; }
        public int FK_SubDirectorTurma { get; set; }
        public int FK_Gestor { get; set; }
        public int FK_NivelEnsino { get; set; }
        public int FK_EscolaAgrupamento { get; set; }
        public int FK_ProfessorSecretario { get; set; }
        public int DiaSemanaAtende_DT { get; set; }
        public string HoraInicioAtendimentoDT { get; set; }
        public string HoraTermoAtendimentoDT { get; set; }
        public string IDQuestionarioCaracterizacao { get; set; }
        public bool MigrouTurmaNovoAno { get; set; }
        public ModalidadeDeEnsino ModalidadeEnsino_ { get; set; }
        public AppItem AppItem_ { get; set; }
        public string NomeEscola { get; set; }

        public DTOTurmas()
        {
        }

        /// <summary>
        /// Sets only PK_Turma; every other property stays at its default, so a consumer gets the
        /// key and nothing else.
        /// </summary>
        public DTOTurmas(int pkTurma)
        {
            PK_Turma = pkTurma;
        }
    }
}
