/*
 * Drives the applications (candidaturas) routes end to end on a TestHost built WithTeacher. The
 * constructor opens the 2025 school year from yesterday to ten days ahead, with a pre-registration
 * fee of 20. It also saves a pre-registration form with a scored school option and a required
 * file. Most tests create applications through Criar, which sends a multipart form through Nancy.
 * They then read the applications back through the public and management routes. JSON posts go
 * through Post and reads through GetJson; each returns the parsed body with its Ok, Value and
 * Message members.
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
    public class CandidaturasTests : IDisposable
    {
        readonly TestHost host = new TestHost().WithTeacher();
        const string Publico = "api/inovaralunos/candidaturas/";
        const string Gestao = "api/inovaralunos/candidaturas/gestao/";

        public CandidaturasTests()
        {
            // Seeds the school year 2025 that the configuration below points to; its AnoLectivoX
            // label is what config/anos later returns as Name.
            host.Execute("INSERT INTO AnoLectivo (Ano, Fk_Escola, App, AnoLectivoX, Inicio, Termo) VALUES (2025, 1, 1, '2025/2026', '2025-09-01', '2026-07-31')");
            // The window runs from yesterday to ten days ahead, so today falls inside it; one test
            // later moves the start to tomorrow to close it.
            Assert.True((bool)Post(Gestao + "config/save", new { AnosLetivos = new[] { new { Fk_AnoLetivo = 2025, DataInicio = DateTime.Today.AddDays(-1), DataFim = DateTime.Today.AddDays(10), ValorPreInscricao = 20 } } })["Ok"]);
            // The form adds two questions to the system ones: an option question scoring 5 for
            // Sede and 2 for Outra, and a required file question.
            Assert.True((bool)Post(Gestao + "formularios/save", new
            {
                Titulo = "Pré-inscrição", PreInscricao = true,
                Perguntas = new object[]
                {
                    new { Id = "escola", Texto = "Escola pretendida", Tipo = "Opcao", Obrigatoria = true, Opcoes = new[] { new { Texto = "Sede", Pontuacao = 5 }, new { Texto = "Outra", Pontuacao = 2 } } },
                    new { Id = "doc", Texto = "Documento", Tipo = "Ficheiro", Obrigatoria = true }
                }
            })["Ok"]);
        }

        public void Dispose() => host.Dispose();

        JToken Post(string url, object body) => TestHost.Json(host.Authenticated(HttpMethod.Post, url, body));

        /// <summary>
        /// Sends an application as multipart form data. The JSON answers fill the five system
        /// questions and escola, and the doc answer points by IdFicheiro f1 to the uploaded
        /// three-byte file named f1. By default every applicant gets the same guardian email and
        /// guardian NIF 200, which the sibling test relies on. The new id comes back in Value.
        /// </summary>
        JToken Criar(string nome, int nif, string email = "ee@escola.pt", string escola = "Sede", string nifEE = "200")
        {
            var respostas = new { AnoLetivoDestino = 2025, Respostas = new[] {
                new { IdPergunta = "nome", Valor = nome }, new { IdPergunta = "nif", Valor = nif.ToString() }, new { IdPergunta = "datanascimento", Valor = "2015-03-04" },
                new { IdPergunta = "email", Valor = email }, new { IdPergunta = "nifencarregado", Valor = nifEE }, new { IdPergunta = "escola", Valor = escola } },
                Ficheiros = new[] { new { IdPergunta = "doc", IdFicheiro = "f1", NomeFicheiro = "cc.pdf" } } };
            var ficheiro = new Nancy.ModelBinding.HttpFile { Name = "f1", Key = "f1", Value = new MemoryStream(new byte[] { 1, 2, 3 }) };
            return TestHost.Json(host.Nancy("POST", "/" + Publico + "criar", "T1", "Docente", formJson: JsonConvert.SerializeObject(respostas), files: ficheiro));
        }

        [Fact]
        public void AnApplicationIsCreatedWithItsFileRefusedASecondTimeForTheTaxNumberAndReadBack()
        {
            // The form served to applicants lists the open year and puts the five system questions
            // before the form's own escola and doc.
            var form = host.GetJson(Publico + "formularios/responder/preinscricao")["Value"];
            Assert.Equal(2025, (int)form["AnosLetivos"].Single()["Fk_AnoLetivo"]);
            Assert.Equal(new[] { "nome", "nif", "datanascimento", "email", "nifencarregado", "escola", "doc" }, form["Questionario"]["Perguntas"].Select(p => (string)p["Id"]));

            // podecriar takes a NIF and the id of an application to ignore. With 0 nothing is
            // ignored, so once the application exists the NIF is taken, yet it stays free when its
            // own id is passed.
            Assert.True((bool)host.GetJson(Publico + "podecriar/123456789/0")["Value"]);
            var criada = Criar("Rita", 123456789);
            Assert.True((bool)criada["Ok"]);
            var id = (int)criada["Value"];
            Assert.False((bool)host.GetJson(Publico + "podecriar/123456789/0")["Ok"]);
            Assert.True((bool)host.GetJson(Publico + "podecriar/123456789/" + id)["Value"]);
            // A second application with the same NIF is refused by the create route with this
            // message.
            Assert.Equal("Já existe uma candidatura com este NIF.", (string)Criar("Rita", 123456789)["Message"]);

            Assert.Equal("Rita", (string)host.GetJson(Publico + "byId/" + id)["Value"]["Nome"]);
            // The stored file is fetched back by the id listed under the application's answers and
            // must come out as the same three bytes.
            var ficheiro = host.GetJson(Gestao + "respostascandidatura/" + id)["Value"].Single()["Ficheiros"].Single();
            Assert.Equal(new byte[] { 1, 2, 3 }, host.Authenticated(HttpMethod.Get, Gestao + $"respostafile/{id}/{ficheiro["Id"]}").Content.ReadAsByteArrayAsync().Result);
            Assert.Contains(host.GetJson(Gestao + "respostascandidatura/simples/" + id)["Value"], r => (string)r["Pergunta"] == "Escola pretendida" && (string)r["Valor"] == "Sede");
            var pdf = host.Authenticated(HttpMethod.Get, Publico + "comprovativo/" + id);
            Assert.Equal("application/pdf", pdf.Content.Headers.ContentType.MediaType);
            // The 2025 management list with true holds the application; a later test shows deleted
            // ones moving to the false list.
            Assert.Equal(id, (int)host.GetJson(Gestao + "2025/true")["Value"].Single()["Id"]);
        }

        [Fact]
        public void AnApplicationIsRefusedWithAMissingAnswerAnInvalidOptionOrAClosedYear()
        {
            // Only the name is answered, so the first missing required answer reported is the NIF
            // question, whose text is NIF do aluno.
            var respostas = new { AnoLetivoDestino = 2025, Respostas = new[] { new { IdPergunta = "nome", Valor = "Rui" } } };
            Assert.Equal("Falta a resposta: NIF do aluno", (string)TestHost.Json(host.Nancy("POST", "/" + Publico + "criar", "T1", "Docente", formJson: JsonConvert.SerializeObject(respostas)))["Message"]);
            // Nenhuma is not one of the option texts, so the escola answer is invalid.
            Assert.Equal("Resposta inválida: Escola pretendida", (string)Criar("Rui", 5, escola: "Nenhuma")["Message"]);
            // Moving the start to tomorrow closes the year, which blocks both new applications and
            // the public form.
            Assert.True((bool)Post(Gestao + "config/save", new { AnosLetivos = new[] { new { Fk_AnoLetivo = 2025, DataInicio = DateTime.Today.AddDays(1), DataFim = DateTime.Today.AddDays(10) } } })["Ok"]);
            Assert.Equal("As candidaturas para esse ano letivo não estão abertas.", (string)Criar("Rui", 5)["Message"]);
            Assert.False((bool)host.GetJson(Publico + "formularios/responder/preinscricao")["Ok"]);
        }

        [Fact]
        public void SettingsAreSavedAndRefusedWithDatesOutOfOrder()
        {
            // An end date before the start date is refused. The fee still reads as 20, which shows
            // the constructor's setting survived the refused save.
            Assert.Equal("As datas ou o valor de um ano letivo não são válidos.", (string)Post(Gestao + "config/save", new { AnosLetivos = new[] { new { Fk_AnoLetivo = 2025, DataInicio = DateTime.Today, DataFim = DateTime.Today.AddDays(-1) } } })["Message"]);
            Assert.Equal(20, (decimal)host.GetJson(Gestao + "config")["Value"]["AnosLetivos"].Single()["ValorPreInscricao"]);
            Assert.Equal("2025/2026", (string)host.GetJson(Gestao + "config/anos")["Value"].Single()["Name"]);
        }

        [Fact]
        public void AScoreIsComputedFromTheAnswersOptionsAndAGivenPoint()
        {
            // Rita picks Sede and Rui picks Outra, so their option scores are 5 and 2.
            var sede = (int)Criar("Rita", 1)["Value"];
            var outra = (int)Criar("Rui", 2, escola: "Outra")["Value"];
            var respostas = host.GetJson(Gestao + "pontuacao/questionarios/" + outra)["Value"];
            Assert.Equal(2, (decimal)respostas.Single(r => (string)r["Pergunta"] == "Escola pretendida")["Pontuacao"]);

            // Scoring with no extra points gives the option score alone, 5.
            Assert.Equal(5, (decimal)Post(Gestao + "pontuacao/pontuar", new { IdCandidatura = sede })["Value"]);
            var nome = respostas.Single(r => (string)r["Pergunta"] == "Nome do aluno");
            // Adding 10 points to Rui's name answer gives 2 + 10 = 12.
            Assert.Equal(12, (decimal)Post(Gestao + "pontuacao/pontuar", new { IdCandidatura = outra, Pontuacoes = new[] { new { IdResposta = (int)nome["IdResposta"], Pontuacao = 10 } } })["Value"]);
            // The ranking puts the higher score first: 12 before 5.
            Assert.Equal(new[] { outra, sede }, host.GetJson(Gestao + "pontuacao/candidaturas/2025")["Value"].Select(c => (int)c["Id"]));
            Assert.Equal(2025, (int)host.GetJson(Gestao + "pontuacao/anosLetivosDestino")["Value"].Single()["Id"]);
        }

        [Fact]
        public void TheAnalysisCountsTheApplicationsMadeUpToTheDay()
        {
            Criar("Rita", 1);
            var id = (int)Criar("Rui", 2)["Value"];
            // Validates one of the two applications created today.
            Post(Gestao + "updateValidacao", new { IdCandidatura = id, Validada = true });
            var hoje = DateTime.Today.ToString("yyyy-MM-dd");
            // The analysis counts up to the given day. Both applications count, only one is
            // validated, and with no state change they share a single state group.
            var geral = host.GetJson("api/inovaralunos/candidaturas/analise/geral/" + hoje)["Value"];
            Assert.Equal(2, (int)geral["Total"]);
            Assert.Equal(1, (int)geral["Validadas"]);
            Assert.Equal(2, (int)geral["PorEstado"].Single()["Total"]);
            // Yesterday's cut-off comes before either application was made, so the total is 0.
            Assert.Equal(0, (int)host.GetJson("api/inovaralunos/candidaturas/analise/geral/" + DateTime.Today.AddDays(-1).ToString("yyyy-MM-dd"))["Value"]["Total"]);
            // The distribution for year 2024 finds nothing because both applications target 2025;
            // the 2025 case goes through the Nancy pipeline.
            Assert.Equal(0, (int)host.GetJson($"api/inovaralunos/candidaturas/analise/distribuicao/{hoje}/2024")["Value"]["Total"]);
            Assert.Equal(2, (int)TestHost.Json(host.Nancy("GET", $"/api/inovaralunos/candidaturas/analise/distribuicao/{hoje}/2025", "T1", "Docente"))["Value"]["Total"]);
        }

        [Fact]
        public void SubFormsAreSavedListedAndDeletedButNotThePreRegistrationForm()
        {
            // A sub-form question saved without an Id gets a generated one.
            var sub = Post(Gestao + "formularios/save", new { Titulo = "Transporte", Perguntas = new[] { new { Texto = "Precisa de transporte?", Tipo = "Texto" } } })["Value"];
            var idPergunta = (string)sub["Perguntas"].Single()["Id"];
            Assert.False(string.IsNullOrEmpty(idPergunta));
            // This route answers with the bare array, not a body wrapped in Value.
            Assert.Equal("Transporte", (string)host.GetJson(Gestao + "formularios/sub/all").Single()["Titulo"]);
            Assert.Equal("Precisa de transporte?", (string)host.GetJson(Gestao + "formularios/perguntas/" + sub["Id"])["Value"].Single()["Texto"]);
            Assert.False((bool)host.GetJson(Gestao + $"formularios/temrespostas/{sub["Id"]}/{idPergunta}")["Value"]);
            // These are the five system questions that also lead the pre-registration form.
            Assert.Equal(5, host.GetJson(Gestao + "formularios/perguntassistema")["Value"].Count());
            // Two questions with the same Id make the save fail.
            Assert.Equal("Há perguntas repetidas no formulário.", (string)Post(Gestao + "formularios/save", new { Titulo = "X", Perguntas = new[] { new { Id = "a" }, new { Id = "a" } } })["Message"]);

            var preInscricao = host.GetJson(Gestao + "formularios/preinscricao")["Value"];
            // Index 5 is the escola question, right after the five system questions, and its first
            // option keeps score 5.
            Assert.Equal(5, (int)preInscricao["Perguntas"][5]["Opcoes"][0]["Pontuacao"]);
            // Delete takes the bare form id as its body. The pre-registration form is refused,
            // while the sub-form is deleted, after which its public route fails.
            Assert.False((bool)Post(Gestao + "formularios/sub/delete", (int)preInscricao["Id"])["Ok"]);
            Assert.True((bool)Post(Gestao + "formularios/sub/delete", (int)sub["Id"])["Ok"]);
            Assert.Empty(host.GetJson(Gestao + "formularios/sub/all"));
            Assert.False((bool)host.GetJson(Publico + "formularios/" + sub["Id"])["Ok"]);
        }

        [Fact]
        public void AStateChangeIsSeenInTheHistoryAndADeletedApplicationIsListedApart()
        {
            var id = (int)Criar("Rita", 1)["Value"];
            // State 2 shows in the history as Admitida, followed by the reason.
            Assert.True((bool)Post(Gestao + "alterarestado", new { IdCandidatura = id, Estado = 2, Motivo = "Vaga na sede." })["Ok"]);
            Assert.True((bool)Post(Gestao + "updateNota", new { IdCandidatura = id, Nota = 4.5 })["Ok"]);
            Assert.True((bool)Post(Gestao + "alterardata", new { IdCandidatura = id, Data = "2025-06-01" })["Ok"]);
            var candidatura = host.GetJson(Gestao + "2025/true")["Value"].Single();
            Assert.Equal(2, (int)candidatura["Estado"]);
            Assert.Equal(4.5m, (decimal)candidatura["Nota"]);
            // The history lists the creation entry, then each change in the order made; the date
            // is written as day/month/year.
            Assert.Equal(new[] { "Candidatura submetida.", "Estado: Admitida. Vaga na sede.", "Nota: 4.5.", "Data da pré-inscrição: 01/06/2025." },
                host.GetJson(Gestao + "historico/" + id)["Value"].Select(h => (string)h["Descricao"]));

            // Deleting moves the application from the true list to the false list, and
            // anosletivos/false then offers 2025. State changes after that no longer find the
            // application.
            Assert.True((bool)Post(Gestao + "delete", id)["Ok"]);
            Assert.Empty(host.GetJson(Gestao + "2025/true")["Value"]);
            Assert.Equal(id, (int)host.GetJson(Gestao + "2025/false")["Value"].Single()["Id"]);
            Assert.Equal(2025, (int)host.GetJson(Gestao + "anosletivos/false")["Value"].Single()["Id"]);
            Assert.Equal("Candidatura não encontrada.", (string)Post(Gestao + "alterarestado", new { IdCandidatura = id, Estado = 3 })["Message"]);
        }

        [Fact]
        public void NotesAreAddedAndOnlyTheirAuthorEditsThem()
        {
            var id = (int)Criar("Rita", 1)["Value"];
            // Without an Id, the note is added as one belonging to the current user.
            Assert.True((bool)Post(Gestao + "updateObs", new { IdCandidatura = id, Texto = "Irmão na escola." })["Ok"]);
            // A note by another user, dated earlier, is inserted directly and comes first in the
            // list.
            host.Execute("INSERT INTO CandidaturaObservacao (Fk_Candidatura, Utilizador, Data, Texto) VALUES (@id, 'rui', '2025-01-01', 'Outra')", new { id });
            var notas = host.GetJson(Gestao + "observacoes/" + id)["Value"];
            Assert.Equal(new[] { false, true }, notas.Select(n => (bool)n["Propria"]));
            // Editing another user's note is refused with this message, while the caller's own
            // note can be changed.
            Assert.Equal("Só pode alterar as suas observações.", (string)Post(Gestao + "updateObs", new { Id = (int)notas[0]["Id"], IdCandidatura = id, Texto = "x" })["Message"]);
            Assert.True((bool)Post(Gestao + "updateObs", new { Id = (int)notas[1]["Id"], IdCandidatura = id, Texto = "Dois irmãos." })["Ok"]);
            Assert.Equal("Dois irmãos.", (string)host.GetJson(Gestao + "observacoes/" + id)["Value"][1]["Texto"]);
        }

        [Fact]
        public void EditedAnswersChangeTheApplicationButNotToATaxNumberInUse()
        {
            var id = (int)Criar("Rita", 1)["Value"];
            Criar("Rui", 2);
            // Finds the birth-date answer by its value, so the lookup still works after the edit
            // replaces other answers.
            Func<JToken> nascimento = () => host.GetJson(Gestao + "pontuacao/questionarios/" + id)["Value"].Single(r => (string)r["Resposta"] == "2015-03-04");
            // Gives that answer 10 points so the test can check that the edit keeps them.
            Post(Gestao + "pontuacao/pontuar", new { IdCandidatura = id, Pontuacoes = new[] { new { IdResposta = (int)nascimento()["IdResposta"], Pontuacao = 10 } } });
            Func<int, JToken> editar = nif => TestHost.Json(host.Nancy("POST", "/" + Gestao + "editar", "T1", "Docente", formJson: JsonConvert.SerializeObject(new
            {
                IdCandidatura = id, Respostas = new[] { new { IdPergunta = "nome", Valor = "Rita Sousa" }, new { IdPergunta = "nif", Valor = nif.ToString() },
                    new { IdPergunta = "datanascimento", Valor = "2015-03-04" }, new { IdPergunta = "email", Valor = "ee@escola.pt" }, new { IdPergunta = "escola", Valor = "Outra" } }
            })));
            // NIF 2 belongs to Rui's application, so the edit is refused; NIF 3 is free.
            Assert.Equal("Já existe uma candidatura com este NIF.", (string)editar(2)["Message"]);
            Assert.True((bool)editar(3)["Ok"]);
            var candidatura = host.GetJson(Publico + "byId/" + id)["Value"];
            Assert.Equal("Rita Sousa", (string)candidatura["Nome"]);
            Assert.Equal(3, (int)candidatura["NIF"]);
            // The birth-date answer is sent unchanged and keeps its 10 points. The file answer,
            // left out of the edit, remains.
            Assert.Equal(10, (decimal)nascimento()["Pontuacao"]);
            Assert.Single(host.GetJson(Gestao + "respostascandidatura/" + id)["Value"].Single()["Ficheiros"]);
        }

        [Fact]
        public void TheExcelExportIsAWorkbookOfTheYearsApplications()
        {
            Criar("Rita", 1);
            Criar("Rui", 2, escola: "Outra");
            var resposta = host.Nancy("GET", "/" + Gestao + "excel/2025", "T1", "Docente");
            // GetBody returns the whole Nancy response body, read here as an XLSX workbook.
            using (var livro = new XLWorkbook(new MemoryStream(resposta.GetBody())))
            {
                var folha = livro.Worksheets.First();
                // The escola column is found by its question text in the header row; names are
                // read from column 2, with Rita on row 2 and Rui on row 3.
                var coluna = folha.Row(1).CellsUsed().Single(c => c.GetString() == "Escola pretendida").Address.ColumnNumber;
                Assert.Equal(new[] { "Rita", "Rui" }, new[] { folha.Cell(2, 2).GetString(), folha.Cell(3, 2).GetString() });
                Assert.Equal("Outra", folha.Cell(3, coluna).GetString());
            }
            // The variant with true is only checked for a 200 answer.
            Assert.Equal(System.Net.HttpStatusCode.OK, host.Authenticated(HttpMethod.Get, Gestao + "excel/2025/true").StatusCode);
        }

        [Fact]
        public void TheStudentsRecordIsCreatedOnceAndSiblingsFoundByTheGuardian()
        {
            // Rita and Rui keep the default guardian NIF 200 while Ana gets 300, so Rita's only
            // sibling is Rui.
            var id = (int)Criar("Rita", 123)["Value"];
            var irmao = (int)Criar("Rui", 124)["Value"];
            Criar("Ana", 125, nifEE: "300");
            Assert.Equal(irmao, (int)host.GetJson(Gestao + "irmaospreinscritos/" + id)["Value"].Single()["Id"]);

            // criarident creates the Aluno row from the application and returns its key. The query
            // checks that the name, the NIF as text and the guardian email were copied.
            var idAluno = (int)Post(Gestao + "criarident", new { IdCandidatura = id })["Value"];
            Assert.Equal("Rita", host.Scalar<string>("SELECT Nome FROM Aluno WHERE Pk_Aluno = @idAluno AND NIF = '123' AND EmailEE = 'ee@escola.pt'", new { idAluno }));
            Assert.Equal("A candidatura já tem aluno.", (string)Post(Gestao + "criarident", new { IdCandidatura = id })["Message"]);
        }

        [Fact]
        public void APreRegistrationIsBilledOnceAndItsReminderSentOnlyWhileUnpaid()
        {
            var id = (int)Criar("Rita", 1)["Value"];
            // The new application is waiting for payment of the pre-registration fee set in the
            // constructor.
            Assert.Equal(id, (int)host.GetJson(Gestao + "porpagar")["Value"].Single()["Id"]);
            // Mail is counted as files in the test mail directory, so one resend adds one file.
            var antes = Directory.GetFiles(TestHost.MailDirectory).Length;
            Assert.True((bool)Post(Gestao + "comunicacoes/pagamento/resend", id)["Ok"]);
            Assert.Equal(antes + 1, Directory.GetFiles(TestHost.MailDirectory).Length);

            // The first billing returns 1 and a second is refused. The paid application then
            // leaves the unpaid list and can no longer be reminded.
            Assert.Equal(1, (int)Post(Gestao + "faturar", id)["Value"]);
            Assert.Equal("A pré-inscrição já foi faturada.", (string)Post(Gestao + "faturar", id)["Message"]);
            Assert.Empty(host.GetJson(Gestao + "porpagar")["Value"]);
            Assert.False((bool)Post(Gestao + "comunicacoes/pagamento/resend", id)["Ok"]);
        }

        [Fact]
        public void ATemplateIsSavedAndAMessageToTwoApplicantsRecordedSentAndAnsweredOnce()
        {
            // The template body carries the {Nome} and {Link} placeholders. The saved template
            // shows in the false list and not in the true one.
            var template = (int)Post(Gestao + "comunicacoes/templates/add", new { Nome = "Convocatória", Assunto = "Entrevista", Corpo = "Olá {Nome}: {Link}" })["Value"];
            Assert.Equal("Entrevista", (string)host.GetJson(Gestao + "comunicacoes/templates/all/false")["Value"].Single()["Assunto"]);
            Assert.Empty(host.GetJson(Gestao + "comunicacoes/templates/all/true")["Value"]);

            var a = (int)Criar("Rita", 1)["Value"];
            var b = (int)Criar("Rui", 2, email: "invalido")["Value"];
            // validaremail returns only the applications whose email is unusable, here Rui's.
            Assert.Equal(b, (int)Post(Gestao + "comunicacoes/validaremail", new { IdsCandidaturas = new[] { a, b } })["Value"].Single()["Id"]);
            // Repairs Rui's email directly so both recipients receive the message.
            host.Execute("UPDATE Candidatura SET Email = 'rui@escola.pt' WHERE Id = @b", new { b });
            // Attaches a sub-form with the required question t to the message so recipients can
            // answer it.
            var sub = (int)Post(Gestao + "formularios/save", new { Titulo = "Transporte", Perguntas = new[] { new { Id = "t", Texto = "Transporte?", Tipo = "Texto", Obrigatoria = true } } })["Value"]["Id"];

            var antes = Directory.GetFiles(TestHost.MailDirectory).Length;
            var modelo = host.GetJson(Gestao + "comunicacoes/templates/" + template)["Value"];
            // Two recipients produce two mail files, and the message's state route then answers
            // null.
            var id = (int)Post(Gestao + "comunicacoes/comunicar", new { IdsCandidaturas = new[] { a, b }, Assunto = modelo["Assunto"], Corpo = modelo["Corpo"], IdFormulario = sub })["Value"];
            Assert.Equal(antes + 2, Directory.GetFiles(TestHost.MailDirectory).Length);
            Assert.Equal(JTokenType.Null, host.GetJson(Gestao + "comunicacoes/estado/" + id)["Value"].Type);
            var resumo = host.GetJson(Gestao + "comunicacoes/")["Value"].Single();
            // The summary counts recipients, sent messages and answers: 2, 2 and 0.
            Assert.Equal(new[] { 2, 2, 0 }, new[] { (int)resumo["Destinatarios"], (int)resumo["Enviados"], (int)resumo["Respondidos"] });
            // The lowercase text still finds the subject Entrevista for Rui, while a start date of
            // tomorrow finds nothing.
            Assert.Single(Post(Gestao + "comunicacoes/pesquisa", new { Texto = "entrevista", IdCandidatura = b })["Value"]);
            Assert.Empty(Post(Gestao + "comunicacoes/pesquisa", new { DataInicio = DateTime.Today.AddDays(1) })["Value"]);

            // Each recipient has its own row, and the public sub-form routes take that row's id.
            var destino = host.Scalar<int>("SELECT Id FROM CandidaturaComunicacaoDestinatario WHERE Fk_Candidatura = @a", new { a });
            Assert.Equal("Transporte", (string)host.GetJson(Publico + "formularios/responder/bycomunicacao/" + destino)["Value"]["Questionario"]["Titulo"]);
            // Answers the sub-form for Rita's recipient row; the first call succeeds and a repeat
            // is refused.
            Func<JToken> responder = () => TestHost.Json(host.Nancy("POST", "/" + Publico + "formularios/subformulario/responder", "T1", "Docente",
                formJson: JsonConvert.SerializeObject(new { IdComunicacao = destino, Respostas = new[] { new { IdPergunta = "t", Valor = "Sim" } } })));
            Assert.True((bool)responder()["Ok"]);
            Assert.Equal("O formulário já foi respondido.", (string)responder()["Message"]);
            // The answer is then listed among Rita's answers under the sub-form's title.
            Assert.Contains(host.GetJson(Gestao + "respostascandidatura/simples/" + a)["Value"], r => (string)r["Formulario"] == "Transporte" && (string)r["Valor"] == "Sim");

            // Once the template is deleted, fetching it fails.
            Assert.True((bool)Post(Gestao + "comunicacoes/templates/delete", template)["Ok"]);
            Assert.False((bool)host.GetJson(Gestao + "comunicacoes/templates/" + template)["Ok"]);
        }
    }
}
