/*
 * Exercises the school data endpoints for a teacher session: the printable name and logo, rooms
 * and their booking clashes, the district, municipality and parish lists, and postcode checks.
 * Each test seeds the tables it needs through TestHost.Execute on a fresh database and reads the
 * answers back as JSON. The name and logo routes are also called through the Nancy engine to show
 * that both hosts answer alike.
 */
using System;
using System.Linq;
using System.Net;
using System.Net.Http;
using Xunit;

namespace galnevex.API.Tests
{
    public class SchoolPlacesTests : IDisposable
    {
        readonly TestHost host = new TestHost().WithTeacher();

        public void Dispose() => host.Dispose();

        [Fact]
        public void SchoolNameAndLogo()
        {
            // The logo is passed as a parameter so it is stored as a blob, and the same bytes are
            // compared on the way out.
            host.Execute("INSERT INTO Escola (Pk_Escola, NomeImpressao, Logo) VALUES (1, 'Escola Básica do Vale', @logo)", new { logo = new byte[] { 0xFF, 0xD8, 1, 2 } });

            Assert.Equal("Escola Básica do Vale", (string)host.GetJson("api/inovaralunos/escola/nome"));
            var logo = host.Authenticated(HttpMethod.Get, "api/inovaralunos/escola/logo");
            Assert.Equal("image/jpeg", logo.Content.Headers.ContentType.MediaType);
            Assert.Equal(new byte[] { 0xFF, 0xD8, 1, 2 }, logo.Content.ReadAsByteArrayAsync().Result);

            // Nancy takes the bearer token directly, here the T1 session made by WithTeacher.
            var nancyLogo = host.Nancy("GET", "/api/inovaralunos/escola/logo", "T1");
            Assert.Equal(new byte[] { 0xFF, 0xD8, 1, 2 }, nancyLogo.GetBody());
            Assert.Equal("Escola Básica do Vale", (string)TestHost.Json(host.Nancy("GET", "/api/inovaralunos/escola/nome", "T1")));
        }

        [Fact]
        public void NoLogoAnswersNoContent()
        {
            host.Execute("INSERT INTO Escola (Pk_Escola, NomeImpressao) VALUES (1, 'Escola')");

            // A school row without a logo must answer 204 on both hosts rather than an empty
            // image.
            Assert.Equal(HttpStatusCode.NoContent, host.Authenticated(HttpMethod.Get, "api/inovaralunos/escola/logo").StatusCode);
            Assert.Equal(Nancy.HttpStatusCode.NoContent, host.Nancy("GET", "/api/inovaralunos/escola/logo", "T1").StatusCode);
        }

        [Fact]
        public void RoomsAndTheirAvailabilityFromBookings()
        {
            host.Execute(@"INSERT INTO Sala (Pk_Sala, Abreviatura, Activa) VALUES (1, 'A1', 1), (2, 'A2', 1), (3, 'Velha', 0);
                INSERT INTO ReservaSala (Fk_Sala, Data, HoraInicio, HoraTermo) VALUES
                    (1, '2024-10-08 00:00:00', '09:00', '10:00'), (2, '2024-10-08 00:00:00', '10:00', '11:00'), (2, '2024-10-09 00:00:00', '08:00', '12:00')");

            Assert.Equal(new[] { "A1", "A2" }, host.GetJson("api/inovaralunos/salas/ativas")["Value"].Select(s => (string)s["Nome"]));

            // The window runs from 08:30 to 10:00. A1's 09:00 booking clashes, and A2's booking
            // starts at 10:00, so a booking that only touches the end is no clash. The inactive
            // room still appears here, although the active list leaves it out. Times use a dash
            // between hour and minute.
            var salas = host.GetJson("api/inovaralunos/salas/disponiveis/2024-10-08T08-30/2024-10-08T10-00/false")["Value"];
            Assert.Equal(new[] { "A1:False", "A2:True", "Velha:True" }, salas.Select(s => (string)s["Nome"] + ":" + (bool)s["Disponivel"]));
            // A start that is not a date gives Ok false rather than an error status, which matters
            // because GetJson already requires 200.
            Assert.False((bool)host.GetJson("api/inovaralunos/salas/disponiveis/amanha/2024-10-08T10-00/true")["Ok"]);
        }

        [Fact]
        public void DistrictsMunicipalitiesAndParishes()
        {
            host.Execute(@"INSERT INTO Distritos_Misi VALUES (1, '11', 'Lisboa'), (2, '01', 'Aveiro');
                INSERT INTO Concelhos_Misi VALUES (10, '1106', 'Lisboa'), (11, '1105', 'Cascais'), (12, '0101', 'Águeda');
                INSERT INTO Freguesias_Misi VALUES (100, '110501', 'Alcabideche', NULL), (101, '110502', 'Cascais', 'Extinta'), (102, '110601', 'Ajuda', NULL)");

            Assert.Equal(new[] { "Aveiro", "Lisboa" }, host.GetJson("api/inovaralunos/localidades/distritos")["Value"].Select(d => (string)d["Nome"]));
            // Municipalities are chosen by the district's code, not its Id, and come back ordered
            // by code.
            Assert.Equal(new[] { "1105", "1106" }, host.GetJson("api/inovaralunos/localidades/concelhos/11")["Value"].Select(c => (string)c["Codigo"]));
            var freguesias = host.GetJson("api/inovaralunos/localidades/freguesias/1105")["Value"];
            // A parish with a note is shown with that note in brackets before its name, yet keeps
            // its own Id.
            Assert.Equal(new[] { "Alcabideche", "(Extinta) Cascais" }, freguesias.Select(f => (string)f["Nome"]));
            Assert.Equal(101, (int)freguesias[1]["Id"]);
        }

        [Fact]
        public void PostcodeIsCheckedAgainstTheKnownOnes()
        {
            host.Execute("INSERT INTO CodigoPostal (Id, CodPostal4, CodPostal3, Localidade) VALUES (5, '2750', '642', 'Cascais')");

            var valido = TestHost.Json(host.Authenticated(HttpMethod.Post, "api/inovaralunos/localidades/validacp", new { CodPostal4 = "2750", CodPostal3 = "642" }));
            Assert.True((bool)valido["Ok"]);
            Assert.Equal(5, (int)valido["Value"]["Id_CodigoPostal"]);
            Assert.Equal("Cascais", (string)valido["Value"]["Localidade"]);

            Assert.False((bool)TestHost.Json(host.Authenticated(HttpMethod.Post, "api/inovaralunos/localidades/validacp", new { CodPostal4 = "2750", CodPostal3 = "999" }))["Ok"]);
            // A missing four-digit part fails just like an unknown pair.
            Assert.False((bool)TestHost.Json(host.Authenticated(HttpMethod.Post, "api/inovaralunos/localidades/validacp", new { CodPostal3 = "642" }))["Ok"]);
        }
    }
}
