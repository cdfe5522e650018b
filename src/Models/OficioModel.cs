/*
 * Models the recipients of a document. OficioDestinatarioSimples holds one recipient's name,
 * address, kind and generation state. OficioDestinatario groups three such recipients (Aluno, EE,
 * Outro) with the student's identifiers, and uses the ParaAluno, ParaEE and ParaOutro flags to
 * mark which of them apply.
 */
using InovarMais.Core.Shared;

namespace galnevex.API.Models
{
    public class OficioDestinatarioSimples
    {
        public int Id { get; set; } = 0;
        public string Nome { get; set; }
        public string Residencia { get; set; }
        public string CodPostal { get; set; }
        public string Localidade { get; set; }
        public int IdCodPostal { get; set; } = 0;
        public string AoCuidado { get; set; }
        public int TipoEE { get; set; } = 0;

        public TipoDestinatario Tipo { get; set; }
        public bool Gerado { get; set; } = false;
        /// <summary>
        /// Stays null until a value is assigned. Gerado likewise starts false.
        /// </summary>
        public int? IdComunicacao { get; set; } = null;

        public OficioDestinatarioSimples() { }

        /// <summary>
        /// Copies only the identity and address values. AoCuidado, Gerado and IdComunicacao keep
        /// their defaults, so they must be set separately.
        /// </summary>
        public OficioDestinatarioSimples(TipoDestinatario tipo, int id, string nome, string resi, string cp, string local, int idCP, int tipoEE)
        {
            this.Tipo = tipo;
            this.Id = id;
            this.Nome = nome;
            this.Residencia = resi;
            this.CodPostal = cp;
            this.Localidade = local;
            this.IdCodPostal = idCP;
            this.TipoEE = tipoEE;
        }

        /// <summary>
        /// Joins the given name and the enum name of Tipo with an underscore and adds ".pdf". For
        /// example, nomeAluno "Ana" gives "Ana_" plus Tipo's name plus ".pdf". The name is not
        /// altered, so any characters in nomeAluno pass into the file name.
        /// </summary>
        public string BuildReportName(string nomeAluno)
        {
            return string.Format("{0}_{1}.pdf", nomeAluno, this.Tipo.ToString());
        }
    }

    public class OficioDestinatario
    {
        /// <summary>
        /// All three recipients are created up front and are never null unless replaced. Whether
        /// each one is used depends on the Para flags, not on its contents.
        /// </summary>
        public OficioDestinatarioSimples Aluno { get; set; } = new OficioDestinatarioSimples();
        public OficioDestinatarioSimples EE { get; set; } = new OficioDestinatarioSimples();
        public OficioDestinatarioSimples Outro { get; set; } = new OficioDestinatarioSimples();
        public int IdAluno { get; set; }
        public int IdMatricula { get; set; }
        public string NomeAluno { get; set; }
        public int NumeroProcesso { get; set; }
        public int NumeroOrdem { get; set; }
        public string IdOficio { get; set; }
        public AppItem App { get; set; }
        public bool ParaAluno { get; set; }
        public bool ParaEE { get; set; }
        public bool ParaOutro { get; set; }

        public OficioDestinatario() { }
    }
}
