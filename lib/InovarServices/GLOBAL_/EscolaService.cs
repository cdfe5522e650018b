/*
 * Reads school and teaching-level data from the "InovarGlobal" database through Dapper, each
 * method opening its own connection and returning one scalar or one mapped row. Escola.Listar
 * wraps Get_DadosEscola and returns an empty DadosEscola when no row matches, so its callers never
 * receive null. The lookups that can find nothing return 0 or "" in place of null. The methods
 * share no state, so they can be called in any order.
 */
using Dapper;
using InovarDal;
using System.Linq;

namespace InovarServices.GLOBAL_
{
    /// <summary>
    /// Dapper fills this from the columns in Get_DadosEscola's SELECT by name, so each property has
    /// to keep matching a column or alias there.
    /// </summary>
    public class DadosEscola
    {
        public int Pk_Escola { get; set; }
        public string NomeImpressao { get; set; }
        public bool CalculaContagemPelasHoras { get; set; }
        public string CodigoEscola { get; set; }
        public int Fk_TipoContratoME { get; set; }
        public string Email { get; set; }
        public string Fax { get; set; }
        public string Telefone { get; set; }
        public string Morada { get; set; }
    }

    public class Escola
    {
        public DadosEscola Listar(int pkEscola)
        {
            // An unknown pkEscola yields an object with every property left at its default.
            return new EscolaService().Get_DadosEscola(pkEscola) ?? new DadosEscola();
        }
    }

    public partial class EscolaService
    {
        /// <summary>The id of a teaching level in a school of the group; 0 when there is none.</summary>
        public int DaPKEscolaAgrupamentoNivelEnsino(int idEscolaAgrupamento, int idNivel)
        {
            using (var db = Connections.Open("InovarGlobal"))
            {
                // int? lets a missing row come back as null, which ?? turns into 0; if several
                // rows match, the first one read wins.
                return db.ExecuteScalar<int?>(
                    "SELECT Pk_EscolaAgrupamentoNivelEnsino FROM EscolaAgrupamentoNivelEnsino WHERE Fk_EscolaAgrupamento = @idEscolaAgrupamento AND Fk_NivelEnsino = @idNivel",
                    new { idEscolaAgrupamento, idNivel }) ?? 0;
            }
        }

        /// <summary>True for a school of the Azores (its own assessment rules).</summary>
        public bool VerificaEscolaAcores(int pkEscola)
        {
            using (var db = Connections.Open("InovarGlobal"))
            {
                // IFNULL turns a null Acores into 0, and only a stored value of exactly 1 gives
                // true.
                return db.ExecuteScalar<int>("SELECT IFNULL(Acores, 0) FROM Escola WHERE Pk_Escola = @pkEscola", new { pkEscola }) == 1;
            }
        }

        /// <summary>True for a school of the mainland (neither the Azores nor Madeira).</summary>
        public static bool VerificaEscolaContinente(int pkEscola)
        {
            using (var db = Connections.Open("InovarGlobal"))
            {
                // COUNT(*) always returns one row, so an unknown id gives 0 and false; a null
                // Acores or Madeira fails "= 0" in SQL, so such a school is not counted as
                // mainland.
                return db.ExecuteScalar<int>("SELECT COUNT(*) FROM Escola WHERE Pk_Escola = @pkEscola AND Acores = 0 AND Madeira = 0", new { pkEscola }) > 0;
            }
        }

        /// <summary>The school's code in the national school network; 0 when unknown.</summary>
        public int DaCodigoEscolaMISI(int pkEscola)
        {
            using (var db = Connections.Open("InovarGlobal"))
            {
                return db.ExecuteScalar<int?>("SELECT CodigoMISI FROM Escola WHERE Pk_Escola = @pkEscola", new { pkEscola }) ?? 0;
            }
        }

        public DadosEscola Get_DadosEscola(int pkEscola)
        {
            using (var db = Connections.Open("InovarGlobal"))
            {
                // FirstOrDefault gives null when no school matches. IFNULL keeps a null
                // Fk_TipoContratoME from reaching the int property as null.
                return db.Query<DadosEscola>("SELECT Pk_Escola, NomeImpressao, CalculaContagemPelasHoras, CodigoEscola, IFNULL(Fk_TipoContratoME, 0) AS Fk_TipoContratoME, Email, Fax, Telefone, Morada FROM Escola WHERE Pk_Escola = @pkEscola", new { pkEscola }).FirstOrDefault();
            }
        }
    }
}

namespace InovarServices.GLOBAL_
{
    public partial class EscolaService
    {
        /// <summary>The school's tax number.</summary>
        public static string GetNIFEscola(int pkEscola, InovarMais.Core.Shared.AppItem app)
        {
            using (var db = Connections.Open("InovarGlobal"))
            {
                // A null NIF and a missing school both come back as "".
                return db.ExecuteScalar<string>("SELECT NIF FROM Escola WHERE Pk_Escola = @pkEscola", new { pkEscola }) ?? "";
            }
        }
    }
}
