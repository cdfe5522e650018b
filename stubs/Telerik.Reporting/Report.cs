// Stand-in for the Telerik Reporting renderer, which can't be had here: a report is a list of
// text boxes, and rendering it as "PDF" lays them out top to bottom on A4 pages (PdfPig), in
// the standard Helvetica fonts (so without accents).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using System.Linq;
using UglyToad.PdfPig.Core;
using UglyToad.PdfPig.Fonts.Standard14Fonts;
using UglyToad.PdfPig.Writer;

namespace Telerik.Reporting
{
    public class Report
    {
        public List<TextBox> Items { get; } = new List<TextBox>();
    }

    public class TextBox
    {
        public string Value { get; set; }
        public double FontSize { get; set; } = 11;
        public bool Bold { get; set; }
    }
}

namespace Telerik.Reporting.Processing
{
    public class RenderingResult
    {
        public byte[] DocumentBytes { get; set; }
    }

    public class ReportProcessor
    {
        const double Largura = 595, Altura = 842, Margem = 50;

        public RenderingResult RenderReport(string format, Report report)
        {
            if (!string.Equals(format, "PDF", StringComparison.OrdinalIgnoreCase))
                throw new NotSupportedException(format);

            var builder = new PdfDocumentBuilder();
            var normal = builder.AddStandard14Font(Standard14Font.Helvetica);
            var negrito = builder.AddStandard14Font(Standard14Font.HelveticaBold);
            var page = builder.AddPage(Largura, Altura);
            var y = Altura - Margem;
            foreach (var item in report.Items)
            {
                var maxCaracteres = (int)((Largura - 2 * Margem) / (item.FontSize * 0.5));
                foreach (var linha in Linhas(item.Value ?? "", maxCaracteres))
                {
                    if (y < Margem)
                    {
                        page = builder.AddPage(Largura, Altura);
                        y = Altura - Margem;
                    }
                    page.AddText(SemAcentos(linha), item.FontSize, new PdfPoint(Margem, y), item.Bold ? negrito : normal);
                    y -= item.FontSize * 1.4;
                }
                y -= item.FontSize * 0.6;
            }
            return new RenderingResult { DocumentBytes = builder.Build() };
        }

        /// <summary>The text in the characters the standard fonts hold: accents dropped, others as "?".</summary>
        static string SemAcentos(string texto)
        {
            return new string(texto.Normalize(NormalizationForm.FormD)
                .Where(c => CharUnicodeInfo.GetUnicodeCategory(c) != UnicodeCategory.NonSpacingMark)
                .Select(c => c < 128 ? c : '?').ToArray());
        }

        /// <summary>The text's lines, each cut at word breaks to the given width.</summary>
        static IEnumerable<string> Linhas(string texto, int maxCaracteres)
        {
            foreach (var paragrafo in texto.Replace("\r\n", "\n").Split('\n'))
            {
                var linha = "";
                foreach (var palavra in paragrafo.Split(' ').Where(p => p.Length > 0))
                {
                    if (linha.Length > 0 && linha.Length + 1 + palavra.Length > maxCaracteres)
                    {
                        yield return linha;
                        linha = "";
                    }
                    linha = linha.Length == 0 ? palavra : linha + " " + palavra;
                }
                yield return linha;
            }
        }
    }
}
