/*
 * Tests daily records for a class: a questionnaire of questions is bound to classes, answered per
 * enrolled student for one date, read back, exported to Excel, published to guardians with
 * reactions and a monthly chart, and extended with notices that carry files. The constructor seeds
 * two classes, three students and a teacher, and creates the questionnaire for class 900 whose
 * string id every test uses. Gravar always targets class 900. Some endpoints return a bare array,
 * others an object with Ok, Value and Message.
 */
using System;
using System.IO;
using System.Linq;
using System.Net.Http;
using ClosedXML.Excel;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Xunit;

namespace galnevex.API.Tests
{
    public class RegistoDiarioTests : IDisposable
    {
        readonly TestHost host = new TestHost().WithTeacher();
        /// <summary>
        /// Every route below is built from this prefix.
        /// </summary>
        const string Base = "api/inovaralunos/registodiario/";
        readonly string questionario;

        public RegistoDiarioTests()
        {
            // Rita and Rui are in class 900 and Ana in 901. Teacher 4 is linked to user 7.
            host.Execute(@"INSERT INTO Turma (Pk_Turma, AnoLectivo, NomeTurma) VALUES (900, 2025, 'Sala 1'), (901, 2025, 'Sala 2');
                INSERT INTO Aluno (Pk_Aluno, Nome) VALUES (1, 'Rita'), (2, 'Rui'), (3, 'Ana');
                INSERT INTO Matricula (Pk_Matricula, FK_Aluno, FK_Turma, NumeroOrdemTurma) VALUES (11, 1, 900, 1), (12, 2, 900, 2), (13, 3, 901, 1);
                INSERT INTO Professor (Pk_Professor, Fk_Utilizador, Nome) VALUES (4, 7, 'Ana Costa')");
            // The questionnaire id is a string, not an integer.
            questionario = (string)Post(Base + "questionario/criareditar", new { AnoLetivo = 2025, Nome = "Creche", Turmas = new[] { 900 } })["Value"];
            // "almoco" accepts only the two option texts, while "nota" takes free text.
            Assert.True((bool)Post(Base + "questionario/saveperguntas", new
            {
                Id = questionario,
                Perguntas = new object[] { new { Id = "almoco", Texto = "Almoço", Tipo = "Opcao", Opcoes = new[] { new { Texto = "Comeu tudo" }, new { Texto = "Comeu pouco" } } }, new { Id = "nota", Texto = "Nota", Tipo = "Texto" } }
            })["Ok"]);
        }

        public void Dispose() => host.Dispose();

        JToken Post(string url, object body) => TestHost.Json(host.Authenticated(HttpMethod.Post, url, body));

        /// <summary>
        /// Saves one day for class 900 with a summary derived from the date. The student list may
        /// be empty.
        /// </summary>
        JToken Gravar(string data, bool publicado, params object[] alunos) =>
            Post(Base + "save", new { IdTurma = 900, Data = data, Publicado = publicado, Resumo = "Dia de " + data, Alunos = alunos });

        /// <summary>
        /// Answers only the "almoco" question.
        /// </summary>
        static object Aluno(int idMatricula, string almoco) => new { IdMatricula = idMatricula, Respostas = new[] { new { IdDescritor = "almoco", Valor = almoco } } };

        [Fact]
        public void AQuestionnaireIsDefinedForItsClassesAndKeptWhileRecordsUseIt()
        {
            var lido = host.GetJson(Base + "questionario/" + questionario)["Value"];
            Assert.Equal(new[] { "almoco", "nota" }, lido["Perguntas"].Select(p => (string)p["Id"]));
            Assert.Equal(questionario, (string)host.GetJson(Base + "questionario/all/2025")["Value"].Single()["Id"]);
            Assert.Equal(questionario, (string)host.GetJson(Base + "configuracaobyturma/900")["Value"]["Id"]);
            // Any class that already has a questionnaire blocks the whole request.
            Assert.Equal("Uma das turmas já tem questionário.", (string)Post(Base + "questionario/criareditar", new { AnoLetivo = 2025, Nome = "Outro", Turmas = new[] { 900, 901 } })["Message"]);

            // The question has no answers until a record is saved, even as a draft.
            Assert.False((bool)host.GetJson(Base + $"questionario/perguntatemrespostas/{questionario}/almoco"));
            Gravar("2025-10-06", false, Aluno(11, "Comeu tudo"));
            Assert.True((bool)host.GetJson(Base + $"questionario/perguntatemrespostas/{questionario}/almoco"));
            Assert.Equal("O questionário tem registos diários.", (string)Post(Base + "questionario/apagar", questionario)["Message"]);
            var outro = (string)Post(Base + "questionario/criareditar", new { AnoLetivo = 2025, Nome = "Outro", Turmas = new[] { 901 } })["Value"];
            // Deleting an unused questionnaire goes through the raw Nancy call with the id as
            // body. Afterwards class 901 has no configuration.
            Assert.True((bool)TestHost.Json(host.Nancy("POST", "/" + Base + "questionario/apagar", "T1", "Docente", body: outro))["Ok"]);
            Assert.False((bool)host.GetJson(Base + "configuracaobyturma/901")["Ok"]);
        }

        [Fact]
        public void ADaysRecordIsAnsweredForAStudentReadBackAndExported()
        {
            // A value outside the options is refused, and the message names the question text.
            Assert.Equal("Resposta inválida: Almoço", (string)Gravar("2025-10-06", false, Aluno(11, "Não comeu"))["Message"]);
            // Enrolment 13 belongs to class 901.
            Assert.Equal("Há alunos que não são da turma.", (string)Gravar("2025-10-06", false, Aluno(13, "Comeu tudo"))["Message"]);
            var id = (int)Gravar("2025-10-06", false, Aluno(11, "Comeu pouco"))["Value"];
            // One record per class and date is allowed, even when the second request has no
            // students.
            Assert.Equal("A turma já tem registo diário nesse dia.", (string)Gravar("2025-10-06", false)["Message"]);

            // This route returns a bare array. Respostas counts answers, here 1.
            Assert.Equal(1, (int)host.GetJson(Base + "registosdiariosturma/900").Single()["Respostas"]);
            // With the class in the route, every student of the class is listed in class order,
            // including Rui, who has no answers.
            var registo = host.GetJson(Base + $"{id}/900")["Value"];
            Assert.Equal(new[] { "Rita", "Rui" }, registo["Alunos"].Select(a => (string)a["Nome"]));
            Assert.Equal("Comeu pouco", (string)registo["Alunos"][0]["Respostas"].Single()["Valor"]);
            Assert.Empty(registo["Alunos"][1]["Respostas"]);
            // Without the class, only students with answers are listed.
            Assert.Equal("Rita", (string)host.GetJson(Base + id)["Value"]["Alunos"].Single()["Nome"]);
            // Record 0 returns an empty record that already carries the class's questionnaire.
            Assert.Equal(questionario, (string)host.GetJson(Base + "0/900")["Value"]["IdQuestionario"]);

            // The answer appears in row 2, column 2 of the first worksheet.
            using (var livro = new XLWorkbook(new MemoryStream(host.Authenticated(HttpMethod.Get, Base + "exportgrid/" + id).Content.ReadAsByteArrayAsync().Result)))
                Assert.Equal("Comeu pouco", livro.Worksheets.First().Cell(2, 2).GetString());

            Assert.True((bool)Post(Base + "delete", id)["Ok"]);
            Assert.False((bool)host.GetJson(Base + id)["Ok"]);
        }

        [Fact]
        public void ANoticeIsPublishedWithAFileForAStudentAndListedAndPrinted()
        {
            var id = (int)Gravar("2025-10-06", true, Aluno(11, "Comeu tudo"))["Value"];
            // FileUniqueId "f1" matches the Key of the uploaded file, which is how the file is
            // tied to its entry.
            var json = JsonConvert.SerializeObject(new { IdRegistoDiario = id, IdProfessor = 4, Titulo = "Passeio", Texto = "Trazer chapéu.", Alunos = new[] { 11 }, Ficheiros = new[] { new { FileUniqueId = "f1", Nome = "mapa.pdf" } } });
            var ficheiro = new Nancy.ModelBinding.HttpFile { Name = "f1", Key = "f1", Value = new MemoryStream(new byte[] { 7, 8 }) };
            // The notice is sent as a form with JSON plus a file through the raw Nancy call.
            var idCartaz = (int)TestHost.Json(host.Nancy("POST", "/" + Base + "cartaz/save", "T1", "Docente", formJson: json, files: ficheiro))["Value"];

            // This route also returns a bare array.
            Assert.Equal("Passeio", (string)host.GetJson(Base + "cartaz/cartazes/" + id).Single()["Titulo"]);
            Assert.Equal("Ana Costa", (string)host.GetJson(Base + "cartaz/cartazesdoprofessor/4")["Value"].Single()["Professor"]);
            var cartaz = host.GetJson(Base + "cartaz/" + idCartaz)["Value"];
            // Downloading returns exactly the two bytes that were uploaded.
            Assert.Equal(new byte[] { 7, 8 }, host.Authenticated(HttpMethod.Get, Base + "cartaz/ficheiro/" + cartaz["Ficheiros"].Single()["Id"]).Content.ReadAsByteArrayAsync().Result);
            // Students of the record's class come in order: Rita is on the notice and Rui is not.
            Assert.Equal(new[] { true, false }, host.GetJson(Base + $"cartaz/alunos/{idCartaz}/{id}")["Value"].Select(a => (bool)a["NoCartaz"]));
            Assert.Equal("application/pdf", host.Authenticated(HttpMethod.Get, Base + "cartaz/report/" + idCartaz).Content.Headers.ContentType.MediaType);

            Assert.True((bool)Post(Base + "cartaz/delete", idCartaz)["Ok"]);
            // Once the notice is deleted, its report returns 204.
            Assert.Equal(System.Net.HttpStatusCode.NoContent, host.Authenticated(HttpMethod.Get, Base + "cartaz/report/" + idCartaz).StatusCode);
        }

        [Fact]
        public void GuardiansSeeOnlyPublishedRecordsReactAndChartTheMonth()
        {
            var publicado = (int)Gravar("2025-10-06", true, Aluno(11, "Comeu tudo"), Aluno(12, "Comeu pouco"))["Value"];
            Gravar("2025-10-07", true, Aluno(11, "Comeu tudo"));
            var rascunho = (int)Gravar("2025-10-08", false, Aluno(11, "Comeu pouco"))["Value"];
            const string Consulta = Base + "consulta/";

            // The 8 October draft is left out, so two records are published.
            Assert.Equal(2, host.GetJson(Consulta + "publicados/11/").Count());
            // A draft is reported as not found for reactions.
            Assert.Equal("Registo diário não encontrado.", (string)Post(Consulta + "savereacao", new { IdRegistoDiario = rascunho, IdMatricula = 11, IdReacao = 1 })["Message"]);
            Assert.True((bool)Post(Consulta + "savereacao", new { IdRegistoDiario = publicado, IdMatricula = 11, IdReacao = 2, Comentario = "Obrigado" })["Ok"]);

            var registo = host.GetJson(Consulta + "11/" + publicado)["Value"];
            Assert.Equal("Rita", (string)registo["Aluno"]);
            // Answers are looked up by question text, not by id.
            Assert.Equal("Comeu tudo", (string)registo["Respostas"].Single(r => (string)r["Descritor"] == "Almoço")["Valor"]);
            Assert.Equal(2, (int)registo["IdReacao"]);
            Assert.False((bool)host.GetJson(Consulta + "11/" + rascunho)["Ok"]);

            var grafico = host.GetJson(Consulta + "grafico/11/10/2025")["Value"].Single();
            Assert.Equal("Almoço", (string)grafico["Descritor"]);
            // "Comeu tudo" was answered on both published days, the 6th and the 7th.
            Assert.Equal(2, (int)grafico["Valores"]["Comeu tudo"]);
            // November has no records, so the chart is empty.
            Assert.Empty(host.GetJson(Consulta + "grafico/11/11/2025")["Value"]);
        }
    }
}
