using ClosedXML.Excel;
using System.Data;
using System.IO;

namespace ManageExcel
{
    /// <summary>An .xlsx workbook made of tables, one sheet each.</summary>
    public class PretyXLS2007
    {
        readonly XLWorkbook workbook = new XLWorkbook();

        /// <summary>
        /// Adds the table as a sheet: a bold header row of the given height, columns fitted to their
        /// contents up to the given width, and an autofilter on the header when asked.
        /// </summary>
        public void AddShet(DataTable table, int alturaCabecalho, int larguraMaxima, string nome, bool autoFiltro)
        {
            var sheet = workbook.Worksheets.Add(nome);
            for (var c = 0; c < table.Columns.Count; c++)
            {
                sheet.Cell(1, c + 1).Value = table.Columns[c].ColumnName;
                for (var r = 0; r < table.Rows.Count; r++)
                    sheet.Cell(r + 2, c + 1).Value = XLCellValue.FromObject(table.Rows[r][c]);
            }
            sheet.Row(1).Style.Font.Bold = true;
            sheet.Row(1).Height = alturaCabecalho;
            if (autoFiltro && table.Columns.Count > 0) sheet.Range(1, 1, table.Rows.Count + 1, table.Columns.Count).SetAutoFilter();
            foreach (var column in sheet.ColumnsUsed())
            {
                column.AdjustToContents();
                if (column.Width > larguraMaxima) column.Width = larguraMaxima;
            }
        }

        public byte[] AsByteArray()
        {
            using (var stream = new MemoryStream())
            {
                workbook.SaveAs(stream);
                return stream.ToArray();
            }
        }
    }
}
