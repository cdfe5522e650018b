/*
 * One file's bytes and name, together with two ids, a number and a description.
 */
namespace galnevex.API.Models.Turmas
{
    public class FicheiroAta
    {
        public int IdFile { get; set; }
        public int IdLigacaoFile { get; set; }
        public byte[] File { get; set; }
        public string FileName { get; set; }
        public int Num { get; set; }
        public string Descricao { get; set; }
    }
}
