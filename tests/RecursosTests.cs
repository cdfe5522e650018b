/*
 * Tests the resource catalogue and booking endpoints. It builds parent/child resources with
 * categories, moves and deletes them, books time slots and checks overlaps, and validates a
 * booking as the category's approver in a second session. It also cancels bookings and applies the
 * settings for bookings left unvalidated. Users, categories and the approver of category 1 are
 * seeded in the constructor, and every resource is created through the save endpoint.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using Xunit;

namespace galnevex.API.Tests
{
    public class RecursosTests : IDisposable
    {
        readonly TestHost host = new TestHost().WithTeacher();

        public RecursosTests()
        {
            // Only category 1 has an approver, user 8. Category 2 has none.
            host.Execute(@"INSERT INTO Utilizador (Id, UserName, Nome) VALUES (7, 'ana', 'Ana'), (8, 'rui', 'Rui');
                INSERT INTO CategoriaRecurso (Id, Nome) VALUES (1, 'Informática'), (2, 'Salas');
                INSERT INTO AprovadorCategoria (IdCategoria, IdUtilizador) VALUES (1, 8)");
        }

        public void Dispose() => host.Dispose();

        /// <summary>
        /// Posts a new resource and returns its id from Value. Every resource is bookable, sits in
        /// "Bloco A" and has the property Marca = X.
        /// </summary>
        int Cria(string nome, int idPai = 0, int categoria = 0) => (int)TestHost.Json(host.Authenticated(HttpMethod.Post, "api/inovaralunos/gestaorecursos/recursos/save",
            new { Nome = nome, IdPai = idPai, IdCategoria = categoria, Requisitavel = true, Localizacao = "Bloco A", Propriedades = new[] { new { Nome = "Marca", Valor = "X" } } }))["Value"];

        [Fact]
        public void ACatalogueOfResourcesIsBuiltMovedAndRead()
        {
            var carrinho = Cria("Carrinho de portáteis", categoria: 1);
            // The laptop is created as a child of the cart.
            var portatil = Cria("Portátil 1", carrinho, 1);
            var sala = Cria("Sala 5", categoria: 2);

            // The list counts the child too, giving 3.
            Assert.Equal(3, host.GetJson("api/inovaralunos/gestaorecursos/recursos/all")["Value"].Count());
            var editar = host.GetJson($"api/inovaralunos/gestaorecursos/recursos/getToEdit/{portatil}/0")["Value"];
            Assert.Equal("Informática", (string)editar["Categoria"]);
            Assert.Equal("X", (string)editar["Propriedades"].Single()["Valor"]);
            // Three resources share one property name and one location, so each list holds a
            // single entry.
            Assert.Equal(new[] { "Marca" }, host.GetJson("api/inovaralunos/gestaorecursos/recursos/getpropnomes")["Value"].Select(n => (string)n));
            Assert.Equal(new[] { "Bloco A" }, host.GetJson("api/inovaralunos/gestaorecursos/recursos/localizacoes")["Value"].Select(n => (string)n));
            Assert.Equal("Rui", (string)host.GetJson("api/inovaralunos/gestaorecursos/recursos/aprovadores/get")["Value"].Single()["Nome"]);

            // Putting the cart under its own child is refused.
            Assert.False((bool)TestHost.Json(host.Authenticated(HttpMethod.Post, "api/inovaralunos/gestaorecursos/recursos/changePai", new { Id = carrinho, IdPai = portatil }))["Ok"]);
            Assert.True((bool)TestHost.Json(host.Authenticated(HttpMethod.Post, "api/inovaralunos/gestaorecursos/recursos/changePai", new { Id = portatil, IdPai = sala }))["Ok"]);
            // The room now has the laptop as a child, so deleting it is refused. The cart is empty
            // by then and can be deleted.
            Assert.False((bool)TestHost.Json(host.Authenticated(HttpMethod.Post, "api/inovaralunos/gestaorecursos/recursos/delete", sala))["Ok"]);
            Assert.True((bool)TestHost.Json(host.Authenticated(HttpMethod.Post, "api/inovaralunos/gestaorecursos/recursos/delete", carrinho))["Ok"]);
        }

        [Fact]
        public void ABookingIsRefusedWhenItOverlapsAndApprovedByItsApprover()
        {
            var portatil = Cria("Portátil 1", categoria: 1);
            var sala = Cria("Sala 5", categoria: 2);
            // Every booking falls on 8 October 2024, from hour de to hour ate.
            object Pedido(int recurso, int de, int ate) => new { IdRecurso = recurso, AnoLetivo = 2024, Inicio = new DateTime(2024, 10, 8, de, 0, 0), Fim = new DateTime(2024, 10, 8, ate, 0, 0) };

            var id = (int)TestHost.Json(host.Authenticated(HttpMethod.Post, "api/inovaralunos/gestaorecursos/requisicoes/requisitar", Pedido(portatil, 9, 11)))["Value"];
            // A 10–12 booking overlaps the 9–11 one and is refused.
            Assert.Equal("O recurso não está disponível nesse período.", (string)TestHost.Json(host.Authenticated(HttpMethod.Post, "api/inovaralunos/gestaorecursos/requisicoes/requisitar", Pedido(portatil, 10, 12)))["Message"]);
            // An 11–12 booking only touches the end of 9–11 and is accepted, so a shared boundary
            // does not count as an overlap.
            Assert.True((bool)TestHost.Json(host.Authenticated(HttpMethod.Post, "api/inovaralunos/gestaorecursos/requisicoes/requisitar", Pedido(portatil, 11, 12)))["Ok"]);
            Assert.True((bool)TestHost.Json(host.Authenticated(HttpMethod.Post, "api/inovaralunos/gestaorecursos/requisicoes/requisitar", Pedido(sala, 9, 10)))["Ok"]);
            // Times use T and hyphens in the route. Only the laptop, booked 9–11, overlaps
            // 10:30–10:45, while the room's 9–10 booking does not.
            Assert.Equal(new[] { portatil }, host.GetJson("api/inovaralunos/gestaorecursos/requisicoes/recursos/2024-10-08T10-30/2024-10-08T10-45")["Value"].Select(i => (int)i));
            Assert.False((bool)TestHost.Json(host.Authenticated(HttpMethod.Post, "api/inovaralunos/gestaorecursos/requisicoes/recursos/disponiveis",
                new { IdRecurso = portatil, Inicio = new DateTime(2024, 10, 8, 10, 0, 0), Fim = new DateTime(2024, 10, 8, 10, 30, 0) }))["Value"]);

            var minhas = host.GetJson("api/inovaralunos/gestaorecursos/requisicoes/byRequisitante/2024/true")["Value"];
            // Three bookings exist; sorted, two have state 0 and one has state 1.
            Assert.Equal(new[] { 0, 0, 1 }, minhas.Select(r => (int)r["Estado"]).OrderBy(e => e));

            // The teacher session is not the category's approver, so the request is refused.
            Assert.False((bool)TestHost.Json(host.Authenticated(HttpMethod.Post, "api/inovaralunos/gestaorecursos/requisicoes/validar", new { IdRequisicao = id, Aprovada = true }))["Ok"]);
            // A second session for user 8, the approver of category 1, is added.
            host.AddSession("T8", "R8", "[\"Docente\"]", userId: 8);
            var corpo = new StringContent(Newtonsoft.Json.JsonConvert.SerializeObject(new { IdRequisicao = id, Aprovada = true }), System.Text.Encoding.UTF8, "application/json");
            Assert.True((bool)TestHost.Json(host.Send(HttpMethod.Post, "api/inovaralunos/gestaorecursos/requisicoes/validar", "T8", "Docente", content: corpo))["Ok"]);
            // Approval sets Estado to 1 in the row.
            Assert.Equal(1, host.Scalar<int>("SELECT Estado FROM Requisicao WHERE Id = @id", new { id }));

            Assert.True((bool)TestHost.Json(host.Authenticated(HttpMethod.Post, "api/inovaralunos/gestaorecursos/requisicoes/cancelar", id))["Ok"]);
            // The cancelled booking drops out of the lists filtered with true, while byRecurso
            // with false still shows both of the laptop's bookings.
            Assert.Equal(2, host.GetJson("api/inovaralunos/gestaorecursos/requisicoes/byRequisitante/2024/true")["Value"].Count());
            Assert.Equal(1, host.GetJson($"api/inovaralunos/gestaorecursos/requisicoes/byRecurso/{portatil}/2024/true")["Value"].Count());
            Assert.Equal(2, host.GetJson($"api/inovaralunos/gestaorecursos/requisicoes/byRecurso/{portatil}/2024/false")["Value"].Count());
            Assert.Equal("Informática", (string)TestHost.Json(host.Send(HttpMethod.Get, "api/inovaralunos/gestaorecursos/requisicoes/aprovador/categorias", "T8", "Docente"))["Value"].Single()["Nome"]);
        }

        [Fact]
        public void SettingsDecideWhatBecomesOfBookingsNotValidatedInTime()
        {
            var portatil = Cria("Portátil 1", categoria: 1);
            // A pending booking is inserted directly, created a week before its own date.
            host.Execute("INSERT INTO Requisicao (IdRecurso, IdRequisitante, AnoLetivo, Inicio, Fim, Estado, CreatedOn) VALUES (@portatil, 7, 2024, '2024-10-08 09:00', '2024-10-08 10:00', 0, '2024-10-01 09:00')", new { portatil });

            Assert.True((bool)TestHost.Json(host.Authenticated(HttpMethod.Post, "api/inovaralunos/gestaorecursos/configuracoes/opcoes/save", new { HorasValidacao = 48, AprovaAutomaticamente = true }))["Ok"]);
            Assert.Equal(48, (int)host.GetJson("api/inovaralunos/gestaorecursos/configuracoes")["Value"]["HorasValidacao"]);
            // With a 48-hour limit and automatic approval, reading the unvalidated count both
            // reports the old booking and sets its Estado to 1.
            Assert.Equal(1, (int)host.GetJson("api/inovaralunos/gestaorecursos/requisicoes/naovalidadas/2024")["Value"]);
            Assert.Equal(1, host.Scalar<int>("SELECT Estado FROM Requisicao"));
            // No regulation has been stored, so the response is 204.
            Assert.Equal(HttpStatusCode.NoContent, host.Authenticated(HttpMethod.Get, "api/inovaralunos/gestaorecursos/configuracoes/regulamento").StatusCode);
        }
    }
}
