/*
 * Builds Telerik reports. Imprime hands a new, empty Report to the subclass's Preenche together
 * with the data and typeface, and ToPDF renders any report to PDF bytes.
 */
using Telerik.Reporting;
using Telerik.Reporting.Processing;

namespace InovarMais.Reporting
{
    /// <summary>Fills a report from its data, in the given typeface.</summary>
    public abstract class ImpressorRelatorio<T>
    {
        public Report Imprime(T dados, string tipoLetra)
        {
            var relatorio = new Report();
            Preenche(relatorio, dados, tipoLetra);
            return relatorio;
        }

        /// <summary>
        /// The subclass adds every item, because the report starts empty.
        /// </summary>
        protected abstract void Preenche(Report relatorio, T dados, string tipoLetra);
    }
}

namespace InovarMais.Reporting.Utils
{
    public static class ReportExtensions
    {
        public static byte[] ToPDF(this Report relatorio)
        {
            return new ReportProcessor().RenderReport("PDF", relatorio).DocumentBytes;
        }
    }
}
