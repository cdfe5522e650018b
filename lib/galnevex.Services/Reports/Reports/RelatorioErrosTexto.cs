using InovarMais.Reporting.Utils;
using Telerik.Reporting;

namespace galnevex.Services.Reports.Reports
{
    /// <summary>A report of error lines as PDF: its title and the text.</summary>
    public static class RelatorioErrosTexto
    {
        public static byte[] Pdf(string titulo, string texto)
        {
            var report = new Report();
            report.Items.Add(new TextBox { Value = titulo, FontSize = 14, Bold = true });
            report.Items.Add(new TextBox { Value = texto });
            return report.ToPDF();
        }
    }
}
