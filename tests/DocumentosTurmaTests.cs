/*
 * Tests class documents: listing them by class and app, downloading stored bytes, deleting, and
 * reading a boolean application setting. There is no constructor seed, so each test inserts its
 * own rows.
 */
using System;
using System.Linq;
using System.Net;
using System.Net.Http;
using Xunit;

namespace galnevex.API.Tests
{
    public class DocumentosTurmaTests : IDisposable
    {
        readonly TestHost host = new TestHost().WithTeacher();

        public void Dispose() => host.Dispose();

        [Fact]
        public void ClassDocumentsAreListedDownloadedAndDeleted()
        {
            host.Execute(@"INSERT INTO DocumentoTurma (PK_DocumentoTurma, IdTurma, App, Data, Assunto, NomeFicheiro, Ficheiro) VALUES
                (1, 12, 2, '2024-10-01 00:00:00', 'Horário', 'h.pdf', X'255044'), (2, 12, 2, '2024-10-05 00:00:00', 'Regras', 'r.pdf', NULL), (3, 12, 5, '2024-10-05 00:00:00', 'Outra app', 'o.pdf', NULL)");

            var documentos = host.GetJson("api/inovaralunos/alunos/documentos/all/0/12/2")["Value"];
            // Document 3 belongs to app 5 and is left out. The two app-2 documents come back
            // newest first.
            Assert.Equal(new[] { "Regras", "Horário" }, documentos.Select(d => (string)d["Assunto"]));

            var ficheiro = host.Authenticated(HttpMethod.Get, "api/inovaralunos/alunos/documentos/download/1/12/2");
            Assert.Equal(new byte[] { 0x25, 0x50, 0x44 }, ficheiro.Content.ReadAsByteArrayAsync().Result);
            // Document 2 has a NULL file, so its download answers 204 instead of returning bytes.
            Assert.Equal(HttpStatusCode.NoContent, host.Authenticated(HttpMethod.Get, "api/inovaralunos/alunos/documentos/download/2/12/2").StatusCode);

            Assert.True((bool)TestHost.Json(host.Authenticated(HttpMethod.Post, "api/inovaralunos/alunos/documentos/delete", new { idTurma = 12, Id = 1 }))["Ok"]);
            // Deleting document 1 leaves the other two rows, including the one from app 5.
            Assert.Equal(2, host.Scalar<int>("SELECT count(*) FROM DocumentoTurma"));
            // Id 0 in a delete and class 0 in a listing are both refused with Ok false.
            Assert.False((bool)TestHost.Json(host.Authenticated(HttpMethod.Post, "api/inovaralunos/alunos/documentos/delete", new { idTurma = 12, Id = 0 }))["Ok"]);
            Assert.False((bool)host.GetJson("api/inovaralunos/alunos/documentos/all/0/0/2")["Ok"]);
        }

        [Fact]
        public void MunicipalitySettingIsReadFromTheApplicationSettings()
        {
            // The route carries no app, and the reply is a bare boolean. It stays false until app
            // 3 has Municipio_DalroTec set to 'true'.
            Assert.False((bool)host.GetJson("api/inovaralunos/alunos/documentos/municipio"));
            host.Execute("INSERT INTO ConfiguracaoAplicacao (App, Nome, Valor) VALUES (3, 'Municipio_DalroTec', 'true')");
            Assert.True((bool)host.GetJson("api/inovaralunos/alunos/documentos/municipio"));
        }
    }
}
