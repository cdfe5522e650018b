/*
 * Plain holder pairing a Pk_Disciplina key with its NomeExtenso text.
 */
namespace InovarServices.DALDTOs
{
    public class DTODisciplina
    {
        public int Pk_Disciplina { get; set; }
        public string NomeExtenso { get; set; }
    }
}
