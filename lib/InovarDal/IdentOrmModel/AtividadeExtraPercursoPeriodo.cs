namespace InovarDal.IdentOrmModel
{
    /// <summary>How many extracurricular activities a student takes in a period.</summary>
    public class AtividadeExtraPercursoPeriodo
    {
        public int Id { get; set; }
        public int IdPeriodo { get; set; }
        public int MinAtividades { get; set; }
        public int MaxAtividades { get; set; }
    }
}
