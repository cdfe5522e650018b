/*
 * Tests the school-group endpoints under the Api prefix against a host seeded with school 1, five
 * network school rows (four in group 150000, one in 160000), two teaching levels, one teacher
 * (user 9), a postcode and a parish. The first test syncs the network schools into the group's
 * list, then saves levels, a coordinator and activation on them and deletes one. The others save
 * schools and network records and read them back, and read the level, teacher and timetable-grid
 * lists. Each test starts from the same seed, since xUnit builds a fresh instance, and so a fresh
 * host, per test.
 */
using System;
using System.Linq;
using System.Net.Http;
using Newtonsoft.Json.Linq;
using Xunit;

namespace galnevex.API.Tests
{
    public class AgrupamentoTests : IDisposable
    {
        readonly TestHost host = new TestHost().WithTeacher();
        const string Api = "api/inovaralunos/diversos/agrupamento/";

        public AgrupamentoTests()
        {
            host.Execute(@"INSERT INTO Escola (Pk_Escola, NomeImpressao, CodigoMISI, CodigoEscola) VALUES (1, 'Sede', 402000, '402000');
                INSERT INTO EscolaMISI (Codigo, Agrup_ID, Nome, Sede, Freguesia, Acores) VALUES ('402000', 150000, 'Escola Sede', 'S', '3', 0),
                    ('402011', 150000, 'EB Norte', 'n', NULL, 0), ('150001', 150000, 'JI Sul', 'N', NULL, 0), ('402099', 150000, 'EB Ilha', 'N', NULL, 1), ('409999', 160000, 'Outra', 'N', NULL, 0);
                INSERT INTO NivelEnsino (PK_NivelEnsino, Designacao, Madeira) VALUES (1, 'Pré-escolar', 1), (2, 'Básico', 0);
                INSERT INTO Professor (Pk_Professor, Fk_Utilizador, Nome) VALUES (4, 9, 'Rita');
                INSERT INTO CodigoPostal (Id, CodPostal4, CodPostal3, Localidade) VALUES (5, '4700', '123', 'Braga');
                INSERT INTO Freguesias_Misi (Pk_FreguesiasMISI, CodFreg, Freguesia) VALUES (3, '110608', 'Sé')");
        }

        public void Dispose() => host.Dispose();

        JToken Post(string url, object body) => TestHost.Json(host.Authenticated(HttpMethod.Post, Api + url, body));
        JToken Get(string url) => host.GetJson(Api + url);

        [Fact]
        public void TheGroupIsSyncedFromTheNetworkAndItsSchoolsGetLevelsACoordinatorAndActivation()
        {
            // The first sync adds 3 schools. A second sync adds none and answers Ok false with
            // Value 0, rather than succeeding empty.
            Assert.Equal(3, (int)Get("sincronizar/1")["Value"]);
            var repetida = Get("sincronizar/1");
            Assert.False((bool)repetida["Ok"]);
            Assert.Equal(0, (int)repetida["Value"]);

            var escolas = Get("escolas/true/2024")["Value"];
            Assert.Equal(new[] { "EB Norte", "Escola Sede" }, escolas.Select(e => (string)e["NomeEscola"]));
            // The active list comes back in name order, as the assertion above requires, so index
            // 0 is EB Norte and index 1 is Escola Sede. Their ids are kept for the level,
            // coordinator and delete calls.
            int norte = (int)escolas[0]["IdEscolaAgrupamento"], sede = (int)escolas[1]["IdEscolaAgrupamento"];

            Assert.True((bool)Post("niveisensino/save", new { IdEscolaAgrupamento = norte, Ids = new[] { 1, 2 }, AnoLetivo = 2024 })["Ok"]);
            // Saving only level 2 replaces the earlier set of 1 and 2 instead of adding to it,
            // which is why the read below finds just Básico.
            Assert.True((bool)Post("niveisensino/save", new { IdEscolaAgrupamento = norte, Ids = new[] { 2 }, AnoLetivo = 2024 })["Ok"]);
            Assert.True((bool)Post("coordenador/save", new { IdEscola = norte, AnoLetivo = 2024, IdCoordenador = 4 })["Ok"]);
            // Saving teacher 4 as coordinator gives that teacher's user, 9 in the seed, exactly
            // one Coordenador profile.
            Assert.Equal(1, host.Scalar<int>("SELECT COUNT(*) FROM UtilizadorPerfil WHERE IdUtilizador = 9 AND Perfil = 'Coordenador'"));
            var lida = Get("escolas/true/2024")["Value"][0];
            Assert.Equal(4, (int)lida["IdCoordenador"]);
            Assert.Equal("Básico", (string)lida["Percursos"].Single()["Name"]);

            // EB Norte, which now has a level and a coordinator, is reported as not deletable.
            // Escola Sede, which has neither, is deletable.
            Assert.False((bool)Get($"escolas/podeapagar/{norte}")["Value"]);
            Assert.True((bool)Get($"escolas/podeapagar/{sede}")["Value"]);
            // Deactivating Escola Sede drops it from the active list but keeps it in the full one.
            // Deleting it then leaves one school, and deleting id 0 answers Ok false.
            Assert.True((bool)Post("escolas/save", new[] { new { IdEscolaAgrupamento = sede, Ativa = false } })["Ok"]);
            Assert.Single(Get("escolas/true/2024")["Value"]);
            Assert.Equal(2, Get("escolas/false/2024")["Value"].Count());
            Assert.True((bool)Post("escolas/delete", sede)["Ok"]);
            Assert.False((bool)Post("escolas/delete", 0)["Ok"]);
            Assert.Single(Get("escolas/false/2024")["Value"]);
        }

        [Fact]
        public void ASchoolIsSavedWithItsPostcodeAndRefusedForDuplicatesOrPublicCodes()
        {
            Get("sincronizar/1");
            // When both the code and the name clash with a synced school, the two messages come
            // back joined by a line break.
            Assert.Equal("Existem escolas com o mesmo código" + Environment.NewLine + "Existem escolas com o mesmo nome",
                (string)Post("escola/save", new { IdEscolaAgrupamento = 0, CodigoEscola = "402011", NomeEscola = "EB Norte" })["Message"]);
            Assert.Equal("Código da escola inválido.", (string)Post("escola/save", new { CodigoEscola = "150002", NomeEscola = "Nova" })["Message"]);

            // The postcode is sent as its parts and read back nested under CodigoPostal. Privada
            // reads false although it was not sent.
            Assert.True((bool)Post("escola/save", new { IdEscolaAgrupamento = 0, CodigoEscola = "402050", NomeEscola = "EB Nova", CodigoEscolaMISI = "402050",
                Sigla = "EBN", AnoLetivo = 2024, CodigoPostal = new { CodPostal4 = "4700", CodPostal3 = "123", Localidade = "Braga" } })["Ok"]);
            var id = host.Scalar<int>("SELECT Pk_EscolaAgrupamento FROM EscolaAgrupamento WHERE CodigoEscola = '402050'");
            var escola = Get($"escola/{id}/2024")["Value"];
            Assert.Equal("Braga", (string)escola["CodigoPostal"]["Localidade"]);
            Assert.Equal("EBN", (string)escola["Sigla"]);
            Assert.False((bool)escola["Privada"]);
            Assert.False((bool)Get("escola/999/2024")["Ok"]);
        }

        [Fact]
        public void NetworkSchoolsAndGroupsAreSavedAndReadWithTheirParish()
        {
            // One save creates both network group 170000 and school 403000, as the name reads
            // below show. An unknown group code answers Ok false.
            Assert.True((bool)Post("escolamisi/save", new { CodAgrupamento = 170000, NomeAgrupamento = "Agrupamento Novo", CodEscola = "403000",
                CodEscolaAgrup = 170000, Nome = "EB Nova", Sede = true, Freguesia = "110608" })["Ok"]);
            Assert.Equal("Agrupamento Novo", (string)Get("nome/170000")["Value"]);
            Assert.False((bool)Get("nome/180000")["Ok"]);
            var misi = Get("escolamisi/403000")["Value"];
            Assert.True((bool)misi["Sede"]);
            // The six-digit parish code saved as Freguesia is read back split into its 2-, 4- and
            // 6-digit prefixes.
            Assert.Equal(new[] { "11", "1106", "110608" }, new[] { (string)misi["Distrito"], (string)misi["Concelho"], (string)misi["Freguesia"] });
            Assert.Equal("EB Nova", (string)Get("escola/nome/403000")["Value"]);

            // School 1's code is moved to the new record's code before syncing again, and the test
            // then checks only that JI Sul is among all listed schools.
            Post("escolamisi/save", new { CodEscola = "1500001", Nome = "Colégio" });
            host.Execute("UPDATE Escola SET CodigoEscola = '1500001'");
            Get("sincronizar/1");
            Assert.Contains("JI Sul", Get("escolas/false/2024")["Value"].Select(e => (string)e["NomeEscola"]));
        }

        [Fact]
        public void LevelsTeachersAndTheLevelsGridAreListed()
        {
            Assert.Equal(2, Get("niveisensino")["Value"].Count());
            // Once the school's Madeira flag is set, only the level marked Madeira in the seed is
            // listed.
            host.Execute("UPDATE Escola SET Madeira = 1");
            Assert.Equal("Pré-escolar", (string)Get("niveisensino")["Value"].Single()["Name"]);

            var professores = Get("professores/2024/1")["Value"];
            // The teacher list opens with a placeholder entry ahead of the teachers.
            Assert.Equal(new[] { "Selecionar Coordenador(a)", "Rita" }, professores.Select(p => (string)p["Name"]));

            // The grid times are inserted with slot 2 first, and the read is expected to return
            // slot 1's 08:10 first.
            host.Execute(@"INSERT INTO AnoLectivo (Pk_AnoLectivo, Fk_Escola, Ano, App, Inicio, Termo) VALUES (30, 1, 2024, 0, '2024-09-01', '2025-07-31');
                INSERT INTO EscolaAgrupamentoNivelEnsino (Pk_EscolaAgrupamentoNivelEnsino, Fk_EscolaAgrupamento, Fk_NivelEnsino) VALUES (8, 2, 1);
                INSERT INTO AnoLectivoTempoLectivo (FK_AnoLectivo, Tempo, HoraInicio, HoraTermo, FK_EscolaAgrupamentoNivelEnsino) VALUES (30, 2, '09:00', '09:50', 8), (30, 1, '08:10', '09:00', 8)");
            Assert.Equal(new[] { "08:10", "09:00" }, Get("percurso/grelha/2/2024/1")["Value"].Select(t => (string)t["HoraInicio"]));
            // With the last segment 2 instead of 1, no grid rows match and the read answers Ok
            // false.
            Assert.False((bool)Get("percurso/grelha/2/2024/2")["Ok"]);
        }
    }
}
