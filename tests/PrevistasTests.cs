/*
 * Checks how planned-lesson counts are calculated, saved and read for a class. The counts come
 * from the weekly timetable in HorarioTurma, the school-year dates, the listed non-lesson days and
 * each class's evaluation dates stored as JSON in DadosExtraTurma. Class 12 is counted per subject
 * from its offers, while class 13's rows have offer 0 and are counted globally. The last test adds
 * a semester organisation and moments whose date ranges match the first period, so the counts come
 * out the same.
 */
using System;
using System.Linq;
using System.Net.Http;
using Xunit;

namespace galnevex.API.Tests
{
    public class PrevistasTests : IDisposable
    {
        readonly TestHost host = new TestHost().WithTeacher();

        /// <summary>
        /// Class 12 has Maths (offer 801) on weekdays 1 and 3 and English (811) on weekday 2. Class
        /// 13 has one three-hour block on weekdays 1 and 3 with no offer. Both classes share a
        /// first period from the 16th to the 29th with an intercalar date on the 22nd.
        /// </summary>
        public PrevistasTests()
        {
            // September 2024: the 16th is a Monday; the 18th has no lessons (DiaNaoLectivo).
            host.Execute(@"INSERT INTO Turma (Pk_Turma, Fk_Escola, NomeTurma, AnoLectivo, FK_NivelEnsino) VALUES (12, 1, 'A', 2024, 3), (13, 1, 'B', 2024, 1);
                INSERT INTO AnoLectivo (Ano, Fk_Escola, App, Inicio, Termo) VALUES (2024, 1, 2, '2024-09-16', '2025-06-30');
                INSERT INTO DiaNaoLectivo (AnoLetivo, Data) VALUES (2024, '2024-09-18 00:00:00');
                INSERT INTO Disciplina (Pk_Disciplina, NomeExtenso) VALUES (5, 'Matemática'), (6, 'Inglês');
                INSERT INTO OfertaTurno (Id, IdTurma, AnoLetivo, IdDisciplina, Turno) VALUES (801, 12, 2024, 5, 1), (811, 12, 2024, 6, 1);
                INSERT INTO HorarioTurma (IdTurma, Fk_OfertaTurno, DiaSemana, Tempo, HoraInicio, HoraTermo) VALUES
                    (12, 801, 1, 1, '08:20', '09:10'), (12, 801, 3, 1, '08:20', '09:10'), (12, 811, 2, 2, '09:10', '10:00'),
                    (13, 0, 1, 1, '09:00', '12:00'), (13, 0, 3, 1, '09:00', '12:00');
                INSERT INTO DadosExtraTurma (IdTurma, Tipo, Json) VALUES
                    (12, 'ConfigTurmaAvaliacao', '{""Inicio1P"":""2024-09-16"",""Intercalar1P"":""2024-09-22"",""Fim1P"":""2024-09-29""}'),
                    (13, 'ConfigTurmaAvaliacao', '{""Inicio1P"":""2024-09-16"",""Intercalar1P"":""2024-09-22"",""Fim1P"":""2024-09-29""}')");
        }

        public void Dispose() => host.Dispose();

        [Fact]
        public void PlannedLessonsPerSubjectAreCountedFromTheTimetableAndSchoolDays()
        {
            // Maths falls on the 16th, 23rd and 25th, since the 18th is not a lesson day, which
            // gives 3. Up to the 22nd only the 16th remains, so moment 4 gives 1. English falls on
            // Tuesdays 17 and 24, which gives 2.
            var calculo = TestHost.Json(host.Authenticated(HttpMethod.Post, "api/inovaralunos/turmas/previstas/calcular", new { IdTurma = 12, IdsMomentos = new[] { 1, 4 } }))["Value"];

            var matematica = calculo["DisciplinasSemestre"].Single(d => (int)d["IdOfertaTurno"] == 801)["Momentos"];
            Assert.Equal(3, (int)matematica.Single(m => (int)m["IdPeriodo"] == 1)["Numero"]);
            Assert.Equal(1, (int)matematica.Single(m => (int)m["IdPeriodo"] == 4)["Numero"]);
            var ingles = calculo["DisciplinasSemestre"].Single(d => (int)d["IdOfertaTurno"] == 811)["Momentos"];
            Assert.Equal(2, (int)ingles.Single(m => (int)m["IdPeriodo"] == 1)["Numero"]);

            // The calculated JSON is posted back unchanged as the per-subject plan.
            Assert.True((bool)TestHost.Json(host.Authenticated(HttpMethod.Post, "api/inovaralunos/turmas/previstas/save",
                new { IdTurma = 12, IsPrevistasGlobais = false, DisciplinasSemestre = calculo["DisciplinasSemestre"] }))["Ok"]);
            // The first-period figure is stored in the numPrevistas1P column.
            Assert.Equal(3, host.Scalar<int>("SELECT numPrevistas1P FROM PrevistaDisciplina WHERE IdOfertaTurno = 801"));

            var lidas = host.GetJson("api/inovaralunos/turmas/previstas/all/12")["Value"];
            Assert.False((bool)lidas["IsPrevistasGlobais"]);
            // Iguais reads true for a moment saved straight from the calculation.
            Assert.True((bool)lidas["DisciplinasSemestre"][0]["Momentos"].Single(m => (int)m["IdPeriodo"] == 1)["Iguais"]);
        }

        [Fact]
        public void FirstCycleClassesPlanDaysWithLessonsAndBulkCalculationLocksThem()
        {
            // For class 13 the same dates (16, 23 and 25) are counted as lesson days, one per day
            // despite each three-hour block. BloquearMomentos stores the moment as locked.
            Assert.True((bool)TestHost.Json(host.Authenticated(HttpMethod.Post, "api/inovaralunos/turmas/previstas/calcular/massa",
                new { IdsTurmas = new[] { 13 }, IdsMomentos = new[] { 1 }, BloquearMomentos = true }))["Ok"]);

            var lidas = host.GetJson("api/inovaralunos/turmas/previstas/all/13")["Value"];
            Assert.True((bool)lidas["IsPrevistasGlobais"]);
            var periodo1 = lidas["GlobalSemestre"]["Momentos"].Single(m => (int)m["IdPeriodo"] == 1);
            // The count is per day, not per block: three days each holding one three-hour block
            // give 3.
            Assert.Equal(3, (int)periodo1["Numero"]);
            Assert.True((bool)periodo1["Bloqueado"]);
        }

        [Fact]
        public void SemesterClassesPlanPerMoment()
        {
            // Semester 21 spans 16–29 and its intercalar 23 spans 16–22, so both match the
            // first-period dates. The class's JSON switches it to organisation 2.
            host.Execute(@"INSERT INTO Organizacao (Id, AnoLetivo, Designacao, Base, Tipo) VALUES (2, 2024, 'Semestres', 0, 1);
                INSERT INTO OrganizacaoPeriodo (Id, IdOrganizacao, IdOrganizacaoPeriodoBase, Designacao, DesignacaoCurta, Inicio, Fim, Intercalar) VALUES
                    (21, 2, 0, '1.º Semestre', '1S', '2024-09-16', '2024-09-29', 0), (23, 2, 21, 'Intercalar', 'I', '2024-09-16', '2024-09-22', 1);
                INSERT INTO DadosExtraTurma (IdTurma, Tipo, Json) VALUES (12, 'ConfigTurmaAvaliacaoSemestres', '{""UsaSemestres"":true,""IdOrganizacao"":2}')");

            var momentos = host.GetJson("api/inovaralunos/turmas/previstas/all/12")["Value"]["Momentos"];
            // The intercalar is listed first and described as "1.ª Intercalar" rather than by its
            // stored name.
            Assert.Equal(new[] { "1.ª Intercalar", "1.º Semestre" }, momentos.Select(m => (string)m["Descricao"]));

            var calculo = TestHost.Json(host.Authenticated(HttpMethod.Post, "api/inovaralunos/turmas/previstas/calcular", new { IdTurma = 12, IdsMomentos = new[] { 21, 23 } }))["Value"];
            var matematica = calculo["DisciplinasSemestre"].Single(d => (int)d["IdOfertaTurno"] == 801)["Momentos"];
            // The counts match the period-1 and moment-4 figures because the date ranges are the
            // same.
            Assert.Equal("21:3,23:1", string.Join(",", matematica.OrderBy(m => (int)m["IdPeriodo"]).Select(m => $"{m["IdPeriodo"]}:{m["Numero"]}")));
        }
    }
}
