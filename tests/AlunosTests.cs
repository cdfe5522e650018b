/*
 * Integration tests for the student lookup endpoints: finding a student by NIF, next and existing
 * process numbers, whether a new student's process number may be edited, the raw photo bytes, and
 * a search by a list of process numbers. Rows are seeded with SQL before each test, and replies
 * are read as JSON except for the photo.
 */
using System;
using System.IO;
using System.Linq;
using System.Net.Http;
using Xunit;

namespace galnevex.API.Tests
{
    public class AlunosTests : IDisposable
    {
        readonly TestHost host = new TestHost().WithTeacher();

        public AlunosTests()
        {
            // Only student 1 has a photo (two bytes) and an enrolment. Process numbers 30 and 10
            // exist, which sets up the next-number and exists checks.
            host.Execute(@"INSERT INTO Escola (Pk_Escola, NomeImpressao) VALUES (1, 'Escola do Vale');
                INSERT INTO Turma (Pk_Turma, Fk_Escola, NomeTurma, AnoLectivo, AnoEscolar) VALUES (12, 1, 'A', 2024, '7.º');
                INSERT INTO Aluno (Pk_Aluno, Nome, Processo, NIF, Foto) VALUES (1, 'Zé Silva', 30, '123456789', X'FFD8'), (2, 'Ana Sousa', 10, NULL, NULL);
                INSERT INTO Matricula (Pk_Matricula, FK_Aluno, FK_Turma) VALUES (11, 1, 12)");
        }

        public void Dispose() => host.Dispose();

        [Fact]
        public void StudentByTaxNumberProcessNumbersAndPhoto()
        {
            Assert.Equal("Zé Silva", (string)host.GetJson("api/inovaralunos/alunos/alunobynif/123456789")["Value"]["Nome"]);
            Assert.False((bool)host.GetJson("api/inovaralunos/alunos/alunobynif/999")["Ok"]);
            // With 30 as the highest process number, the expected next one is 31.
            Assert.Equal("31", (string)host.GetJson("api/inovaralunos/alunos/processo/seguinte/")["Value"]);
            Assert.True((bool)host.GetJson("api/inovaralunos/alunos/processo/existe/10")["Value"]);
            // Editing is off until a ConfiguracaoAplicacao row for App 2 sets
            // PodeEditarNumeroProcessoNovoAluno to true. That check goes through the Nancy route
            // with a trailing slash.
            Assert.False((bool)host.GetJson("api/inovaralunos/alunos/processo/podeeditar")["Value"]);
            Assert.Equal(new byte[] { 0xFF, 0xD8 }, host.Authenticated(HttpMethod.Get, "api/inovaralunos/alunos/foto/1/").Content.ReadAsByteArrayAsync().Result);

            host.Execute("INSERT INTO ConfiguracaoAplicacao (App, Nome, Valor) VALUES (2, 'PodeEditarNumeroProcessoNovoAluno', 'true')");
            Assert.True((bool)TestHost.Json(host.Nancy("GET", "/api/inovaralunos/alunos/processo/podeeditar/", "T1"))["Value"]);
        }

        [Fact]
        public void SearchByProcessNumbersSaysWhatWasFound()
        {
            var pesquisa = new { AnoLetivo = 2024, Processos = new[] { 30, 10, 77 } };
            // The search is sent from a second session with the Executivo profile for user 8. The
            // same request from the default authenticated session, at the end, returns an empty
            // list.
            host.AddSession("T2", "R2", "[\"Executivo\"]", userId: 8);
            var corpo = new StringContent(Newtonsoft.Json.JsonConvert.SerializeObject(pesquisa), System.Text.Encoding.UTF8, "application/json");

            var resultado = TestHost.Json(host.Send(HttpMethod.Post, "api/inovaralunos/alunos/pesquisa/processos", "T2", "Executivo", content: corpo))["Value"];

            // Results come sorted by process number. Process 10 has no enrolment, so it has
            // IdTurma 0 and no school. Process 30 resolves to class 12 and its school. Process 77
            // does not exist and carries the not-found text at index 2.
            Assert.Equal("10:0:,30:12:Escola do Vale,77:0:", string.Join(",", resultado.Select(a => $"{a["Processo"]}:{a["IdTurma"]}:{a["Escola"]}")));
            Assert.Equal("Processo não encontrado", (string)resultado[2]["ResultadoProcura"]);

            Assert.Empty(TestHost.Json(host.Authenticated(HttpMethod.Post, "api/inovaralunos/alunos/pesquisa/processos", pesquisa))["Value"]);
        }
    }
}
