namespace InovarServices.Semestres
{
    /// <summary>A class assessed by semesters, and the organization whose semesters it follows.</summary>
    public class ConfigTurmaAvaliacaoSemestres
    {
        public bool UsaSemestres { get; set; }
        public int IdOrganizacao { get; set; }
        public System.Collections.Generic.List<InovarDal.IdentOrmModel.OrganizacaoPeriodo> Periodos { get; set; } = new System.Collections.Generic.List<InovarDal.IdentOrmModel.OrganizacaoPeriodo>();
    }
}
