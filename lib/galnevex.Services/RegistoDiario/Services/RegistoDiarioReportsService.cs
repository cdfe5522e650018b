/*
 * Builds the printable EB225 notice. It loads the notice, its summary row for the day and teacher,
 * and its marked students. It then stacks text boxes with the title, day and teacher, text,
 * attachment names and student names, and returns the report as PDF bytes.
 */
using galnevex.Services.RegistoDiario.Models;
using InovarMais.Reporting.Utils;
using System;
using System.Linq;
using Telerik.Reporting;

namespace galnevex.Services.RegistoDiario.Services
{
    /// <summary>The printed notice (EB225): its day, text, teacher, files and students.</summary>
    public static class RegistoDiarioReportsService
    {
        /// <summary>The notice as PDF; null when there is none.</summary>
        public static byte[] GenerateEB225(int idCartaz)
        {
            // When the notice cannot be read, this returns null and builds no report.
            var cartaz = RegistoDiarioCartazService.GetCartaz(idCartaz);
            if (!cartaz.Ok) return null;
            // The summary query supplies the record's day and the teacher's name that GetCartaz
            // lacks.
            var simples = RegistoDiarioCartazService.GetCartazes(cartaz.Value.IdRegistoDiario).First(c => c.Id == idCartaz);
            // Only students marked as on the notice, in class list order.
            var alunos = RegistoDiarioCartazService.GetAlunosCartaz(idCartaz, cartaz.Value.IdRegistoDiario).Value.Where(a => a.NoCartaz).Select(a => a.Nome);
            var report = new Report();
            report.Items.Add(new TextBox { Value = cartaz.Value.Titulo, FontSize = 14, Bold = true });
            // Day as dd/MM/yyyy. The teacher part is left out when no teacher matched.
            report.Items.Add(new TextBox { Value = simples.Data.ToString("dd/MM/yyyy") + (simples.Professor == null ? "" : " - " + simples.Professor) });
            report.Items.Add(new TextBox { Value = cartaz.Value.Texto ?? "" });
            // Lists only the file names; the contents are not embedded.
            if (cartaz.Value.Ficheiros.Any()) report.Items.Add(new TextBox { Value = "Anexos: " + string.Join(", ", cartaz.Value.Ficheiros.Select(f => f.Nome)) });
            report.Items.Add(new TextBox { Value = "Alunos:" + Environment.NewLine + string.Join(Environment.NewLine, alunos), Bold = false });
            return report.ToPDF();
        }
    }
}
