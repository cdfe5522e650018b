/*
 * Integration tests for the school-year timetable grids. The constructor seeds two year rows for
 * school 1 (row 40 with App 2, row 41 with App 1), two named grids for 2024 with their periods,
 * school-level row 7, and period rows that a copy is expected to replace. GridsOfTheYear reads the
 * grids of a year back through the API. The copy test posts the Manhã grid to a school level and
 * two classes, then checks the stored periods directly with SQL.
 */
using System;
using System.Linq;
using System.Net.Http;
using Xunit;

namespace galnevex.API.Tests
{
    public class GrelhaLetivaTests : IDisposable
    {
        readonly TestHost host = new TestHost().WithTeacher();

        public GrelhaLetivaTests()
        {
            // Level row 7 starts with a 07:00 period, and class 100 starts with period 9 at 18:00.
            // The copy test expects only the Manhã start times 08:20 and 09:10 to remain
            // afterwards, so these rows show that the copy replaces periods rather than adding to
            // them.
            host.Execute(@"INSERT INTO AnoLectivo (Pk_AnoLectivo, Ano, Fk_Escola, App, Inicio, Termo) VALUES
                    (40, 2024, 1, 2, '2024-09-12', '2025-06-30'), (41, 2024, 1, 1, '2024-09-02', '2025-07-15');
                INSERT INTO Grelha (Id, AnoLectivo, Grelha, AutomatismoActivado, MinutosPorTempo) VALUES (1, 2024, 'Manhã', 1, 50), (2, 2024, 'Tarde', 0, 45);
                INSERT INTO GrelhaTempo (IdGrelha, Tempo, HoraInicio, HoraTermo) VALUES
                    (1, 1, '08:20', '09:10'), (1, 2, '09:10', '10:00'), (2, 1, '13:30', '14:15');
                INSERT INTO EscolaAgrupamentoNivelEnsino (Pk_EscolaAgrupamentoNivelEnsino, Fk_EscolaAgrupamento, Fk_NivelEnsino) VALUES (7, 3, 2);
                INSERT INTO AnoLectivoTempoLectivo (FK_AnoLectivo, Tempo, HoraInicio, HoraTermo, FK_EscolaAgrupamentoNivelEnsino) VALUES (40, 1, '07:00', '08:00', 7);
                INSERT INTO TempoLectivoTurma (IdAnoLetivo, IdTurma, Tempo, HoraInicio, HoraTermo) VALUES (40, 100, 9, '18:00', '19:00')");
        }

        public void Dispose() => host.Dispose();

        [Fact]
        public void GridsOfTheYear()
        {
            var grelhas = host.GetJson("api/inovaralunos/grelhaletiva/all/2024")["Value"];

            Assert.Equal(new[] { "Manhã", "Tarde" }, grelhas.Select(g => (string)g["Designacao"]));
            // Index 1 is Tarde, because the previous assertion fixes the order as Manhã then
            // Tarde; its 45 minutes come from the seeded row.
            Assert.Equal(45, (int)grelhas[1]["MinutosPorTempo"]);
            Assert.True((bool)grelhas[0]["AutomatismoAtivado"]);
            // A year with no grids and year 0 both answer with Ok false instead of an empty list.
            Assert.False((bool)host.GetJson("api/inovaralunos/grelhaletiva/all/2030")["Ok"]);
            Assert.False((bool)host.GetJson("api/inovaralunos/grelhaletiva/all/0")["Ok"]);
        }

        [Fact]
        public void CopyGivesTheGridTimesToTheSchoolLevelAndItsClasses()
        {
            // IdEscolaAgrupamento 3 with IdNivel 2 matches seeded level row 7, which the first SQL
            // check reads.
            var dados = new
            {
                AnoLetivo = 2024, IdEscolaAgrupamento = 3, IdNivel = 2, Grelha = "Manhã",
                Turmas = new object[] { new { IdTurma = 100, ModalidadeEnsino = 0 }, new { IdTurma = 200, ModalidadeEnsino = 1 } }
            };

            Assert.True((bool)TestHost.Json(host.Authenticated(HttpMethod.Post, "api/inovaralunos/grelhaletiva/copy", dados))["Ok"]);

            Assert.Equal("08:20,09:10", host.Scalar<string>("SELECT group_concat(HoraInicio) FROM (SELECT HoraInicio FROM AnoLectivoTempoLectivo WHERE FK_EscolaAgrupamentoNivelEnsino = 7 ORDER BY Tempo)"));
            // ModalidadeEnsino picks the year row: class 100 (modality 0) is expected under row
            // 40, which has App 2, and class 200 (modality 1) under row 41, which has App 1.
            Assert.Equal("40:08:20,40:09:10", host.Scalar<string>("SELECT group_concat(IdAnoLetivo || ':' || HoraInicio) FROM (SELECT * FROM TempoLectivoTurma WHERE IdTurma = 100 ORDER BY Tempo)"));
            Assert.Equal("41:08:20,41:09:10", host.Scalar<string>("SELECT group_concat(IdAnoLetivo || ':' || HoraInicio) FROM (SELECT * FROM TempoLectivoTurma WHERE IdTurma = 200 ORDER BY Tempo)"));
        }
    }
}
