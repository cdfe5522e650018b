/*
 * Checks the report endpoints end to end through a teacher session. Reports are seeded straight
 * into Relatorio, listed by menu, and one is printed to a PDF whose page text is read back to
 * confirm that its placeholders were filled.
 */
using System;
using System.Linq;
using System.Net.Http;
using UglyToad.PdfPig;
using Xunit;

namespace galnevex.API.Tests
{
    public class ReportsTests : IDisposable
    {
        readonly TestHost host = new TestHost().WithTeacher();

        public void Dispose() => host.Dispose();

        [Fact]
        public void AMenusReportsAreListedForTheUserAndOneIsPrintedWithItsFieldsFilled()
        {
            host.Execute(@"INSERT INTO Relatorio (Id, Menu, Nome, Modelo, ApenasAdministradores) VALUES
                (1, 'Alunos', 'Declaracao de matricula', 'Declara-se que {Nome} esta matriculado na turma {Turma}.', 0), (2, 'Alunos', 'Listagem interna', '', 1)");

            // The second report is admin-only, so the teacher's list must hold only the first; an
            // empty menu name is refused with Ok false.
            var lista = TestHost.Json(host.Authenticated(HttpMethod.Post, "api/inovaralunos/reports/byMenu", new { Menu = "Alunos" }))["Value"];
            Assert.Equal(new[] { "Declaracao de matricula" }, lista.Select(r => (string)r["Nome"]));
            Assert.False((bool)TestHost.Json(host.Authenticated(HttpMethod.Post, "api/inovaralunos/reports/byMenu", new { Menu = "" }))["Ok"]);

            var ficheiro = TestHost.Json(host.Authenticated(HttpMethod.Post, "api/inovaralunos/reports/print", new { Id = 1, Parametros = new { Nome = "Rui Costa" } }))["Value"];
            Assert.Equal("Declaracao de matricula.pdf", (string)ficheiro["FileName"]);
            // Only Nome is sent, so {Turma} is expected to become empty text, leaving the space
            // before the full stop.
            using (var pdf = PdfDocument.Open(Convert.FromBase64String((string)ficheiro["File"])))
                Assert.Contains("Declara-se que Rui Costa esta matriculado na turma .", string.Join(" ", pdf.GetPage(1).GetWords().Select(w => w.Text)));
            Assert.False((bool)TestHost.Json(host.Authenticated(HttpMethod.Post, "api/inovaralunos/reports/print", new { Id = 9 }))["Ok"]);
        }
    }
}
