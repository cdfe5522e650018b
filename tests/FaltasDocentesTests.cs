/*
 * Covers the teacher-absence endpoints: listing teachers, classes and a day's lessons, checking
 * summaries over a date range, and marking or removing absences one lesson at a time or over a
 * range. The seed gives teacher 3 two consecutive timetable slots in class 12, and the first slot
 * is already covered by summary 70. Extra sessions for user 8, added with AddSession as a teacher
 * or an administrator, are compared with the default teacher session to show which requests depend
 * on role or authorship.
 */
using System;
using System.Linq;
using System.Net;
using System.Net.Http;
using Xunit;

namespace galnevex.API.Tests
{
    public class FaltasDocentesTests : IDisposable
    {
        readonly TestHost host = new TestHost().WithTeacher();

        /// <summary>
        /// Teacher 3 maps to user 9 and teacher 4 to user 10, so neither is user 8, which the extra
        /// sessions use.
        /// </summary>
        public FaltasDocentesTests()
        {
            // 2024-10-08 is a Tuesday (DiaSemana 2); teacher 3 (Ana) has two lessons, the first summarised.
            host.Execute(@"INSERT INTO Professor (Pk_Professor, Fk_Utilizador, Nome) VALUES (3, 9, 'Ana'), (4, 10, 'Rui');
                INSERT INTO Turma (Pk_Turma, Fk_Escola, NomeTurma, AnoLectivo, AppItem) VALUES (12, 1, '7.º A', 2024, 2);
                INSERT INTO Disciplina (Pk_Disciplina, NomeExtenso) VALUES (5, 'Matemática');
                INSERT INTO OfertaTurno (Id, IdTurma, AnoLetivo, IdDisciplina) VALUES (801, 12, 2024, 5);
                INSERT INTO OfertaTurnoProfessor (IdOfertaTurno, IdProfessor) VALUES (801, 3);
                INSERT INTO HorarioTurma (Id, IdTurma, Fk_OfertaTurno, DiaSemana, Tempo, HoraInicio, HoraTermo) VALUES
                    (1, 12, 801, 2, 1, '08:20', '09:10'), (2, 12, 801, 2, 2, '09:10', '10:00');
                INSERT INTO Sumario (Id, IdOfertaTurno, IdProfessor, Data, Descricao) VALUES (70, 801, 3, '2024-10-08 08:20:00', 'Equações')");
        }

        public void Dispose() => host.Dispose();

        [Fact]
        public void TeachersLessonsOfADayWithTheirSummaries()
        {
            // Teachers come back sorted by name, and classes are filtered by year.
            Assert.Equal(new[] { "Ana", "Rui" }, host.GetJson("api/inovaralunos/faltas/docentes/getdocentes")["Value"].Select(d => (string)d["Name"]));
            Assert.Equal("7.º A", (string)host.GetJson("api/inovaralunos/faltas/docentes/getturmas/2024")["Value"].Single()["Name"]);

            var aulas = host.GetJson("api/inovaralunos/faltas/docentes/getfaltas/3/0/2024-10-08/2")["Value"];
            // Only the first slot has a summary, whose time equals that slot's start, so only that
            // slot is flagged AlreadyBusy.
            Assert.Equal(new[] { true, false }, aulas.Select(a => (bool)a["AlreadyBusy"]));
            Assert.Equal("Matemática - 7.º A", (string)aulas[0]["Subject"]);
            // Passing teacher 0 and class 12 lists the class's lessons instead, which are the same
            // two.
            Assert.Equal(2, host.GetJson("api/inovaralunos/faltas/docentes/getfaltas/0/12/2024-10-08/2")["Value"].Count());
        }

        [Fact]
        public void AnAbsenceOverDaysWithSummariesIsBlockedUnlessAdministrator()
        {
            var professor = host.GetJson("api/inovaralunos/faltas/docentes/verificarsumarios/3/2024-10-07/2024-10-09");
            Assert.True((bool)professor["TemSumario"]);
            // The teacher session is told there are summaries and gets Ok false, while the
            // administrator session below gets Ok true.
            Assert.False((bool)professor["Ok"]);

            host.AddSession("A1", "RA", "[\"Administrador\"]", userId: 8);
            var admin = TestHost.Json(host.Get("api/inovaralunos/faltas/docentes/verificarsumarios/3/2024-10-07/2024-10-09", "A1", "Administrador"));
            Assert.True((bool)admin["Ok"]);
            // Each entry in the message reads day-month-year, then subject and class.
            Assert.Contains("08-10-2024 Matemática - 7.º A", (string)admin["Message"]);

            Assert.False((bool)host.GetJson("api/inovaralunos/faltas/docentes/verificarsumarios/3/2024-10-10/2024-10-11")["TemSumario"]);
            // Teacher id 0 yields 204 with no body.
            Assert.Equal(HttpStatusCode.NoContent, host.Authenticated(HttpMethod.Get, "api/inovaralunos/faltas/docentes/verificarsumarios/0/2024-10-10/2024-10-11").StatusCode);
        }

        [Fact]
        public void AnAbsenceIsMarkedOnALessonAndOnlyItsAuthorRemovesIt()
        {
            // The second, unsummarised lesson is taken as returned and sent back as the Falta.
            var aula = host.GetJson("api/inovaralunos/faltas/docentes/getfaltas/3/0/2024-10-08/2")["Value"][1];

            var marcada = TestHost.Json(host.Authenticated(HttpMethod.Post, "api/inovaralunos/faltas/docentes/marcarfalta", new { Falta = aula, IdProfessor = 3, AnoLetivo = 2024 }));
            Assert.True((bool)marcada["Ok"]);
            Assert.NotEqual(0, (int)marcada["Falta"]["Absence"]["Id"]);

            host.AddSession("T2", "R2", "[\"Docente\"]", userId: 8);
            var corpo = new StringContent(Newtonsoft.Json.JsonConvert.SerializeObject(new { Falta = marcada["Falta"], IdProfessor = 3 }), System.Text.Encoding.UTF8, "application/json");
            // Posting an existing absence back to marcarfalta removes it. For user 8, who did not
            // mark this absence, the reply is this message instead.
            Assert.Equal("Só o supervisor pode remover esta falta.", (string)TestHost.Json(host.Send(HttpMethod.Post, "api/inovaralunos/faltas/docentes/marcarfalta", "T2", "Docente", content: corpo))["Message"]);

            Assert.True((bool)TestHost.Json(host.Authenticated(HttpMethod.Post, "api/inovaralunos/faltas/docentes/marcarfalta", new { Falta = marcada["Falta"], IdProfessor = 3 }))["Ok"]);
            // The session that marked the absence can remove it, which leaves no FaltaProfessor
            // rows.
            Assert.Equal(0, host.Scalar<int>("SELECT count(*) FROM FaltaProfessor"));
        }

        [Fact]
        public void AbsenceOverARangeMarksEveryLessonAndCanRemoveTheSummaries()
        {
            var pedido = new { IdProfessor = 3, DataInicio = new DateTime(2024, 10, 7), DataFim = new DateTime(2024, 10, 8), RemoverSumarios = true };
            var resultado = TestHost.Json(host.Authenticated(HttpMethod.Post, "api/inovaralunos/faltas/docentes/marcarfaltas", pedido));

            Assert.True((bool)resultado["Ok"]);
            // The range covers a Monday with no slots and the Tuesday with two, so two absences
            // are created. The teacher session leaves the summary in place, but one LogHistorico
            // row is written.
            Assert.Equal(2, host.Scalar<int>("SELECT count(*) FROM FaltaProfessor WHERE IdProfessor = 3"));
            Assert.Equal(1, host.Scalar<int>("SELECT count(*) FROM Sumario"));
            Assert.Equal(1, host.Scalar<int>("SELECT count(*) FROM LogHistorico"));

            // Only an administrator's request removes the summaries.
            host.AddSession("A1", "RA", "[\"Administrador\"]", userId: 8);
            var corpo = new StringContent(Newtonsoft.Json.JsonConvert.SerializeObject(pedido), System.Text.Encoding.UTF8, "application/json");
            // Repeating the same range as administrator still answers Ok, and this time the
            // summary is deleted.
            Assert.True((bool)TestHost.Json(host.Send(HttpMethod.Post, "api/inovaralunos/faltas/docentes/marcarfaltas", "A1", "Administrador", content: corpo))["Ok"]);
            Assert.Equal(0, host.Scalar<int>("SELECT count(*) FROM Sumario"));
        }
    }
}
