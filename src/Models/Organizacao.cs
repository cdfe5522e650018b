/*
 * One organization record for a school year, with its type, an availability flag and two further
 * flags.
 */
namespace galnevex.API.Models
{
    public class Organizacao
    {
        public int Id { get; set; }

        public int AnoLetivo { get; set; }

        public string Designacao { get; set; }

        public bool PDAPorAno { get; set; }

        public bool Base { get; set; }

        public TipoOrganizacao Tipo { get; set; }

        public bool Disponivel { get; set; }
    }
}
