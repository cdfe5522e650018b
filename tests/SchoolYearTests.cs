/*
 * Checks the school-year endpoints against one fixture that the constructor writes before every
 * test. The fixture holds two years of school 1 for app 2, the current year also for app 1 with a
 * different span, one non-school day, and three organizations, the first being the base, with
 * their periods. The tests read year limits, a school's years, whether a day is a school day, and
 * the terms of the base organization or of a chosen one.
 */
using System;
using System.Linq;
using System.Net;
using System.Net.Http;
using Xunit;

namespace galnevex.API.Tests
{
    public class SchoolYearTests : IDisposable
    {
        readonly TestHost host = new TestHost().WithTeacher();

        public SchoolYearTests()
        {
            host.Execute(@"INSERT INTO Turma (Pk_Turma, Fk_Escola) VALUES (12, 1);
                INSERT INTO AnoLectivo (Ano, Fk_Escola, App, AnoLectivoX, Activo, Inicio, Termo) VALUES
                    (2023, 1, 2, '2023/2024', 0, '2023-09-11 00:00:00', '2024-06-28 00:00:00'),
                    (2024, 1, 2, '2024/2025', 1, '2024-09-12 00:00:00', '2025-06-30 00:00:00'),
                    (2024, 1, 1, '2024/2025', 1, '2024-09-02 00:00:00', '2025-07-15 00:00:00');
                INSERT INTO DiaNaoLectivo (AnoLetivo, Data) VALUES (2024, '2024-10-07 00:00:00');
                INSERT INTO Organizacao (Id, AnoLetivo, Designacao, Base, Tipo, Disponivel) VALUES
                    (1, 2024, 'Períodos', 1, 0, 1), (2, 2024, 'Semestres', 0, 1, 1), (3, 2024, 'Antiga', 0, 2, 0);
                INSERT INTO OrganizacaoPeriodo (Id, IdOrganizacao, Designacao, DesignacaoCurta, DesignacaoExtensaIntercalarCurta, Inicio, Fim, Intercalar, PeriodoClassico) VALUES
                    (10, 1, '1.º Período', '1P', NULL, '2024-09-12 00:00:00', '2024-12-17 00:00:00', 0, 1),
                    (11, 1, '2.º Período', '2P', NULL, '2025-01-03 00:00:00', '2025-04-04 00:00:00', 0, 2),
                    (12, 1, 'Intercalar', 'I1', 'Int. 1P', '2024-10-28 00:00:00', '2024-10-31 00:00:00', 1, 1),
                    (20, 2, '1.º Semestre', '1S', NULL, '2024-09-12 00:00:00', '2025-01-31 00:00:00', 0, 0);
                INSERT INTO AtividadeExtraPercursoPeriodo (IdPeriodo, MinAtividades, MaxAtividades) VALUES (11, 2, 4);");
        }

        public void Dispose() => host.Dispose();

        [Fact]
        public void YearLimitsAndYearsOfASchool()
        {
            // Class 12 belongs to school 1, so the app 1 row is picked and its earlier start is
            // returned. An unknown class gives a zero year instead of a failure.
            var limites = host.GetJson("api/inovaralunos/anoletivo/anoletivo/limites/2024/12/1")["Value"];
            Assert.Equal(new DateTime(2024, 9, 2), (DateTime)limites["Inicio"]);
            Assert.Equal(0, (int)host.GetJson("api/inovaralunos/anoletivo/anoletivo/limites/2024/99/1")["Value"]["AnoLectivo"]);

            var anos = host.GetJson("api/inovaralunos/anoletivo/porescola/1")["Value"];
            // There are two 2024 rows, one per app, yet each year is listed once, newest first,
            // with its name taken from AnoLectivoX.
            Assert.Equal(new[] { 2024, 2023 }, anos.Select(a => (int)a["Id"]));
            Assert.Equal("2024/2025", (string)anos[0]["Name"]);
        }

        [Theory]
        [InlineData("2024-10-08", 2, true)]
        [InlineData("2024-10-07", 2, false)]
        [InlineData("2024-10-12", 2, false)]
        [InlineData("2024-09-05", 2, false)]
        [InlineData("2024-09-05", 1, true)]
        public void DayIsWithinTheSchoolDaysOfTheCalendar(string dia, int app, bool lectivo)
        {
            Assert.Equal(lectivo, (bool)host.GetJson($"api/inovaralunos/anoletivo/limites/validadia/2024/{dia}/{app}")["Value"]);
        }

        [Fact]
        public void TermsOfTheBaseOrganizationWithTheirActivityLimits()
        {
            var periodos = host.GetJson("api/inovaralunos/periodosletivos/2024")["Value"];

            // Periods come in start order, so the interim one sits between the first and second
            // terms. The first term has no activity-limits row and is expected to default to 1 and
            // 2, while the second reads 2 and 4 from AtividadeExtraPercursoPeriodo.
            Assert.Equal(new[] { 10, 12, 11 }, periodos.Select(p => (int)p["IdPeriodo"]));
            Assert.False((bool)periodos[0]["IsSemestres"]);
            Assert.Equal(new[] { 1, 2 }, new[] { (int)periodos[0]["MinAtividades"], (int)periodos[0]["MaxAtividades"] });
            Assert.Equal(new[] { 2, 4 }, new[] { (int)periodos[2]["MinAtividades"], (int)periodos[2]["MaxAtividades"] });

            var nancy = TestHost.Json(host.Nancy("GET", "/api/inovaralunos/periodosletivos/2024", "T1"))["Value"];
            Assert.Equal(3, nancy.Count());
        }

        [Fact]
        public void SemestersWhenTheBaseOrganizationIsSemestral()
        {
            // In SQLite the comparison yields 1 or 0, so only organization 2, of Tipo 1, becomes
            // the base.
            host.Execute("UPDATE Organizacao SET Base = (Id = 2)");

            var periodos = host.GetJson("api/inovaralunos/periodosletivos/2024")["Value"];

            Assert.Equal(20, (int)periodos.Single()["IdPeriodo"]);
            Assert.True((bool)periodos.Single()["IsSemestres"]);
        }

        [Fact]
        public void AvailableOrganizationsAndThePeriodsOfOne()
        {
            var organizacoes = host.GetJson("api/inovaralunos/periodosletivos/organizacoes/2024")["Value"];
            // Organization 3 is marked unavailable and is left out.
            Assert.Equal(new[] { 1, 2 }, organizacoes.Select(o => (int)o["Id"]));
            Assert.Equal(1, (int)organizacoes[1]["Tipo"]);

            var periodos = host.GetJson("api/inovaralunos/periodosletivos/byOrganizacao/1")["Value"];
            var intercalar = periodos.Single(p => (bool)p["Intercalar"]);
            // For an interim period, both the short name and the description are expected to come
            // from DesignacaoExtensaIntercalarCurta.
            Assert.Equal("Int. 1P", (string)intercalar["Abreviatura"]);
            Assert.Equal("Int. 1P", (string)intercalar["Descricao"]);
        }
    }
}
