/*
 * Exercises the teacher's assessment-calendar endpoints against a host seeded with teacher 3
 * linked to Mathematics for class 12 in school year 2024, plus one timetable slot for that class.
 * One test books a test date, finds it by month, by day and through the clash check, then removes
 * it and sees the month empty again. The other test reads the class timetable for a day, the
 * teacher's subjects for the class, and the list of months. Each test gets its own host, because
 * xUnit builds a new class instance per test and Dispose releases it.
 */
using System;
using System.Linq;
using System.Net.Http;
using Xunit;

namespace galnevex.API.Tests
{
    public class AgendaTests : IDisposable
    {
        readonly TestHost host = new TestHost().WithTeacher();

        public AgendaTests()
        {
            // Inglês (subject 6) is offered to class 12 but has no teacher link, which is why
            // temDisciplina answers false for it in the second test.
            host.Execute(@"INSERT INTO Professor (Pk_Professor, Fk_Utilizador, Nome) VALUES (3, 7, 'Ana');
                INSERT INTO Turma (Pk_Turma, Fk_Escola, NomeTurma, AnoLectivo) VALUES (12, 1, 'A', 2024);
                INSERT INTO AnoLectivo (Ano, Fk_Escola, App, Activo, Inicio, Termo) VALUES (2024, 1, 2, 1, '2024-09-12', '2025-06-30');
                INSERT INTO Disciplina (Pk_Disciplina, NomeExtenso) VALUES (5, 'Matemática'), (6, 'Inglês');
                INSERT INTO OfertaTurno (Id, IdTurma, AnoLetivo, IdDisciplina) VALUES (801, 12, 2024, 5), (811, 12, 2024, 6);
                INSERT INTO OfertaTurnoProfessor (IdOfertaTurno, IdProfessor) VALUES (801, 3);
                INSERT INTO HorarioTurma (IdTurma, Fk_OfertaTurno, Sala, DiaSemana, Tempo, HoraInicio, HoraTermo) VALUES (12, 801, 'A1', 2, 1, '08:20', '09:10')");
        }

        public void Dispose() => host.Dispose();

        [Fact]
        public void ATestDateIsBookedAndListed()
        {
            var marcacao = new { IdTurma = 12, IdProfessor = 3, IdDisciplina = 5, Disciplina = "Matemática", Descricao = "Teste de equações",
                Inicio = new DateTime(2024, 10, 15, 8, 20, 0), Fim = new DateTime(2024, 10, 15, 9, 10, 0) };
            Assert.True((bool)TestHost.Json(host.Authenticated(HttpMethod.Post, "api/inovaralunos/areadocente/avaliacoes/agenda/marcar", marcacao))["Ok"]);

            // Booked days for the month come back as day-month-year strings.
            Assert.Equal(new[] { "15-10-2024" }, host.GetJson("api/inovaralunos/areadocente/avaliacoes/agenda/marcacoes/12/2024/10")["Value"].Select(d => (string)d));
            var evento = host.GetJson("api/inovaralunos/areadocente/avaliacoes/agenda/eventos/12/2024-10-15")["Value"].Single();
            Assert.Equal("Teste de equações", (string)evento["Descricao"]);
            // With id 0, the 08:20 slot on that day reports a booking. With the booked event's own
            // id it reports none, so the check leaves that event out, as an edit of it would need.
            Assert.True((bool)host.GetJson("api/inovaralunos/areadocente/avaliacoes/agenda/existe/0/12/2024-10-15/08-20")["Value"]);
            Assert.False((bool)host.GetJson($"api/inovaralunos/areadocente/avaliacoes/agenda/existe/{evento["Id"]}/12/2024-10-15/08-20")["Value"]);

            Assert.True((bool)TestHost.Json(host.Authenticated(HttpMethod.Post, "api/inovaralunos/areadocente/avaliacoes/agenda/remover", (int)evento["Id"]))["Ok"]);
            Assert.Empty(host.GetJson("api/inovaralunos/areadocente/avaliacoes/agenda/marcacoes/12/2024/10")["Value"]);
        }

        [Fact]
        public void TimetableSubjectsAndMonthsOfTheYear()
        {
            // 15 October 2024 is a Tuesday, and the test expects it to match the slot seeded with
            // DiaSemana 2, whose description joins the subject and the room.
            var horario = host.GetJson("api/inovaralunos/areadocente/avaliacoes/agenda/horario/12/2024-10-15")["Value"].Single();
            Assert.Equal("Matemática (A1)", (string)horario["Descricao"]);
            Assert.Equal(3, (int)horario["IdProfessor"]);

            Assert.Equal("Matemática", (string)host.GetJson("api/inovaralunos/areadocente/avaliacoes/agenda/disciplinas/3/12")["Value"].Single()["Name"]);
            Assert.True((bool)host.GetJson("api/inovaralunos/areadocente/avaliacoes/agenda/temDisciplina/12/5/3")["Value"]);
            Assert.False((bool)host.GetJson("api/inovaralunos/areadocente/avaliacoes/agenda/temDisciplina/12/6/3")["Value"]);

            var meses = host.GetJson("api/inovaralunos/areadocente/avaliacoes/agenda/eb188/meses")["Value"];
            Assert.Equal(11, meses.Count());
            Assert.Equal("Setembro", (string)meses[1]["Name"]);
        }
    }
}
