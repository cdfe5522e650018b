using System;

namespace InovarDal.IdentOrmModel
{
    /// <summary>A way of dividing a school year into periods.</summary>
    public class Organizacao
    {
        /// <summary>The kinds of division, with the numbers of galnevex.API.Models.TipoOrganizacao.</summary>
        public enum TipoOrganizacao
        {
            Classica,
            Semestre,
            Trimestre,
            PeriodosClassicos
        }

        public int Id { get; set; }
        public int AnoLetivo { get; set; }
        public string Designacao { get; set; }
        public TipoOrganizacao Tipo { get; set; }
    }

    /// <summary>A period of an organization; an interim one lies inside a base period.</summary>
    public class OrganizacaoPeriodo
    {
        public int Id { get; set; }
        public int IdOrganizacao { get; set; }
        public int IdOrganizacaoPeriodoBase { get; set; }
        public string Designacao { get; set; }
        public string DesignacaoCurta { get; set; }
        public string DesignacaoExtensaIntercalarCurta { get; set; }
        public DateTime Inicio { get; set; }
        public DateTime Fim { get; set; }
        public bool Ativo { get; set; }
        public bool Intercalar { get; set; }
        public int PeriodoClassico { get; set; }
    }
}
