/*
 * Exercises the shift endpoints end to end against a seeded database. The constructor loads one
 * class with a two-shift offer that holds a duplicate shift-2 row, plus three students whose roll
 * order differs from their names. Each test reads or posts through the host's HTTP helpers, then
 * checks the JSON reply or queries the tables directly.
 */
using System;
using System.Linq;
using System.Net.Http;
using Xunit;

namespace galnevex.API.Tests
{
    public class TurnosTests : IDisposable
    {
        /// <summary>
        /// xUnit builds a new instance per test, so inserts made in one test never reach another.
        /// </summary>
        readonly TestHost host = new TestHost().WithTeacher();

        public TurnosTests()
        {
            // Offer 80 allows two shifts but has two rows for shift 2 (802 and 803). Ana's line
            // points at the duplicate 803 and Rita's line has no shift, so both edge cases are
            // seeded. Offer 81 has a single shift.
            host.Execute(@"INSERT INTO Disciplina (Pk_Disciplina, NomeExtenso, NomeReduzido) VALUES (5, 'Físico-Química', 'FQ'), (6, 'Inglês', 'ING');
                INSERT INTO OfertaCurricular (Pk_OfertaCurricular, IdTurma, IdDisciplina, NumeroTurnos) VALUES (80, 12, 5, 2), (81, 12, 6, 1);
                INSERT INTO OfertaTurno (Id, IdTurma, AnoLetivo, IdDisciplina, Turno, IdOfertaCurricular) VALUES
                    (801, 12, 2024, 5, 1, 80), (802, 12, 2024, 5, 2, 80), (803, 12, 2024, 5, 2, 80);
                INSERT INTO Aluno (Pk_Aluno, Nome, Processo) VALUES (1, 'Zé', 30), (2, 'Ana', 10), (3, 'Rita', 20);
                INSERT INTO Matricula (Pk_Matricula, FK_Aluno, FK_Turma, NumeroOrdemTurma) VALUES (11, 1, 12, 1), (12, 2, 12, 3), (13, 3, 12, 2);
                INSERT INTO LinhaMatricula (Pk_LinhaMatricula, FK_Matricula, FK_OfertaCurricular, FK_OfertaTurno) VALUES (101, 11, 80, 801), (102, 12, 80, 803), (103, 13, 80, NULL)");
        }

        public void Dispose() => host.Dispose();

        [Fact]
        public void SplitDisciplinesAndTheirStudentsInOrder()
        {
            var disciplinas = host.GetJson("api/inovaralunos/turmas/turnos/disciplinas/12/2/2024")["Value"];
            // Only offer 80 is listed, with 2 in its third field; offer 81, with one shift, is
            // left out.
            Assert.Equal("FQ:80:2", string.Join(",", disciplinas.Select(d => $"{d["NomeReduzido"]}:{d["IdOfertaCurricular"]}:{d["Turno"]}")));
            Assert.Equal(2, (int)host.GetJson("api/inovaralunos/turmas/turnos/numMax/80"));

            var alunos = host.GetJson("api/inovaralunos/turmas/turnos/alunos/80/12/2")["Value"];
            // Default order follows NumeroOrdemTurma (Zé 1, Rita 2, Ana 3), not the name. Rita's
            // missing shift reads as 0, and Ana's duplicate row 803 still reports shift 2.
            Assert.Equal(new[] { "Zé:1", "Rita:0", "Ana:2" }, alunos.Select(a => (string)a["Nome"] + ":" + (int)a["NumeroTurno"]));

            // Alphabetical ordering for school 1 puts Ana first, and it is checked for both App
            // values 2 and 7.
            host.Execute("INSERT INTO Configuracao (Fk_Escola, OrdenarPautasAlfabeticamente, OrdemPautasAlfabetica) VALUES (1, 1, 1)");
            Assert.Equal("Ana", (string)host.GetJson("api/inovaralunos/turmas/turnos/alunos/80/12/2")["Value"][0]["Nome"]);
            Assert.Equal("Ana", (string)host.GetJson("api/inovaralunos/turmas/turnos/alunos/80/12/7")["Value"][0]["Nome"]);
        }

        [Fact]
        public void SavingPutsStudentsInShiftsWithinTheRangeAndDropsRepeatedShiftOffers()
        {
            // Both requested shifts, 5 and 0, fall outside the offer's range 1..2.
            var model = new
            {
                IdOfertaCurricular = 80, App = 2,
                Alunos = new[] { new { IdAluno = 1, IdLinhaMatricula = 101, NumeroTurno = 5 }, new { IdAluno = 3, IdLinhaMatricula = 103, NumeroTurno = 0 } }
            };

            Assert.True((bool)TestHost.Json(host.Authenticated(HttpMethod.Post, "api/inovaralunos/turmas/turnos/save", model))["Ok"]);

            // 5 is cut to 2 (802) and 0 is raised to 1 (801). Ana's line was not in the request,
            // yet it moves from duplicate 803 to 802.
            Assert.Equal("101:802,102:802,103:801", host.Scalar<string>("SELECT group_concat(Pk_LinhaMatricula || ':' || FK_OfertaTurno) FROM (SELECT * FROM LinhaMatricula ORDER BY 1)"));
            // The duplicate shift row itself is deleted.
            Assert.Equal(0, host.Scalar<int>("SELECT count(*) FROM OfertaTurno WHERE Id = 803"));
        }

        [Fact]
        public void ProfessionalSaveKeepsTheShiftAsSent()
        {
            // With App 7 the shift number is stored as sent, and 2 maps to row 802.
            var model = new { IdOfertaCurricular = 80, App = 7, Alunos = new[] { new { IdLinhaMatricula = 103, NumeroTurno = 2 } } };

            Assert.True((bool)TestHost.Json(host.Authenticated(HttpMethod.Post, "api/inovaralunos/turmas/turnos/save", model))["Ok"]);
            Assert.Equal(802, host.Scalar<int>("SELECT FK_OfertaTurno FROM LinhaMatricula WHERE Pk_LinhaMatricula = 103"));
            // An App 2 save with an empty student list answers Ok false.
            Assert.False((bool)TestHost.Json(host.Authenticated(HttpMethod.Post, "api/inovaralunos/turmas/turnos/save", new { IdOfertaCurricular = 80, App = 2, Alunos = new object[0] }))["Ok"]);
        }
    }
}
