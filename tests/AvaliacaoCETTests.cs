/*
 * Checks the EFA/CET evaluation routes against a CET class that the constructor seeds. Class 30
 * has two areas with one module each: module 10 is taught by teacher 3 and module 11 by teacher 4.
 * There are two students: Zé is enrolled in both modules and Ana only in the first. The single
 * test reads areas, units and evaluations, saves a descriptive evaluation and a course-end date,
 * and reads the global results back.
 */
using System;
using System.Linq;
using System.Net.Http;
using Xunit;

namespace galnevex.API.Tests
{
    public class AvaliacaoCETTests : IDisposable
    {
        readonly TestHost host = new TestHost().WithTeacher();

        public AvaliacaoCETTests()
        {
            host.Execute(@"INSERT INTO EFATurma (Id, Nome, IdCursoProprio) VALUES (30, 'CET Redes', 4);
                INSERT INTO EFAArea (Id, IdCurso, Codigo, Descricao) VALUES (1, 4, 'A1', 'Redes'), (2, 4, 'A2', 'Programação');
                INSERT INTO EFAModuloCurso (Id, IdArea, Codigo, Descricao) VALUES (10, 1, 'M1', 'Cablagem'), (11, 2, 'M2', 'Python');
                INSERT INTO EFAModuloTurma (Id, IdTurma, IdModuloCurso, IdProfessor) VALUES (100, 30, 10, 3), (101, 30, 11, 4);
                INSERT INTO Aluno (Pk_Aluno, Nome) VALUES (1, 'Zé'), (2, 'Ana');
                INSERT INTO EFAMatricula (Id, IdTurma, IdAluno) VALUES (50, 30, 1), (51, 30, 2);
                INSERT INTO EFALinhaMatricula (Id, IdMatricula, IdModuloTurma) VALUES (500, 50, 100), (501, 51, 100), (502, 50, 101)");
        }

        public void Dispose() => host.Dispose();

        [Fact]
        public void ATeachersAreasUnitsAndTheCertificationOfAUnit()
        {
            // Teacher 3 teaches only module-turma 100, whose module 10 lies in area 1, so only
            // Redes is listed; teacher 0 gets both areas.
            Assert.Equal(new[] { "Redes" }, host.GetJson("api/inovaralunos/efa/avaliacao/areas/30/3")["Value"].Select(a => (string)a["Descricao"]));
            Assert.Equal(2, host.GetJson("api/inovaralunos/efa/avaliacao/areas/30/0")["Value"].Count());
            // A unit's description joins its code and text with a dash.
            Assert.Equal("M1 - Cablagem", (string)host.GetJson("api/inovaralunos/efa/avaliacao/unidades/1/30")["Value"].Single()["Descricao"]);

            var avaliacoes = host.GetJson("api/inovaralunos/efa/avaliacao/avaliacoes/100")["Value"];
            // Only the two enrolments with a line on module-turma 100 appear, sorted by name, so
            // Ana comes before Zé.
            Assert.Equal(new[] { "Ana", "Zé" }, avaliacoes.Select(a => (string)a["Nome"]));

            var guardar = new[] { new { Pk_LinhaMatricula = 500, Data = new DateTime(2025, 1, 20), AvaliacaoDescritiva = "Concluiu com distinção" } };
            Assert.True((bool)TestHost.Json(host.Authenticated(HttpMethod.Post, "api/inovaralunos/efa/avaliacao/save", guardar))["Ok"]);
            Assert.Equal("Concluiu com distinção", (string)host.GetJson("api/inovaralunos/efa/avaliacao/avaliacoes/100")["Value"][1]["AvaliacaoDescritiva"]);

            var finais = new[] { new { IdMatricula = 50, dataFinalizacaoCurso = new DateTime(2025, 7, 1) } };
            Assert.True((bool)TestHost.Json(host.Authenticated(HttpMethod.Post, "api/inovaralunos/efa/avaliacao/datasfinais/save", finais))["Ok"]);
            var globais = host.GetJson("api/inovaralunos/efa/avaliacao/avaliacoesglobais/30")["Value"];
            Assert.Equal(new DateTime(2025, 7, 1), (DateTime)globais.Single(g => (int)g["IdMatricula"] == 50)["dataFinalizacaoCurso"]);
            Assert.Equal("1/2,0/1", string.Join(",", globais.OrderBy(g => (int)g["IdMatricula"]).Select(g => $"{g["ModulosCertificados"]}/{g["Modulos"]}")));
        }
    }
}
