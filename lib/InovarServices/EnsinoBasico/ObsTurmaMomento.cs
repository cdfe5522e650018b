/*
 * Holds a class's observation text for one assessment moment, with the moment's id, its
 * OrganizacaoPeriodo and a user string.
 */
using InovarDal.IdentOrmModel;

namespace InovarServices.EnsinoBasico
{
    /// <summary>A class's observation for one assessment moment.</summary>
    public class ObsTurmaMomento
    {
        public int Id { get; set; }
        public int IdTurma { get; set; }
        public int IdMomento { get; set; }
        public OrganizacaoPeriodo Momento { get; set; }
        public string Observacao { get; set; }
        public string User { get; set; }
    }
}
