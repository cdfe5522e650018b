/*
 * Plain holder of a teacher row's key, name, NumeroContribuinte and NumID, as
 * ProfessorService.GetProfessor fills it.
 */
namespace InovarServices.DALDTOs
{
    public class DTOProfessores
    {
        public int Pk_Professor { get; set; }
        public string Nome { get; set; }
        public string NumeroContribuinte { get; set; }
        public string NumID { get; set; }
    }
}
