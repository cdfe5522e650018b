/*
 * Lists and prints the reports stored in the Relatorio table. GetReports picks one menu's reports
 * and hides admin-only rows from other users. GetReport loads a report's name and text model by
 * Id, fills its {name} fields from the given values, and renders the title and text as a PDF. Bad
 * input returns a failed Result with an empty message.
 */
using Dapper;
using galnevex.Services.Responses;
using InovarDal;
using InovarMais.Reporting.Utils;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using Telerik.Reporting;

namespace galnevex.Services.Reports
{
    public class ReportMenuParameters
    {
        public string Menu { get; set; }
    }

    /// <summary>Who asks for the list: administrators see every report of the menu.</summary>
    public class ReportUser
    {
        public int IdProfessor { get; set; }
        public int IdUtilizador { get; set; }
        public bool IsAdmin { get; set; }
    }

    public class ReportItem
    {
        public int Id { get; set; }
        public string Menu { get; set; }
        public string Nome { get; set; }
    }

    /// <summary>The report to print, with the values of its {name} fields.</summary>
    public class ReportPrintModel
    {
        public int Id { get; set; }
        public Dictionary<string, string> Parametros { get; set; } = new Dictionary<string, string>();
    }

    public class ReportFile
    {
        public byte[] File { get; set; }
        public string FileName { get; set; }
    }

    /// <summary>The reports of the menus: a name and a text model whose {name} fields are filled when printed.</summary>
    public static class ReportsService
    {
        public static Result<List<ReportItem>> GetReports(ReportMenuParameters param, ReportUser user)
        {
            // A null parameter object or a blank menu fails here, before any connection is opened.
            if (string.IsNullOrWhiteSpace(param?.Menu))
                return Result<List<ReportItem>>.FromError("");

            using (var db = Connections.Open("InovarGlobal"))
            {
                // Administrators get every report of the menu; other users get only rows whose
                // ApenasAdministradores is 0. Rows are sorted by name.
                return Result<List<ReportItem>>.FromOk(db.Query<ReportItem>(
                    "SELECT Id, Menu, Nome FROM Relatorio WHERE Menu = @Menu AND (@IsAdmin = 1 OR ApenasAdministradores = 0) ORDER BY Nome",
                    new { param.Menu, user.IsAdmin }).ToList());
            }
        }

        /// <summary>The report as a PDF, its fields filled from the parameters (unknown ones left blank).</summary>
        public static Result<ReportFile> GetReport(ReportPrintModel model)
        {
            if (model == null)
                return Result<ReportFile>.FromError("");

            using (var db = Connections.Open("InovarGlobal"))
            {
                // This is a dynamic row, and it is null when no report has that Id.
                var relatorio = db.QueryFirstOrDefault("SELECT Nome, Modelo FROM Relatorio WHERE Id = @Id", new { model.Id });
                if (relatorio == null)
                    return Result<ReportFile>.FromError("");

                var parametros = model.Parametros ?? new Dictionary<string, string>();
                // For example, the model "Aluno {nome}, turma {turma}" with only nome = "Ana"
                // gives "Aluno Ana, turma ". A field such as "{a b}" is not \w+, so it stays as
                // written. A null model gives empty text.
                var texto = Regex.Replace((string)relatorio.Modelo ?? "", @"\{(\w+)\}", m => parametros.TryGetValue(m.Groups[1].Value, out var valor) ? valor : "");
                var report = new Report();
                report.Items.Add(new TextBox { Value = relatorio.Nome, FontSize = 14, Bold = true });
                report.Items.Add(new TextBox { Value = texto });
                // The file name is the report's stored name followed by ".pdf".
                return Result<ReportFile>.FromOk(new ReportFile { File = report.ToPDF(), FileName = relatorio.Nome + ".pdf" });
            }
        }
    }
}
