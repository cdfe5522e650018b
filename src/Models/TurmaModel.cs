/*
 * Extends TurmaSimples with year, school, course, organization and staff identifiers, plus
 * attendance day and time values. It adds one computed display name that joins the final
 * school-year name to the class name.
 */
using galnevex.API.Models.Turmas;
using InovarMais.Core.Shared;

namespace galnevex.API.Models
{
    public class TurmaModel : TurmaSimples
    {
        public TurmaModel()
        {
        }

        public int IdAno { get; set; }
        public int IdEscolaAgrupamento { get; set; }
        public int IdOrganizacao { get; set; }
        public string AnoEscolar { get; set; }

        public string NomeAnoEscolarFinal { get; set; }

        public string NomeEscola { get; set; }
        public bool MigrouTurmaNovoAno { get; set; }
        public int IdCurso { get; set; }
        public string Curso { get; set; }
        public int IdDirectorTurma { get; set; }
        public int DiaSemanaAtende_DT { get; set; }
        public int IdGestor { get; set; }
        /// <summary>
        /// Start and end times are kept as strings, and no format is enforced here.
        /// </summary>
        public string HoraInicioAtendimentoDT { get; set; }
        public string HoraTermoAtendimentoDT { get; set; }
        public int AnoLectivo { get; set; }
        public InovarServices.ModalidadeDeEnsino ModalidadeEnsino { get; set; }
        public string IDQuestionarioCaracterizacao { get; set; }
        public int IdSubDirectorTurma { get; set; }
        /// <summary>
        /// Defaults to AppItem.Inovar when no other value is assigned.
        /// </summary>
        public AppItem AppItem { get; set; } = AppItem.Inovar;
        public int IdProfessorSecretario { get; set; }

        /// <summary>
        /// Plain concatenation with a single space. "7" and "A" give "7 A", and a null
        /// NomeAnoEscolarFinal gives " A" with a leading space.
        /// </summary>
        public string NomeTurmaComNomeAnoEscolar
        {
            get { return this.NomeAnoEscolarFinal + " " + this.NomeTurma; }
        }
    }
}
