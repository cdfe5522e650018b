/*
 * Pairs a local freguesia name with its corresponding name, plus both record ids.
 */
namespace galnevex.API.Models.InovarPessoal.SIOE
{
    public class FreguesiasSIOE
    {
        public int Id { get; set; }
        public int IdFreguesia { get; set; }
        public string FreguesiaInovar { get; set; }
        public string FreguesiaCorrespondencia { get; set; }
    }
}
