/*
 * Checks the class endpoints for a teacher whose session user 7 is professor 3. The constructor
 * seeds four classes of school 1 with different directors, one of them professional, an offer of
 * class C taught by professor 3, three organizations with their periods, and semester settings for
 * class B. The tests then list classes, query semesters, the director and the active moment, read
 * lesson times, and save and read per-term observations.
 */
using System;
using System.Linq;
using System.Net.Http;
using Xunit;

namespace galnevex.API.Tests
{
    public class TurmasTests : IDisposable
    {
        readonly TestHost host = new TestHost().WithTeacher();

        public TurmasTests()
        {
            host.Execute(@"INSERT INTO Escola (Pk_Escola, NomeImpressao) VALUES (1, 'Escola do Vale');
                INSERT INTO Professor (Pk_Professor, Fk_Utilizador, Nome) VALUES (3, 7, 'Ana'), (4, 8, 'Rui');
                INSERT INTO Turma (Pk_Turma, Fk_Escola, NomeTurma, AnoLectivo, AnoEscolar, FK_DirectorTurma, ModalidadeEnsino) VALUES
                    (12, 1, 'A', 2024, '7.º', 3, 0), (13, 1, 'B', 2024, '7.º', 4, 0), (14, 1, 'P', 2024, '10.º', 3, 1), (15, 1, 'C', 2024, '8.º', 4, 0);
                INSERT INTO OfertaTurno (Id, IdTurma, AnoLetivo, IdDisciplina) VALUES (1, 15, 2024, 5);
                INSERT INTO OfertaTurnoProfessor (IdOfertaTurno, IdProfessor) VALUES (1, 3);
                INSERT INTO Organizacao (Id, AnoLetivo, Designacao, Base, Tipo) VALUES (1, 2024, 'Períodos', 1, 0), (2, 2024, 'Semestres', 0, 1), (3, 2024, 'Clássicos', 0, 3);
                INSERT INTO OrganizacaoPeriodo (Id, IdOrganizacao, Designacao, DesignacaoCurta, Inicio, Fim) VALUES
                    (4, 1, '1.º Período', '1P', '2024-09-12', '2024-12-17'), (5, 1, '2.º Período', '2P', '2025-01-03', '2025-04-04'),
                    (6, 1, '3.º Período', '3P', '2025-04-22', '2025-06-30'), (21, 2, '1.º Semestre', '1S', '2024-09-12', '2025-01-31'),
                    (22, 2, '2.º Semestre', '2S', '2025-02-03', '2025-06-30');
                INSERT INTO DadosExtraTurma (IdTurma, Tipo, Json) VALUES (13, 'ConfigTurmaAvaliacaoSemestres', '{""UsaSemestres"":true,""IdOrganizacao"":2}');");
        }

        public void Dispose() => host.Dispose();

        [Fact]
        public void ATeacherSeesTheClassesTheyDirectOrTeachWithTheirOrganization()
        {
            var turmas = host.GetJson("api/inovaralunos/turmas/all/2024")["Value"];

            // Professor 3 directs A and teaches C. B belongs to professor 4, and the professional
            // class P stays hidden while the school has no Configuracao row for its curricular
            // years. A's organization is the Tipo 3 one rather than the base.
            Assert.Equal(new[] { "A", "C" }, turmas.Select(t => (string)t["NomeTurma"]));
            Assert.Equal(3, (int)turmas[0]["IdOrganizacao"]);
            Assert.Equal("Escola do Vale", (string)turmas[0]["NomeEscola"]);
            // A year with no classes answers Ok false.
            Assert.False((bool)host.GetJson("api/inovaralunos/turmas/all/2030")["Ok"]);
        }

        [Fact]
        public void ProfessionalClassesAreListedWhenTheSchoolHasTheirCurricularYears()
        {
            // Adds the curricular-year setting and detaches professor 3 from the session user;
            // after this, every class is expected, with P first.
            host.Execute("INSERT INTO Configuracao (Fk_Escola, AnoCurricular123) VALUES (1, 1); UPDATE Professor SET Fk_Utilizador = 99 WHERE Pk_Professor = 3");

            var turmas = host.GetJson("api/inovaralunos/turmas/all/2024")["Value"];

            Assert.Equal(new[] { "P", "A", "B", "C" }, turmas.Select(t => (string)t["NomeTurma"]));
            // B's organization comes from its DadosExtraTurma settings.
            Assert.Equal(2, (int)turmas.Single(t => (string)t["NomeTurma"] == "B")["IdOrganizacao"]);
        }

        [Fact]
        public void SemestersDirectorAndActiveMoment()
        {
            // Only class 13 has semester settings, and only class 12 is directed by professor 3.
            Assert.True((bool)host.GetJson("api/inovaralunos/turmas/usasemestres/13/1"));
            Assert.False((bool)host.GetJson("api/inovaralunos/turmas/usasemestres/12/1"));
            Assert.True((bool)host.GetJson("api/inovaralunos/turmas/isDT/12"));
            Assert.False((bool)host.GetJson("api/inovaralunos/turmas/isDT/13"));

            var momento = host.GetJson("api/inovaralunos/turmas/momento/ativo/13/1")["Value"];
            Assert.True((bool)momento["IsSemestres"]);
            // The active moment depends on today's date, so either semester is accepted.
            Assert.Contains((int)momento["IdPeriodo"], new[] { 21, 22 });
        }

        [Fact]
        public void LessonTimesFromTheTimetableOrFromTheClassSettings()
        {
            // Tempo 2 has empty times and is expected to be dropped from the configured list.
            host.Execute(@"INSERT INTO TempoLectivoTurma (IdAnoLetivo, IdTurma, Tempo, HoraInicio, HoraTermo) VALUES (40, 12, 1, '08:20', '09:10'), (40, 12, 2, '', '');
                INSERT INTO HorarioTurma (IdTurma, DiaSemana, Tempo, HoraInicio, HoraTermo) VALUES (12, 2, 3, '10:20', '11:10'), (12, 3, 1, '08:20', '09:10')");

            var configurados = host.GetJson("api/inovaralunos/turmas/temposLetivos/byconfig/12/2024-10-08")["Value"];
            Assert.Equal(new[] { 0, 1 }, configurados.Select(t => (int)t["Tempo"]));
            // Tempo 0 is added in front and stands for the whole day.
            Assert.Equal("Todo o dia", (string)configurados[0]["HoraInicio"]);

            host.Execute(@"INSERT INTO DadosExtraTurma (IdTurma, Tipo, Json) VALUES (12, 'ConfigTurmaSumario', '{""SumarioRestritoAoHorario"":true}')");
            var horario = host.GetJson("api/inovaralunos/turmas/temposLetivos/byconfig/12/2024-10-08")["Value"];
            // Once the class restricts summaries to its timetable, times come from HorarioTurma
            // for the weekday of the route's date. That day matches the DiaSemana 2 row and not
            // the DiaSemana 3 one.
            Assert.Equal(new[] { 0, 3 }, horario.Select(t => (int)t["Tempo"]));
        }

        [Fact]
        public void ObservationsByTermAreSavedAndReadBack()
        {
            // Moments 1 to 3 here are term numbers, not OrganizacaoPeriodo ids, and they are read
            // back under the base organization's term names.
            var guardar = new[] { 1, 2, 3 }.Select(i => new { IdTurma = 12, IdMomento = i, AnoLetivo = 2024, Observacao = "obs " + i }).ToArray();

            Assert.True((bool)TestHost.Json(host.Authenticated(HttpMethod.Post, "api/inovaralunos/turmas/observacoes/save", guardar))["Ok"]);

            var lidas = host.GetJson("api/inovaralunos/turmas/observacoes/all/2024/12")["Value"];
            Assert.Equal(new[] { "1.º Período:obs 1", "2.º Período:obs 2", "3.º Período:obs 3" }, lidas.Select(o => (string)o["Momento"] + ":" + (string)o["Observacao"]));
            // A save with fewer observations than the base organization has terms is refused.
            Assert.False((bool)TestHost.Json(host.Authenticated(HttpMethod.Post, "api/inovaralunos/turmas/observacoes/save", guardar.Take(2)))["Ok"]);
        }

        [Fact]
        public void ObservationsBySemesterAreKeptPerMoment()
        {
            // Makes the semester organization the base, as in SchoolYearTests.
            host.Execute("UPDATE Organizacao SET Base = (Id = 2)");
            var guardar = new[] { new { IdTurma = 13, IdMomento = 22, AnoLetivo = 2024, Observacao = "segundo" } };

            Assert.True((bool)TestHost.Json(host.Authenticated(HttpMethod.Post, "api/inovaralunos/turmas/observacoes/save", guardar))["Ok"]);

            var lidas = host.GetJson("api/inovaralunos/turmas/observacoes/all/2024/13")["Value"];
            // The saved moment comes first, then the other semester with no text. The saved row
            // records the session's user name and IP joined by ' » '.
            Assert.Equal(new[] { "2.º Semestre:segundo", "1.º Semestre:" }, lidas.Select(o => (string)o["Momento"] + ":" + (string)o["Observacao"]));
            Assert.Equal("ana » 127.0.0.1", host.Scalar<string>("SELECT User FROM ObsTurmaMomento"));

            host.Execute("INSERT INTO ObsTurmaMomento (IdTurma, IdMomento, Observacao) VALUES (13, 99, 'de outro período')");
            // A row for a moment outside the organization is still returned, so the list grows to
            // three.
            Assert.Equal(3, host.GetJson("api/inovaralunos/turmas/observacoes/all/2024/13")["Value"].Count());
        }
    }
}
