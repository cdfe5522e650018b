/*
 * Integration tests for external exports and data exchanges: IGEFE validation, correction and
 * export under menu permissions, the portal export authenticated by an AES-encrypted API key,
 * Kaizen file generation, SIOE parish matching and receipt bookkeeping. Each test class builds its
 * host in a field initializer, and xUnit makes a new instance per test and disposes it afterwards,
 * so every test starts from its own seeded data. Chamador supplies a fixed caller address so the
 * export log can be checked.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using ClosedXML.Excel;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Xunit;

namespace galnevex.API.Tests
{
    public class IgefeTests : IDisposable
    {
        readonly TestHost host = new TestHost().WithTeacher();
        const string Igefe = "api/inovaralunos/igefe/";

        /// <summary>Class 7A of 2025: Rita with a valid tax number, Rui without one.</summary>
        public IgefeTests()
        {
            // INSERT OR REPLACE overrides any existing ConfigMenuAlunos row, so each test starts
            // with Docente holding read-only IGEFE access from Menu(false).
            host.Execute(@"INSERT INTO Turma (Pk_Turma, AnoLectivo, NomeTurma, FK_Ano) VALUES (900, 2025, '7A', 7);
                INSERT INTO Aluno (Pk_Aluno, Nome, Processo, NIF) VALUES (1, 'Rita', 101, '123456789'), (2, 'Rui', 102, NULL);
                INSERT INTO Matricula (Pk_Matricula, FK_Aluno, FK_Turma) VALUES (11, 1, 900), (12, 2, 900);
                INSERT OR REPLACE INTO ModeloPersistido (Nome, Modelo) VALUES ('ConfigMenuAlunos', @modelo)", new { modelo = JsonConvert.SerializeObject(new[] { Menu(false) }) });
        }

        public void Dispose() => host.Dispose();

        /// <summary>
        /// Builds one permission entry for the IGEFE submenu of the Docente profile. With editar
        /// true, PEditar is set and SoLeitura cleared; with false it is the reverse. Create and
        /// delete are always off.
        /// </summary>
        static object Menu(bool editar) => new { DescSubMenu = "IGEFE", DescMenuPai = "Área Administrativa - Diversos", NomePerfil = "Docente", PCriar = false, PEditar = editar, PApagar = false, SoLeitura = !editar };

        JToken Post(string url, object body) => TestHost.Json(host.Authenticated(HttpMethod.Post, url, body));

        /// <summary>
        /// Asserting Ok here stops the test at once if a permission change fails, before later
        /// status checks could mislead.
        /// </summary>
        void Permissoes(params object[] menus) => Assert.True((bool)Post("api/inovaralunos/diversos/utilizadores/perfis/permissoes/save", menus)["Ok"]);

        [Fact]
        public void TheYearIsValidatedCorrectedExportedAndItsReportPrintedWithinTheMenusAccess()
        {
            Permissoes(Menu(false));
            // Read-only access still allows the data route, which returns both students of 7A.
            Assert.Equal(2, host.GetJson(Igefe + "dados/2025")["Value"]["Alunos"].Count());
            // While the menu is read-only, the export is refused with 403 instead of a JSON error.
            Assert.Equal(HttpStatusCode.Forbidden, host.Authenticated(HttpMethod.Post, Igefe + "exportar", new { AnoLetivo = 2025 }).StatusCode);

            Permissoes(Menu(true));
            var validacao = Post(Igefe + "validar/2025", null);
            // Only Rui is reported, in the form "Aluno <process> <name> (<class>): ...", so Rita's
            // seeded NIF passes validation.
            Assert.Equal("Aluno 102 Rui (7A): NIF em falta.", (string)validacao["Value"].Single());
            // The export is blocked while the validation above still finds errors.
            Assert.Equal("Há erros a corrigir antes de exportar.", (string)Post(Igefe + "exportar", new { AnoLetivo = 2025 })["Message"]);
            // The first number is rejected with a message and nothing is saved; the second is
            // accepted and clears Rui's validation error.
            Assert.Equal("NIF inválido.", (string)Post(Igefe + "corrigir", new { IdAluno = 2, NIF = "123456788" })["Message"]);
            Assert.True((bool)Post(Igefe + "corrigir", new { IdAluno = 2, NIF = "501964843" })["Ok"]);

            // The export answers with its id, which the history routes below use.
            var id = (int)Post(Igefe + "exportar", new { AnoLetivo = 2025 })["Value"];
            // The test expects the task to read Concluida as soon as the export call returns.
            Assert.Equal("Concluida", (string)host.GetJson(Igefe + "tarefa")["Value"]["Estado"]);
            Assert.StartsWith("Exportação de 2 alunos em 1 turmas", (string)host.GetJson(Igefe + "historico/relatorio/" + id)["Value"]);
            Assert.Equal("application/pdf", host.Authenticated(HttpMethod.Get, Igefe + $"historico/relatorio/pdf/{id}/2025").Content.Headers.ContentType.MediaType);
            // The file route returns a zip with one entry. Its semicolon-separated line carries
            // the class, year, process number, name and the corrected NIF.
            using (var zip = new ZipArchive(new MemoryStream(host.Authenticated(HttpMethod.Get, Igefe + "historico/ficheiro/" + id).Content.ReadAsByteArrayAsync().Result)))
                Assert.Contains("7A;7;102;Rui;501964843", new StreamReader(zip.Entries.Single().Open()).ReadToEnd());

            // Second session T2 with the Secretaria profile, for checking access from another
            // profile.
            host.AddSession("T2", "R2", "[\"Secretaria\"]", 8);
            // Secretaria gets 403 on the data route but 204 No Content on the file route.
            Assert.Equal(HttpStatusCode.Forbidden, host.Send(HttpMethod.Get, Igefe + "dados/2025", "T2", "Secretaria").StatusCode);
            Assert.Equal(HttpStatusCode.NoContent, host.Send(HttpMethod.Get, Igefe + "historico/ficheiro/" + id, "T2", "Secretaria").StatusCode);
        }

        [Fact]
        public void ThePortalsExportNeedsItsEncryptedKeyAndCarriesItsId()
        {
            // Two keys are stored; the portal key is 'portal-key'. Rui gets an accepted NIF so
            // that the 2025 export passes validation.
            host.Execute("INSERT INTO ApiKey (Id, Key) VALUES (2, 'portal-key'), (3, 'segredo'); UPDATE Aluno SET NIF = '501964843' WHERE Pk_Aluno = 2");
            // Sends the portal export. A null secret sends no apikey header. Otherwise
            // 'portal-key' is encrypted with AES-CBC (256-bit key, 128-bit block, PKCS7) using the
            // given secret. The body carries the year and IdIgefe P-7.
            Func<string, string, HttpResponseMessage> exportar = (segredo, anoLetivo) => host.Send(HttpMethod.Post, "api/inovaralunos/inovar/rca/exportar",
                apiKey: segredo == null ? null : new galnevex.Services.Encryption.AESEncryption(segredo, CipherMode.CBC, 256, 128, PaddingMode.PKCS7).Encrypt("portal-key"),
                content: new StringContent("{\"AnoLetivo\":" + anoLetivo + ",\"IdIgefe\":\"P-7\"}", Encoding.UTF8, "application/json"));

            // No key and a key encrypted with an unknown secret both get 401. The right key with
            // year 2024, for which no class is seeded, gets 400.
            Assert.Equal(HttpStatusCode.Unauthorized, exportar(null, "2025").StatusCode);
            Assert.Equal(HttpStatusCode.Unauthorized, exportar("outro", "2025").StatusCode);
            Assert.Equal(HttpStatusCode.BadRequest, exportar("segredo", "2024").StatusCode);
            var resposta = TestHost.Json(exportar("segredo", "2025"));
            // The returned URL ends with the file route followed by the new export's id.
            Assert.EndsWith("api/inovaralunos/igefe/historico/ficheiro/" + resposta["Value"]["IdExportacao"], (string)resposta["Value"]["UrlFicheiro"]);
            Assert.Equal("P-7", host.Scalar<string>("SELECT IdIgefe FROM IgefeExportacao"));

            // The export is logged with the caller's address, not the server's host name.
            var pedido = new HttpRequestMessage(HttpMethod.Post, "api/inovaralunos/inovar/rca/exportar") { Content = new StringContent("{\"AnoLetivo\":2025}", Encoding.UTF8, "application/json") };
            // The key is encrypted the same way as in the helper above, but the request is built
            // by hand so its properties can be set.
            pedido.Headers.Add("apikey", new galnevex.Services.Encryption.AESEncryption("segredo", CipherMode.CBC, 256, 128, PaddingMode.PKCS7).Encrypt("portal-key"));
            pedido.Properties["MS_HttpContext"] = new Chamador();
            Assert.True((bool)TestHost.Json(host.Client.SendAsync(pedido).Result)["Ok"]);
            // ORDER BY Id DESC reads the row of this second export, not the first one.
            Assert.Equal("PortalIgefe (127.0.0.2)", host.Scalar<string>("SELECT Utilizador FROM IgefeExportacao ORDER BY Id DESC"));

            Permissoes(Menu(true));
            // Clearing IdIgefe needs edit access, which is granted just before.
            Assert.True((bool)Post(Igefe + "historico/limparidigefe/" + resposta["Value"]["IdExportacao"], null)["Ok"]);
            // Without ORDER BY this reads the first export row, the one that held P-7.
            Assert.Null(host.Scalar<string>("SELECT IdIgefe FROM IgefeExportacao"));
        }
    }

    /// <summary>The ASP.NET context of a request from 127.0.0.2.</summary>
    class Chamador : System.Web.HttpContextBase
    {
        /// <summary>
        /// The getter always returns the same Pedido, created once per Chamador.
        /// </summary>
        public override System.Web.HttpRequestBase Request { get; } = new Pedido();

        class Pedido : System.Web.HttpRequestBase
        {
            public override string UserHostAddress => "127.0.0.2";
        }
    }

    public class OutrasIntegracoesTests : IDisposable
    {
        readonly TestHost host = new TestHost().WithTeacher();

        public void Dispose() => host.Dispose();

        JToken Post(string url, object body) => TestHost.Json(host.Authenticated(HttpMethod.Post, url, body));

        [Fact]
        public void KaizenGetsTheYearsFilesOnlyWhileTheIntegrationIsActive()
        {
            // The integration starts inactive (Ativo 0), so even the stored key kz is refused with
            // 401.
            host.Execute(@"INSERT INTO KaizenIntegracao (Id, Ativo, ApiKey) VALUES (1, 0, 'kz');
                INSERT INTO Turma (Pk_Turma, AnoLectivo, NomeTurma, FK_Ano) VALUES (900, 2025, '7A', 7);
                INSERT INTO Aluno (Pk_Aluno, Nome, Processo, Sexo) VALUES (1, 'Rita', 101, 'F');
                INSERT INTO Matricula (Pk_Matricula, FK_Aluno, FK_Turma) VALUES (11, 1, 900)");
            Assert.Equal(HttpStatusCode.Unauthorized, host.Send(HttpMethod.Get, "api/kaizen/generate/2025", apiKey: "kz").StatusCode);

            host.Execute("UPDATE KaizenIntegracao SET Ativo = 1");
            // Once active, a wrong key still gets 401 and kz succeeds.
            Assert.Equal(HttpStatusCode.Unauthorized, host.Send(HttpMethod.Get, "api/kaizen/generate/2025", apiKey: "outra").StatusCode);
            Assert.True(host.Send(HttpMethod.Get, "api/kaizen/generate/2025", apiKey: "kz").IsSuccessStatusCode);
            // After generation, the year route returns a zip whose alunos.csv holds
            // process;name;class;sex for each student.
            using (var zip = new ZipArchive(new MemoryStream(host.Send(HttpMethod.Get, "api/kaizen/2025", apiKey: "kz").Content.ReadAsByteArrayAsync().Result)))
                Assert.Contains("101;Rita;7A;F", new StreamReader(zip.GetEntry("alunos.csv").Open()).ReadToEnd());
        }

        [Fact]
        public void TheSioeNameOfAParishIsSavedAgainstTheMinistrysParishes()
        {
            const string Sioe = "api/inovaralunos/pessoal/sioe/";
            // Lisboa is inserted after Porto, yet the districts route lists it first, so the list
            // is sorted by name. District 1 is expected to list only council Porto, and council 10
            // only parish Bonfim.
            host.Execute(@"INSERT INTO Distritos_Misi VALUES (1, '13', 'Porto'), (2, '11', 'Lisboa');
                INSERT INTO Concelhos_Misi VALUES (10, '1312', 'Porto'), (20, '1106', 'Lisboa');
                INSERT INTO Freguesias_Misi (Pk_FreguesiasMISI, CodFreg, Freguesia) VALUES (100, '131201', 'Bonfim'), (200, '110601', 'Ajuda')");
            Assert.Equal(new[] { "Lisboa", "Porto" }, host.GetJson(Sioe + "distritos")["Value"].Select(d => (string)d["Nome"]));
            Assert.Equal("Porto", (string)host.GetJson(Sioe + "concelhos/1")["Value"].Single()["Nome"]);
            Assert.Equal("Bonfim", (string)host.GetJson(Sioe + "freguesias/10")["Value"].Single()["Nome"]);

            // A save without Id creates a mapping from parish 100 to the given SIOE name.
            Assert.True((bool)Post(Sioe + "save", new[] { new { IdFreguesia = 100, FreguesiaCorrespondencia = "BONFIM (PORTO)" } })["Ok"]);
            var item = host.GetJson(Sioe + "freguesiassioe")["Value"].Single();
            Assert.Equal(new[] { "Bonfim", "BONFIM (PORTO)" }, new[] { (string)item["FreguesiaInovar"], (string)item["FreguesiaCorrespondencia"] });
            // Sending the existing Id updates that mapping instead of adding a second one, as the
            // Single read below proves.
            Post(Sioe + "save", new[] { new { Id = (int)item["Id"], IdFreguesia = 100, FreguesiaCorrespondencia = "Bonfim" } });
            Assert.Equal("Bonfim", (string)host.GetJson(Sioe + "freguesiassioe")["Value"].Single()["FreguesiaCorrespondencia"]);
            // Delete answers with the id it removed, after which the list is empty.
            Assert.Equal((int)item["Id"], (int)Post(Sioe + "delete", (int)item["Id"])["Value"]);
            Assert.Empty(host.GetJson(Sioe + "freguesiassioe")["Value"]);
        }

        [Fact]
        public void ReceiptsAreNumberedInTheYearCheckedListedAndExported()
        {
            const string Recibos = "api/inovaralunos/contabilidade/recibos/";
            // Posts a 2025 receipt with fixed fields; only the receipt number and the entity's NIF
            // vary.
            Func<string, string, JToken> gravar = (numero, nif) => Post(Recibos + "save/2025", new
            {
                Numero_Recibo = numero, Data_Recibo = "2025-10-06", NIF_Entidade = nif, Nome_Entidade = "Papelaria", Descricao_Recibo = "Cadernos", Valor_Recibo = 12.5, Forma_Pagamento = "Numerário"
            });
            Assert.Equal("NIF inválido.", (string)gravar("1", "123456788")["Message"]);
            var id = (int)gravar("1", "501964843")["Value"]["PK_Recibo"];
            // NIF "0" is accepted, as receipt 2 shows, so this message comes from reusing number
            // 1.
            Assert.Equal("Já existe este Número de Recibo.", (string)gravar("1", "0")["Message"]);
            gravar("2", "0");
            // The last number is the highest in the year: 2 for 2025, and 0 for a year with no
            // receipts.
            Assert.Equal(2, (int)host.GetJson(Recibos + "ultimoNumero/2025")["Value"]);
            Assert.Equal(0, (int)host.GetJson(Recibos + "ultimoNumero/2024")["Value"]);
            Assert.Equal(new[] { "1", "2" }, host.GetJson(Recibos + "lista/2025")["Value"].Select(r => (string)r["Numero_Recibo"]));
            // In the Excel export, row 2, column 4 of the first sheet holds the entity name of
            // receipt 1.
            using (var livro = new XLWorkbook(new MemoryStream(host.Authenticated(HttpMethod.Get, Recibos + "excel/2025").Content.ReadAsByteArrayAsync().Result)))
                Assert.Equal("Papelaria", livro.Worksheets.First().Cell(2, 4).GetString());

            host.Execute("INSERT INTO Fornecedor (NIF, Nome) VALUES ('501964843', 'Papelaria Central')");
            // The supplier is found by NIF; an unknown NIF answers Ok false.
            Assert.Equal("Papelaria Central", (string)host.GetJson(Recibos + "Fornecedor/nif/501964843")["Value"]["Nome"]);
            Assert.False((bool)host.GetJson(Recibos + "Fornecedor/nif/999999990")["Ok"]);

            // Deleting by PK leaves only receipt 2 in the list.
            Post(Recibos + "delete", id);
            Assert.Equal("2", (string)host.GetJson(Recibos + "lista/2025")["Value"].Single()["Numero_Recibo"]);
        }
    }
}
