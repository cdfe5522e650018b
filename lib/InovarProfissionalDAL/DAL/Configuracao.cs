/*
 * Reads one school's settings row from the InovarGlobal database, chosen by the value of any one
 * column, into a Configuracao. UtilService reads each school year's lesson-time value for a school
 * code.
 */
using Dapper;
using InovarDal;
using SubSonic;
using System.Linq;

namespace InovarProfissionalDAL.DAL
{
    /// <summary>A school's settings row, loaded by the value of one of its columns.</summary>
    public class Configuracao
    {
        public static readonly TableSchema.Table Schema = new TableSchema.Table(nameof(Configuracao));

        public struct Columns
        {
            public const string Fk_Escola = nameof(Fk_Escola);
        }

        public int Fk_Escola { get; set; }
        public bool SumariosPorHoraInicioFim { get; set; }
        public bool AnoCurricular123 { get; set; }
        public bool OrdemPautasAlfabetica { get; set; }
        public bool NumeroNaPautaProcesso { get; set; }

        public Configuracao()
        {
        }

        /// <summary>
        /// When no row matches, every property keeps its default (0 or false). When several rows
        /// match, only the first is copied.
        /// </summary>
        public Configuracao(string column, object value)
        {
            using (var db = Connections.Open("InovarGlobal"))
            {
                // The column name is written into the SQL between double quotes, with any double
                // quotes removed from it. Only the value is sent as a parameter.
                var row = db.Query<Configuracao>("SELECT * FROM Configuracao WHERE \"" + column.Replace("\"", "") + "\" = @value", new { value }).FirstOrDefault();
                if (row == null) return;
                Fk_Escola = row.Fk_Escola;
                SumariosPorHoraInicioFim = row.SumariosPorHoraInicioFim;
                AnoCurricular123 = row.AnoCurricular123;
                OrdemPautasAlfabetica = row.OrdemPautasAlfabetica;
                NumeroNaPautaProcesso = row.NumeroNaPautaProcesso;
            }
        }
    }

    public class UtilService
    {
        /// <summary>The minutes of a lesson time per school year, as the school set them.</summary>
        public System.Collections.Generic.Dictionary<int, double> ConstroiValorFormulaParaMinutosTempoLectivo(int pkEscola, string codigoEscola)
        {
            using (var db = Connections.Open("InovarGlobal"))
            {
                // Builds a map from school year to value; a school year that appears twice makes
                // ToDictionary throw.
                return db.Query<(int AnoLetivo, double Valor)>("SELECT AnoLetivo, Valor FROM MinutosTempoLectivo WHERE CodigoEscola = @codigoEscola",
                    new { codigoEscola }).ToDictionary(v => v.AnoLetivo, v => v.Valor);
            }
        }
    }
}
