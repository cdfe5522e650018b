namespace InovarServices.DALDTOs
{
    public class DTOTurmas
    {
        public int PK_Turma { get; set; }

        public DTOTurmas()
        {
        }

        public DTOTurmas(int pkTurma)
        {
            PK_Turma = pkTurma;
        }
    }
}
