/*
 * Exercises profile administration: creating, renaming and deleting manual profiles, the
 * per-profile menu rows kept as JSON in the ModeloPersistido row named ConfigMenuAlunos, the
 * change history, and the access check that reads those rows. Tests write that model row directly
 * with INSERT OR REPLACE to set the starting menus. Then they follow how the profile endpoints
 * rewrite it on create, rename, permission save and delete.
 */
using System;
using System.Linq;
using System.Net.Http;
using Newtonsoft.Json;
using Xunit;

namespace galnevex.API.Tests
{
    public class PerfisTests : IDisposable
    {
        readonly TestHost host = new TestHost().WithTeacher();

        public void Dispose() => host.Dispose();

        /// <summary>
        /// Posts with the teacher session and returns the response's Ok flag.
        /// </summary>
        bool Ok(string url, object body) => (bool)TestHost.Json(host.Authenticated(HttpMethod.Post, url, body))["Ok"];

        [Fact]
        public void AManualProfileIsCreatedRenamedKeptWhileUsedAndDeleted()
        {
            Assert.True(Ok("api/inovaralunos/diversos/utilizadores/perfis/save", new { Nome = "Secretaria" }));
            // A name made only of whitespace is rejected.
            Assert.False(Ok("api/inovaralunos/diversos/utilizadores/perfis/save", new { Nome = " " }));
            // NomeAntigo selects the existing profile to rename.
            Assert.True(Ok("api/inovaralunos/diversos/utilizadores/perfis/save", new { NomeAntigo = "Secretaria", Nome = "Secretaria Geral" }));
            var perfis = host.GetJson("api/inovaralunos/diversos/utilizadores/perfis/all")["Value"];
            // Profiles created through the endpoint are not Oficial, while the built-in Docente
            // is.
            Assert.False((bool)perfis.Single(p => (string)p["Nome"] == "Secretaria Geral")["Oficial"]);
            Assert.True((bool)perfis.Single(p => (string)p["Nome"] == "Docente")["Oficial"]);

            // The link to user 8 is added directly, only to block the delete that follows.
            host.Execute("INSERT INTO UtilizadorPerfil (IdUtilizador, Perfil) VALUES (8, 'Secretaria Geral')");
            Assert.Equal("Não é possível apagar este perfil devido a ter utilizadores associados.",
                (string)TestHost.Json(host.Authenticated(HttpMethod.Post, "api/inovaralunos/diversos/utilizadores/perfis/delete", "Secretaria Geral"))["Message"]);
            host.Execute("DELETE FROM UtilizadorPerfil");
            Assert.True(Ok("api/inovaralunos/diversos/utilizadores/perfis/delete", "Secretaria Geral"));

            Assert.DoesNotContain(host.GetJson("api/inovaralunos/diversos/utilizadores/perfis/all")["Value"], p => (string)p["Nome"] == "Secretaria Geral");
            var historico = host.GetJson("api/inovaralunos/diversos/utilizadores/perfis/historico")["Value"].Select(l => (string)l).ToList();
            // Only two history lines exist, and the removal, the last action, is at index 0.
            Assert.Equal(2, historico.Count);
            Assert.Contains("Perfil removido: Secretaria Geral", historico[0]);
        }

        /// <summary>
        /// Edit and delete rights are always false and SoLeitura is always true, so only the create
        /// right varies between rows.
        /// </summary>
        static object Menu(string perfil, string pai, string sub, bool criar) => new { DescSubMenu = sub, DescMenuPai = pai, NomePerfil = perfil, PCriar = criar, PEditar = false, PApagar = false, SoLeitura = true };

