using Dapper;
using SubSonic;
using System.Linq;

namespace InovarDal.DALENSINOBASICO
{
    /// <summary>
    /// A school's settings row.
    /// </summary>
    public class Configuracao
    {
        public static readonly TableSchema.Table Schema = new TableSchema.Table(nameof(Configuracao));

        public struct Columns
        {
            public const string Fk_Escola = nameof(Fk_Escola);
            public const string UrlManuais = nameof(UrlManuais);
        }

        public int Fk_Escola { get; set; }
        public bool OrdenarPautasAlfabeticamente { get; set; }
        public bool NumeroNaPautaProcesso { get; set; }
        /// <summary>
        /// Defaults to true, so when no row matches, this stays true while the other flags stay
        /// false.
        /// </summary>
        public bool VeSeAlunoJaTemSumario { get; set; } = true;
        public bool PDAsPriCicloPorDisciplina { get; set; }

        public Configuracao()
        {
        }

        /// <summary>The row whose column has that value; the defaults when there is none.</summary>
        public Configuracao(string column, object value)
        {
            using (var db = Connections.Open("InovarGlobal"))
            {
                // The column name is spliced in as a quoted identifier with double quotes
                // stripped. Only the value is a parameter. Only the first matching row is used.
                var row = db.Query<Configuracao>("SELECT * FROM Configuracao WHERE \"" + column.Replace("\"", "") + "\" = @value", new { value }).FirstOrDefault();
                // No match leaves every property at its default.
                if (row == null) return;
                Fk_Escola = row.Fk_Escola;
                OrdenarPautasAlfabeticamente = row.OrdenarPautasAlfabeticamente;
                NumeroNaPautaProcesso = row.NumeroNaPautaProcesso;
                VeSeAlunoJaTemSumario = row.VeSeAlunoJaTemSumario;
                PDAsPriCicloPorDisciplina = row.PDAsPriCicloPorDisciplina;
            }
        }
    }
}
