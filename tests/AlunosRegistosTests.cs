/*
 * Integration tests for three groups of student endpoints: the birthday-message settings and
 * sending, the log of who viewed whose personal data, and the inclusive-education record of an
 * enrolment. Each test calls the API over HTTP through a TestHost after seeding rows with raw SQL.
 * It then checks the JSON reply and also the side effects, either rows read back with Scalar or
 * files counted in the mail folder. Several steps only make sense in order, because a later call
 * reads what an earlier save stored.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using Xunit;

namespace galnevex.API.Tests
{
    public class AlunosRegistosTests : IDisposable
    {
        readonly TestHost host = new TestHost().WithTeacher();

        /// <summary>
        /// xUnit creates a new instance for every test, so this seed runs before each test and
        /// Dispose runs after it.
        /// </summary>
        public AlunosRegistosTests()
        {
            // Student 1 is born exactly twelve years before today, so the birthday sending picks
            // that student. Student 2 has no NIF, guardian email or father name. Only student 1 is
            // enrolled, in class 12 through enrolment 11.
            host.Execute(@"INSERT INTO Turma (Pk_Turma, Fk_Escola, NomeTurma, AnoLectivo) VALUES (12, 1, 'A', 2024);
                INSERT INTO Aluno (Pk_Aluno, Nome, Processo, NIF, Email, EmailEE, NomePai, DataNascimento) VALUES
                    (1, 'Zé Silva', 30, '123456789', 'ze@aluno.pt', 'ee@casa.pt', 'José Silva', @hoje), (2, 'Ana Sousa', 10, NULL, 'ana@aluno.pt', NULL, NULL, '2011-01-01');
                INSERT INTO Matricula (Pk_Matricula, FK_Aluno, FK_Turma) VALUES (11, 1, 12);
                INSERT INTO Utilizador (Id, UserName, Nome) VALUES (7, 'ana', 'Ana Professora')", new { hoje = DateTime.Today.AddYears(-12) });
        }

        public void Dispose() => host.Dispose();

        [Fact]
        public void BirthdaySettingsAreCheckedSavedAndSent()
        {
            // OutroBCCDocente is set but the BCC value is not an email address, so the save is
            // refused with a message naming that field.
            var invalido = new { Assunto = "Parabéns", Mensagem = "Muitos parabéns!", OutroBCCDocente = true, BCC = "não é email" };
            Assert.Equal("O campo 'Outro endereço para efeitos de Bcc' tem dados inválidos.",
                (string)TestHost.Json(host.Authenticated(HttpMethod.Post, "api/inovaralunos/configmsganiversario/save", invalido))["Message"]);

            var config = new { Assunto = "Parabéns", Mensagem = "Muitos parabéns!", MensagemEE = true, OutroBCCDocente = true, BCC = "secretaria@escola.pt" };
            Assert.True((bool)TestHost.Json(host.Authenticated(HttpMethod.Post, "api/inovaralunos/configmsganiversario/save", config))["Ok"]);
            var lida = host.GetJson("api/inovaralunos/configmsganiversario/config")["Value"];
            Assert.Equal("Parabéns", (string)lida["Assunto"]);
            // CreatedBy is expected to be the authenticated account's user name, 'ana'.
            Assert.Equal("ana", (string)lida["CreatedBy"]);

            // Sending is checked by counting files in the mail folder before and after: one test
            // send must add exactly one message.
            var antes = Directory.GetFiles(TestHost.MailDirectory).Length;
            Assert.True((bool)host.GetJson("api/inovaralunos/configmsganiversario/testarenvio")["Ok"]);
            Assert.Equal(antes + 1, Directory.GetFiles(TestHost.MailDirectory).Length);
            var envio = host.GetJson($"api/inovaralunos/configmsganiversario/envios/{DateTime.Today.Year}")["Value"].Single();
            // The saved settings have MensagemEE true, so the guardian address is joined to the
            // student's own address with '; '.
            Assert.Equal("ze@aluno.pt; ee@casa.pt", (string)envio["Email"]);
        }

        [Fact]
        public void SendingWithoutSettingsIsRefusedAndNoAttachmentIsNoContent()
        {
            // Nothing is saved in this test, so a test send fails. A missing attachment yields 204
            // No Content, and deleting an attachment that does not exist still reports Ok.
            Assert.False((bool)host.GetJson("api/inovaralunos/configmsganiversario/testarenvio")["Ok"]);
            Assert.Equal(HttpStatusCode.NoContent, host.Authenticated(HttpMethod.Get, "api/inovaralunos/configmsganiversario/anexo").StatusCode);
            Assert.True((bool)TestHost.Json(host.Authenticated(HttpMethod.Post, "api/inovaralunos/configmsganiversario/delete/anexo"))["Ok"]);
        }

        [Fact]
        public void DataAccessesAreLoggedWithWhoLookedAndWhoseData()
        {
            // TipoEntidade 0 with IdEntidade 1 logs student 1. The stored entity row carries the
            // student's name, with the NIF in NumeroContribuinte, and the log row carries the
            // viewer's name from Utilizador 7.
            var log = new { IdEntidade = 1, TipoEntidade = 0, Modulo = "Alunos", Vista = "Ficha", Detalhes = new[] { "NIF" } };
            Assert.True((bool)TestHost.Json(host.Authenticated(HttpMethod.Post, "api/inovaralunos/rgpd/save/log", log))["Ok"]);
            Assert.Equal("Ana Professora|Zé Silva|123456789", host.Scalar<string>(
                "SELECT l.UtilizadorNome || '|' || e.Nome || '|' || e.NumeroContribuinte FROM RGPDLog l JOIN RGPDLogEntidade e ON e.IdLog = l.Id"));
            // A log with an empty Detalhes list is refused.
            Assert.False((bool)TestHost.Json(host.Authenticated(HttpMethod.Post, "api/inovaralunos/rgpd/save/log", new { IdEntidade = 1, Detalhes = new string[0] }))["Ok"]);

            var alunos = new
            {
                Alunos = new[] { new { IdAluno = 1, IdMatricula = 11 } }, AddAlunos = true, AddPais = true, Modulo = "Turmas", Vista = "Lista",
                Detalhes = new { Aluno = new[] { "Nome" }, Pai = new[] { "Nome" } }
            };
            // With AddAlunos and AddPais set, one enrolment produces an entity row of Tipo 0 for
            // the student and one of Tipo 2 holding NomePai. The query reads only the latest log,
            // ordered by Tipo.
            Assert.True((bool)TestHost.Json(host.Authenticated(HttpMethod.Post, "api/inovaralunos/rgpd/save/alunosmatriculas", alunos))["Ok"]);
            Assert.Equal("0:Zé Silva,2:José Silva", host.Scalar<string>(
                "SELECT group_concat(Tipo || ':' || Nome) FROM (SELECT * FROM RGPDLogEntidade WHERE IdLog = (SELECT max(Id) FROM RGPDLog) ORDER BY Tipo)"));
        }

        [Fact]
        public void InclusiveEducationRecordAndDocumentOfAnEnrolment()
        {
            host.Execute(@"INSERT INTO DL54Medida (IdAluno, AnoLetivo, Nivel, Medida, Descricao, DataInicio) VALUES (1, 2024, 'Seletiva', 'Apoio tutorial', 'Duas horas semanais', '2024-10-01');
                INSERT INTO DL54Documento (IdAluno, AnoLetivo, Tipo, Texto) VALUES (1, 2024, 1, 'Relatório do aluno')");

            // The route 11/0 reads by enrolment 11, which belongs to student 1. Documentos lists
            // the document types present, here only type 1.
            var dados = host.GetJson("api/inovaralunos/dl54/consulta/11/0");
            Assert.Equal("Apoio tutorial", (string)dados["Medidas"].Single()["Medida"]);
            Assert.Equal(1, (int)dados["Documentos"].Single());

            var relatorio = host.Authenticated(HttpMethod.Get, "api/inovaralunos/dl54/consulta/relatorio/11/0/1/RTP").Content.ReadAsStringAsync().Result;
            Assert.Contains("Relatório do aluno", relatorio);
            Assert.Contains("Apoio tutorial", relatorio);
            // Type 1 with code RTP returns a report holding both the document text and the
            // measure. Type 2 with code PEI has no stored document and returns 204.
            Assert.Equal(HttpStatusCode.NoContent, host.Authenticated(HttpMethod.Get, "api/inovaralunos/dl54/consulta/relatorio/11/0/2/PEI").StatusCode);
        }
    }
}
