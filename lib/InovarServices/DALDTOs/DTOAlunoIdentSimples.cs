/*
 * Plain holder of a student's key, process number, name and NIF, with no logic.
 */
namespace InovarServices.DALDTOs
{
    /// <summary>A student's identity record.</summary>
    public class DTOAlunoIdentSimples
    {
        public int PK_Aluno { get; set; }
        public int Processo { get; set; }
        public string Nome { get; set; }
        public string NIF { get; set; }
    }
}