        [Fact]
        public void ANewProfileGetsEveryMenuWithoutRightsAndItsRowsFollowItsRenameAndDelete()
        {
            const string Perfis = "api/inovaralunos/diversos/utilizadores/perfis/";
            // The profile does not exist yet and no model row is seeded, so the list is empty.
            Assert.Empty(host.GetJson(Perfis + "permissoes/Secretaria/2024")["Value"]);
            host.Execute("INSERT OR REPLACE INTO ModeloPersistido (Nome, Modelo) VALUES ('ConfigMenuAlunos', @modelo)",
                new { modelo = JsonConvert.SerializeObject(new[] { Menu("Docente", "Área Administrativa - Alunos", "Matrículas", true) }) });

            // Creating a profile copies every menu entry from the model under the new name.
            Assert.True(Ok(Perfis + "save", new { Nome = "Secretaria" }));
            // The lowercase "secretaria" still finds the profile. The copied row has no rights at
            // all, not even the SoLeitura that Docente's row has.
            var linha = host.GetJson(Perfis + "permissoes/secretaria/2024")["Value"].Single();
            Assert.Equal("Matrículas False False", $"{linha["DescSubMenu"]} {linha["PCriar"]} {linha["SoLeitura"]}");
            // The whole list is posted, including Docente's unchanged row.
            Assert.True(Ok(Perfis + "permissoes/save", new[] {
                Menu("Docente", "Área Administrativa - Alunos", "Matrículas", true), Menu("Secretaria", "Área Administrativa - Alunos", "Matrículas", true) }));

            Assert.True(Ok(Perfis + "save", new { NomeAntigo = "Secretaria", Nome = "Secretaria Geral" }));
            // After the rename, the row saved with PCriar true is found under the new name.
            Assert.True((bool)host.GetJson(Perfis + "permissoes/Secretaria%20Geral/2024")["Value"].Single()["PCriar"]);
            Assert.True(Ok(Perfis + "delete", "Secretaria Geral"));
            // Checking for the substring covers both the original and the renamed profile name.
            Assert.DoesNotContain("Secretaria", host.Scalar<string>("SELECT Modelo FROM ModeloPersistido"));
        }

        [Fact]
        public void PermissionsAreFilteredLoggedPerProfileAndGiveTheMenuRights()
        {
            // Docente gets a Matrículas row without create rights and an OPSE row. The
            // Administrador row exists so that profile filtering can be seen.
            host.Execute("INSERT OR REPLACE INTO ModeloPersistido (Nome, Modelo) VALUES ('ConfigMenuAlunos', @modelo)", new
            {
                modelo = JsonConvert.SerializeObject(new[] {
                    Menu("Administrador", "Área Administrativa - Alunos", "Matrículas", true),
                    Menu("Docente", "Área Administrativa - Alunos", "Matrículas", false),
                    Menu("Docente", "Área Administrativa - Diversos", "OPSE", false) })
            });

            var permissoes = host.GetJson("api/inovaralunos/diversos/utilizadores/perfis/permissoes/docente/2024")["Value"];
            // DescMenuPai is split at " - " into Area and the first half of SubArea, and the
            // submenu is appended after " / ".
            Assert.Equal("Área Administrativa", (string)permissoes.Single()["Area"]);
            Assert.Equal("Alunos / Matrículas", (string)permissoes.Single()["SubArea"]);
            // The OPSE row was hidden until its school year was registered in OPSEAnoLetivo.
            host.Execute("INSERT INTO OPSEAnoLetivo (AnoLetivo) VALUES (2024)");
            Assert.Equal(2, host.GetJson("api/inovaralunos/diversos/utilizadores/perfis/permissoes/Docente/2024")["Value"].Count());

            // An empty permission list is refused.
            Assert.False(Ok("api/inovaralunos/diversos/utilizadores/perfis/permissoes/save", new object[0]));
            Assert.True(Ok("api/inovaralunos/diversos/utilizadores/perfis/permissoes/save", new[] {
                Menu("Administrador", "Área Administrativa - Alunos", "Matrículas", true),
                Menu("Docente", "Área Administrativa - Alunos", "Matrículas", true) }));
            // Only Docente's create flag changed, so exactly one history line is written, in the
            // form "old » new".
            Assert.Contains("Docente: Área Administrativa - Alunos - Matrículas: Pode criar: Não » Sim",
                (string)host.GetJson("api/inovaralunos/diversos/utilizadores/perfis/historico")["Value"].Single());
            // The OPSE row was not in the posted list, yet it survives the save.
            Assert.Equal(2, host.GetJson("api/inovaralunos/diversos/utilizadores/perfis/permissoes/Docente/2024")["Value"].Count());

            // Both path segments are URL-encoded and the submenu is lowercase. The teacher's
            // Docente row now gives Criar, and SoLeitura shows up as SoConsulta.
            var acesso = host.GetJson("api/inovaralunos/permissoes/acesso/config/%C3%81rea%20Administrativa%20-%20Alunos/matr%C3%ADculas");
            Assert.True((bool)acesso["Value"]["Criar"]);
            Assert.True((bool)acesso["Value"]["SoConsulta"]);
            // A menu pair with no stored row gives Ok false.
            Assert.False((bool)host.GetJson("api/inovaralunos/permissoes/acesso/config/Gest%C3%A3o/Documentos")["Ok"]);
        }
    }
}
