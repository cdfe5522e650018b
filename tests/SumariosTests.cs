/*
 * Covers lesson summaries and the resources attached to them, for a teacher session. The
 * constructor seeds one class offer with three summaries: two by professor 3, several weeks apart,
 * and one by professor 4. The tests save, rename, list and delete resources on summary 1, list
 * summaries to copy, and post to the external presentation callback, which is guarded by an API
 * key.
 */
using System;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using Xunit;

namespace galnevex.API.Tests
{
    public class SumariosTests : IDisposable
    {
        readonly TestHost host = new TestHost().WithTeacher();

        public SumariosTests()
        {
            host.Execute(@"INSERT INTO Turma (Pk_Turma, Fk_Escola, NomeTurma, AnoLectivo) VALUES (12, 1, 'A', 2024);
                INSERT INTO Disciplina (Pk_Disciplina, NomeExtenso) VALUES (5, 'Matemática');
                INSERT INTO OfertaTurno (Id, IdTurma, AnoLetivo, IdDisciplina) VALUES (801, 12, 2024, 5);
                INSERT INTO Sumario (Id, App, Descricao, IdOfertaTurno, IdProfessor, Data) VALUES
                    (1, 2, 'Equações', 801, 3, '2024-10-07 08:20:00'), (2, 2, 'Frações', 801, 3, '2024-09-20 08:20:00'), (3, 2, 'De outro', 801, 4, '2024-10-08 08:20:00')");
        }

        public void Dispose() => host.Dispose();

        [Fact]
        public void SummariesOfTheLastWeekToCopyWithTheirResources()
        {
            var recurso = new { IdSumario = 1, TipoSumario = 1, App = 2, Descricao = "Ficha", Link = "https://exemplo.pt/ficha" };
            Assert.True((bool)TestHost.Json(host.Authenticated(HttpMethod.Post, "api/inovaralunos/sumarios/recursos/save", recurso))["Ok"]);

            // The route numbers match summary 1's professor, app and class. The older summary by
            // the same professor falls outside the week before the given moment, and professor 4's
            // is excluded, leaving one summary flagged as having the resource just saved.
            var sumarios = host.GetJson("api/inovaralunos/sumarios/copiar/3/2/12/2024-10-09T10-00")["Value"];
            var equacoes = sumarios.Single();
            Assert.Equal("Equações", (string)equacoes["Texto"]);
            Assert.True((bool)equacoes["TemRecursos"]);
        }

        [Fact]
        public void ResourcesAreListedRenamedAndDeleted()
        {
            var id = (int)TestHost.Json(host.Authenticated(HttpMethod.Post, "api/inovaralunos/sumarios/recursos/save",
                new { IdSumario = 1, TipoSumario = 1, App = 2, Descricao = "Ficha", Link = "https://exemplo.pt/ficha" }))["Value"];
            // A save without a description or link is refused.
            Assert.False((bool)TestHost.Json(host.Authenticated(HttpMethod.Post, "api/inovaralunos/sumarios/recursos/save", new { IdSumario = 1, App = 2 }))["Ok"]);

            Assert.True((bool)TestHost.Json(host.Authenticated(HttpMethod.Post, "api/inovaralunos/sumarios/recursos/updatedescricao", new { Id = id, Descricao = "Ficha 2" }))["Ok"]);
            Assert.Equal("Ficha 2", (string)host.GetJson("api/inovaralunos/sumarios/recursos/1/1/2")["Value"].Single()["Descricao"]);
            // A link resource has no stored file, so asking for one answers 204.
            Assert.Equal(HttpStatusCode.NoContent, host.Authenticated(HttpMethod.Get, $"api/inovaralunos/sumarios/recursos/ficheiro/{id}/2").StatusCode);

            Assert.True((bool)TestHost.Json(host.Authenticated(HttpMethod.Post, "api/inovaralunos/sumarios/recursos/delete", new { Id = id }))["Ok"]);
            Assert.Empty(host.GetJson("api/inovaralunos/sumarios/recursos/1/1/2")["Value"]);
        }

        [Fact]
        public void TheCallbackNeedsItsKeyAndStoresThePresentation()
        {
            // This is the resource row the callback fills in, addressed by Id 9 in the callback
            // route.
            host.Execute("INSERT INTO SumarioRecursoLink (Id, IdSumario, TipoSumario, App, Data) VALUES (9, 1, 1, 2, '2024-10-07')");
            var corpo = "{\"status\":\"success\",\"presentation_id\":\"p-1\",\"presentation_url\":\"https://evtavia/p-1\",\"title\":\"Apresentação\",\"thumbnail\":{\"url\":\"data:1\"}}";
            Func<string, HttpStatusCode> envia = chave =>
            {
                var pedido = new HttpRequestMessage(HttpMethod.Post, "https://127.0.0.1/api/evtavia/sumarios/callback/9") { Content = new StringContent(corpo, Encoding.UTF8, "application/json") };
                if (chave != null) pedido.Headers.Add("x-api-key", chave);
                return host.Client.SendAsync(pedido).Result.StatusCode;
            };

            // WithTeacher has already stored the test key, so any other value is rejected.
            Assert.Equal(HttpStatusCode.Unauthorized, envia("qualquer"));
            host.Execute("INSERT INTO ApiKey (Id, Key) VALUES (5, 'evta-key')");
            Assert.Equal(HttpStatusCode.Unauthorized, envia(null));
            // The upper-case header still matches the stored key, so the comparison ignores case.
            // The presentation's URL, id and title then land in the row.
            Assert.Equal(HttpStatusCode.OK, envia("EVTA-KEY"));
            Assert.Equal("https://evtavia/p-1|p-1|Apresentação", host.Scalar<string>("SELECT Link || '|' || EvtaViaId || '|' || Descricao FROM SumarioRecursoLink WHERE Id = 9"));
            // Over plain http, with no key header at all, the answer is 403 rather than the 401
            // seen above.
            Assert.Equal(HttpStatusCode.Forbidden, host.Client.PostAsync("http://127.0.0.1/api/evtavia/sumarios/callback/9", new StringContent(corpo)).Result.StatusCode);
        }
    }
}
