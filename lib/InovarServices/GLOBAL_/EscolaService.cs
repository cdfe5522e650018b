using Dapper;
using InovarDal;
using System.Linq;

namespace InovarServices.GLOBAL_
{
    public class DadosEscola
    {
        public int Pk_Escola { get; set; }
        public string NomeImpressao { get; set; }
    }

    public class EscolaService
    {
        public DadosEscola Get_DadosEscola(int pkEscola)
        {
            using (var db = Connections.Open("InovarGlobal"))
            {
                return db.Query<DadosEscola>("SELECT Pk_Escola, NomeImpressao FROM Escola WHERE Pk_Escola = @pkEscola", new { pkEscola }).FirstOrDefault();
            }
        }
    }
}
