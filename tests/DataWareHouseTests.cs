/*
 * Exercises the data-warehouse chat endpoints against a Python stub of the AI middleware, started
 * on port 8090 for each test. Each test seeds its own school year through Ano, then asks questions
 * and checks the table rows, warnings, model-call count and exported file in the replies. Without
 * a stored access key the chat answers in a limited mode. Storing a key through the middleware
 * endpoint, which is guarded by an ApiKey row, makes questions run through the query tool.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Sockets;
using System.Text;
using Newtonsoft.Json.Linq;
using Xunit;

namespace galnevex.API.Tests
{
    public class DataWareHouseTests : IDisposable
    {
        readonly TestHost host = new TestHost().WithTeacher();
        readonly Process middleware;
        const string Chat = "api/inovaralunos/datawarehouse/chat";

        public DataWareHouseTests()
        {
            // The stub runs as a child process that gets the port as its argument, and Dispose
            // kills it.
            middleware = Process.Start(new ProcessStartInfo("python3", Path.Combine(TestHost.RepoRoot(), "stubs", "AIMiddleware", "ai_middleware.py") + " 8090") { UseShellExecute = false });
            // Polls the port up to 50 times, 100 ms apart, so the constructor waits about five
            // seconds at most. A refused connection throws SocketException and triggers the wait,
            // while a successful one ends the loop. If the stub never answers, the tests run
            // anyway.
            for (var i = 0; i < 50; i++)
            {
                try { using (new TcpClient("127.0.0.1", 8090)) break; } catch (SocketException) { System.Threading.Thread.Sleep(100); }
            }
        }

        public void Dispose()
        {
            // The process is killed before the host is disposed.
            middleware.Kill();
            host.Dispose();
        }

        /// <summary>Two classes of a year: Rita has a negative in Mathematics, Rui and Ana none.</summary>
        void Ano(int ano)
        {
            // CF holds the grade as text: student 1 has 2 in discipline 1 and 4 in discipline 2,
            // student 2 has 5, and student 3 in class 901 has 3. FI surfaces later as
            // injustificadas.
            host.Execute(@"INSERT INTO Turma (Pk_Turma, Fk_Escola, AnoLectivo, NomeTurma, FK_Ano, AnoEscolar) VALUES (900, 1, @ano, '5A', 5, '5.º ano'), (901, 1, @ano, '5B', 5, '5.º ano');
                INSERT INTO Aluno (Pk_Aluno, Nome, Processo, Sexo) VALUES (1, 'Rita', 101, 'F'), (2, 'Rui', 102, 'M'), (3, 'Ana', 103, 'F');
                INSERT INTO Matricula (Pk_Matricula, FK_Aluno, FK_Turma) VALUES (11, 1, 900), (12, 2, 900), (13, 3, 901);
                INSERT INTO Disciplina (Pk_Disciplina, NomeExtenso) VALUES (1, 'Matemática'), (2, 'Português');
                INSERT INTO OfertaCurricular (Pk_OfertaCurricular, IdTurma, IdDisciplina) VALUES (1, 900, 1), (2, 900, 2), (3, 901, 1);
                INSERT INTO NotaAluno (IdMatricula, IdOfertaCurricular, Momento, CF, FI, FJ) VALUES (11, 1, 1, '2', 3, 1), (11, 2, 1, '4', 0, 0), (12, 1, 1, '5', 0, 2), (13, 3, 1, '3', 1, 0)", new { ano });
        }

        /// <summary>
        /// Posts the question and year to the chat route as the authenticated teacher and parses
        /// the JSON reply.
        /// </summary>
        JToken Perguntar(string mensagem, int ano) => TestHost.Json(host.Authenticated(HttpMethod.Post, Chat, new { Mensagem = mensagem, AnoLetivo = ano }));

        [Fact]
        public void WithoutAnAccessKeyTheChatAnswersInLimitedModeFromTheWarehouse()
        {
            Ano(2031);
            var resposta = Perguntar("alunos com negativas", 2031);
            Assert.StartsWith("Modo limitado", (string)resposta["Avisos"][0]);
            // Only student 1 has a grade of 2, so the table holds one row. Class 5A has students 1
            // and 2, hence the count of 2.
            Assert.Equal("Rita", (string)resposta["DadosTabela"]["Linhas"].Single()["nome"]);
            Assert.Equal(2, Perguntar("alunos da turma 5A", 2031)["DadosTabela"]["Linhas"].Count());

            var contexto = host.GetJson(Chat + "/contexto?anoLetivo=2031");
            Assert.Equal(3, (int)contexto["TotalAlunos"]);
            // The context counts the three seeded students and reports the AI as not configured.
            Assert.False((bool)contexto["AiConfigured"]);
        }

        [Fact]
        public void WithTheKeyStoredAQuestionRunsTheQueryToolOverTheWarehouseAndExportsIt()
        {
            Ano(2032);
            host.Execute("INSERT INTO ApiKey (Id, Key) VALUES (4, 'mw')");
            var chave = new StringContent("{\"Key\":\"escola-1\"}", Encoding.UTF8, "application/json");
            // The accesskey route checks the api-key header, and a key that is not stored in
            // ApiKey gets 401.
            Assert.Equal(System.Net.HttpStatusCode.Unauthorized, host.Send(HttpMethod.Post, "api/middlewareai/accesskey", apiKey: "outra", content: chave).StatusCode);
            Assert.True(host.Send(HttpMethod.Post, "api/middlewareai/accesskey", apiKey: "mw", content: new StringContent("{\"Key\":\"escola-1\"}", Encoding.UTF8, "application/json")).IsSuccessStatusCode);

            var resposta = Perguntar("notas negativas da turma 5A", 2032);
            var linha = resposta["DadosTabela"]["Linhas"].Single();
            Assert.Equal(new[] { "Rita", "Matemática", "2" }, new[] { (string)linha["nome_aluno"], (string)linha["disciplina"], (string)linha["nota"] });
            // The reply reports two model calls for this question. The export content is base64,
            // and its decoded text contains the row.
            Assert.Equal(2, (int)resposta["ChamadasModelo"]);
            Assert.Contains("Rita", Encoding.UTF8.GetString(Convert.FromBase64String((string)resposta["FicheiroExportacao"]["Conteudo"])));

            // Student 1's two rows come from FI values 3 and 0, in that order.
            Assert.Equal(new[] { "3", "0" }, Perguntar("faltas da turma 5A", 2032)["DadosTabela"]["Linhas"].Where(l => (string)l["nome_aluno"] == "Rita").Select(l => (string)l["injustificadas"]));
            // Storing the key leaves one sub-key row for user '7', the authenticated teacher.
            Assert.Equal(1, host.Scalar<int>("SELECT COUNT(*) FROM MiddlewareAISubKey WHERE Utilizador = '7'"));
        }

        /// <summary>
        /// Questions starting with query_data pass raw arguments to the tool. An array, or an
        /// object without an entity, both reach validation as an empty entity name. The "1 000"
        /// value is read as 1000, so "menor" keeps all four seeded grade rows.
        /// </summary>
        [Fact]
        public void ToolCallsTheModelWritesBadlyAreAnsweredByTheToolsValidation()
        {
            Ano(2034);
            host.Execute("INSERT INTO ApiKey (Id, Key) VALUES (4, 'mw')");
            host.Send(HttpMethod.Post, "api/middlewareai/accesskey", apiKey: "mw", content: new StringContent("{\"Key\":\"escola-1\"}", Encoding.UTF8, "application/json"));

            Assert.Contains("Entidade '' não existe", (string)Perguntar("query_data [\"faltas\"]", 2034)["TextoResposta"]);
            Assert.Contains("Entidade '' não existe", (string)Perguntar("query_data {\"filters\":[]}", 2034)["TextoResposta"]);
            // A number written with a space between its thousands.
            Assert.Equal(4, Perguntar("query_data {\"entity\":\"faltas\",\"filters\":[{\"field\":\"injustificadas\",\"operator\":\"menor\",\"value\":\"1 000\"}]}", 2034)["DadosTabela"]["Linhas"].Count());
        }

        [Fact]
        public void ReportsAreBuiltFromTheWarehouse()
        {
            Ano(2033);
            var relatorio = host.GetJson(Chat + "/relatorio?tipo=negativas&anoLetivo=2033")["DadosRelatorio"];
            Assert.StartsWith("Relatório de Negativas", (string)relatorio["Titulo"]);
            // At least one section carries a table object with a row for class 5A.
            Assert.Contains(relatorio["Secoes"], s => s["Tabela"]?.Type == JTokenType.Object && s["Tabela"]["Linhas"].Any(l => (string)l["turma"] == "5A"));
            // The report-type list has five entries.
            Assert.Equal(5, host.GetJson(Chat + "/relatorio/tipos").Count());
        }
    }
}
