/*
 * Integration tests for marking student absences. The constructor seeds class 12 of 2024 with
 * Maths and English shifts, and teacher 3 is linked only to Maths shift 801. Of the two students,
 * Ana's enrolment was annulled on 2024-10-01. It also seeds class periods, a timetable with
 * Tuesday and Wednesday slots, and two absence types, of which only Material may be marked with
 * others. Tests read the subjects and periods available, save through the save route, and read
 * back through the API or by SQL on FaltaAluno. The last route segment is the App value; App 2 and
 * App 1 use different save bodies.
 */
using System;
using System.Linq;
using System.Net.Http;
using Xunit;

namespace galnevex.API.Tests
{
    public class MarcacaoFaltasTests : IDisposable
    {
        readonly TestHost host = new TestHost().WithTeacher();

        public MarcacaoFaltasTests()
        {
            // 2024-10-08 is a Tuesday (DiaSemana 2).
            host.Execute(@"INSERT INTO Professor (Pk_Professor, Fk_Utilizador, Nome) VALUES (3, 7, 'Ana');
                INSERT INTO Turma (Pk_Turma, Fk_Escola, NomeTurma, AnoLectivo, FK_NivelEnsino, FK_DirectorTurma) VALUES (12, 1, 'A', 2024, 3, 0);
                INSERT INTO AnoLectivo (Pk_AnoLectivo, Ano, Fk_Escola, App, Inicio, Termo) VALUES (40, 2024, 1, 2, '2024-09-12', '2025-06-30');
                INSERT INTO Disciplina (Pk_Disciplina, NomeExtenso) VALUES (5, 'Matemática'), (6, 'Inglês');
                INSERT INTO OfertaCurricular (Pk_OfertaCurricular, IdTurma, IdDisciplina, NumeroTurnos) VALUES (80, 12, 5, 1), (81, 12, 6, 1);
                INSERT INTO OfertaTurno (Id, IdTurma, AnoLetivo, IdDisciplina, Turno, IdOfertaCurricular) VALUES (801, 12, 2024, 5, 1, 80), (811, 12, 2024, 6, 1, 81);
                INSERT INTO OfertaTurnoProfessor (IdOfertaTurno, IdProfessor) VALUES (801, 3);
                INSERT INTO Aluno (Pk_Aluno, Nome, Processo) VALUES (1, 'Zé', 30), (2, 'Ana', 10);
                INSERT INTO Matricula (Pk_Matricula, FK_Aluno, FK_Turma, NumeroOrdemTurma, DataAnulacao) VALUES (11, 1, 12, 1, NULL), (12, 2, 12, 2, '2024-10-01');
                INSERT INTO LinhaMatricula (Pk_LinhaMatricula, FK_Matricula, FK_OfertaCurricular, FK_OfertaTurno) VALUES
                    (101, 11, 80, 801), (102, 12, 80, 801), (103, 11, 81, 811);
                INSERT INTO TempoLectivoTurma (IdAnoLetivo, IdTurma, Tempo, HoraInicio, HoraTermo) VALUES (40, 12, 1, '08:20', '09:10'), (40, 12, 2, '09:10', '10:00');
                INSERT INTO HorarioTurma (IdTurma, Fk_OfertaTurno, DiaSemana, Tempo, HoraInicio, HoraTermo) VALUES
                    (12, 801, 2, 2, '09:10', '10:00'), (12, 811, 2, 3, '10:20', '11:10'), (12, 801, 3, 1, '08:20', '09:10');
                INSERT INTO TipoFalta (Id, Descricao, PodeMarcarComOutras) VALUES (1, 'Presença', 0), (2, 'Material', 1)");
        }

        public void Dispose() => host.Dispose();

        [Fact]
        public void ATeacherMarksAnAbsenceAndReadsItBack()
        {
            // Only shift 801 is listed, the single shift linked to teacher 3.
            var disciplinas = host.GetJson("api/inovaralunos/turmas/marcacaofaltas/disciplinas/12/2")["Value"];
            Assert.Equal(new[] { 801 }, disciplinas.Select(d => (int)d["IdOfertaTurno"]));

            // Without a timetable restriction, both class periods are offered for the day.
            var tempos = host.GetJson("api/inovaralunos/turmas/marcacaofaltas/tempos/12/5/801/2024-10-08/2")["Value"];
            Assert.Equal(new[] { "08:20", "09:10" }, tempos.Select(t => (string)t["HoraInicio"]));

            var guardar = new
            {
                App = 2, Data = new DateTime(2024, 10, 8), IdTurma = 12,
                Disciplina = new { IdDisciplina = 5, IdOfertaTurno = 801 },
                Tempos = new[] { new { IdOfertaTurno = 801, HoraInicio = "09:10", HoraTermo = "10:00" } },
                Faltas = new[] { new { IdAluno = 1, IdMatricula = 11, IdLinhaMatricula = 101, Faltas = new[] { new { IdTipoFalta = 1, Marcada = true } } } }
            };
            Assert.True((bool)TestHost.Json(host.Authenticated(HttpMethod.Post, "api/inovaralunos/turmas/marcacaofaltas/save", guardar))["Ok"]);

            // Zé's saved Presença comes back. Ana cannot be marked, since her enrolment was
            // annulled before 2024-10-08.
            var alunos = host.GetJson("api/inovaralunos/turmas/marcacaofaltas/faltas/12/5/801/0/0/2024/2024-10-08T09-10/2024-10-08/0/10-00/0/2")["Value"];
            var ze = alunos.Single(a => (string)a["NomeAluno"] == "Zé");
            Assert.Equal(1, (int)ze["Faltas"].Single()["IdTipoFalta"]);
            Assert.True((bool)ze["PodeMarcar"]);
            Assert.False((bool)alunos.Single(a => (string)a["NomeAluno"] == "Ana")["PodeMarcar"]);
        }

        [Fact]
        public void UntickingDeletesTheStoredAbsence()
        {
            const string Guardadas = "INSERT INTO FaltaAluno (Id_LinhaMatricula, Data, HoraInicio, Id_TipoFalta) VALUES (101, '2024-10-08 00:00:00', '08:20', 1), (101, '2024-10-08 00:00:00', '09:10', 1)";
            // Builds a save for both periods of shift 801 with the given subject id and absence
            // flags for Zé.
            object Guardar(int idDisciplina, params object[] faltas) => new
            {
                App = 2, Data = new DateTime(2024, 10, 8), IdTurma = 12,
                Disciplina = new { IdDisciplina = idDisciplina, IdOfertaTurno = 801 },
                Tempos = new[] { new { IdOfertaTurno = 801, HoraInicio = "08:20", HoraTermo = "09:10" }, new { IdOfertaTurno = 801, HoraInicio = "09:10", HoraTermo = "10:00" } },
                Faltas = new[] { new { IdAluno = 1, IdMatricula = 11, IdLinhaMatricula = 101, Faltas = faltas } }
            };

            host.Execute(Guardadas);
            Assert.True((bool)TestHost.Json(host.Authenticated(HttpMethod.Post, "api/inovaralunos/turmas/marcacaofaltas/save", Guardar(5, new { IdTipoFalta = 1, Marcada = false })))["Ok"]);
            // Unticking Presença for subject 5 deletes the stored rows of both periods.
            Assert.Equal(0, host.Scalar<int>("SELECT count(*) FROM FaltaAluno"));

            // All subjects: the unticked absence goes in every period, the ticked one is written in each.
            host.Execute(Guardadas);
            Assert.True((bool)TestHost.Json(host.Authenticated(HttpMethod.Post, "api/inovaralunos/turmas/marcacaofaltas/save",
                Guardar(0, new { IdTipoFalta = 1, Marcada = false }, new { IdTipoFalta = 2, Marcada = true })))["Ok"]);
            // Presença is gone from both periods, and one Material row is written per period.
            Assert.Equal("08:20:2,09:10:2", host.Scalar<string>("SELECT group_concat(HoraInicio || ':' || Id_TipoFalta) FROM (SELECT * FROM FaltaAluno ORDER BY HoraInicio)"));
        }

        [Fact]
        public void TimesFollowTheTimetableWhenTheClassIsRestrictedToIt()
        {
            // Turns on SumarioRestritoAoHorario for class 12, so periods follow the timetable.
            host.Execute(@"INSERT INTO DadosExtraTurma (IdTurma, Tipo, Json) VALUES (12, 'ConfigTurmaSumario', '{""SumarioRestritoAoHorario"":true}')");

            var disciplinas = host.GetJson("api/inovaralunos/turmas/marcacaofaltas/disciplinas/12/2")["Value"];
            // With the restriction, the subject list ends with an entry whose IdDisciplina is 0.
            Assert.Equal(0, (int)disciplinas.Last()["IdDisciplina"]);

            var tempos = host.GetJson("api/inovaralunos/turmas/marcacaofaltas/tempos/12/5/801/2024-10-08/2")["Value"];
            // Only period 2 is offered, the Tuesday timetable slot of shift 801.
            Assert.Equal(new[] { 2 }, tempos.Select(t => (int)t["Tempo"]));
            var diaTodo = host.GetJson("api/inovaralunos/turmas/marcacaofaltas/tempos/12/0/0/2024-10-08/2")["Value"];
            // For subject 0 and shift 0, the whole day is expected to give only period 2 of shift
            // 801.
            Assert.Equal(new[] { "2:801" }, diaTodo.Select(t => $"{t["Tempo"]}:{t["IdOfertaTurno"]}"));
        }

        [Fact]
        public void ProfessionalAbsencesAreFlagsPerLessonTime()
        {
            // Making teacher 3 class director changes which subjects the App 1 list returns.
            host.Execute("UPDATE Turma SET FK_DirectorTurma = 3");
            var disciplinas = host.GetJson("api/inovaralunos/turmas/marcacaofaltas/disciplinas/12/1")["Value"];
            // Besides Maths, the director now also gets English and one more entry, in this order.
            Assert.Equal(new[] { 6, 5, -9 }, disciplinas.Select(d => (int)d["IdDisciplina"]));

            var tempos = host.GetJson("api/inovaralunos/turmas/marcacaofaltas/tempos/12/5/801/2024-10-08/1")["Value"];
            var tempo = tempos.Single();
            // Under App 1 the period is tied to year row 40, and its IdTempoLectivoTurma is used
            // to save and read.
            Assert.Equal(40, (int)tempo["IdAnoLetivo"]);

            // The App 1 body names the period by IdTempoLectivoTurma and year row, not by shift.
            // Two absence types are ticked together.
            var guardar = new
            {
                App = 1, Data = new DateTime(2024, 10, 8), IdTurma = 12,
                Disciplina = new { IdDisciplina = 5, IdOfertaTurno = 801 },
                Tempos = new[] { new { IdTempoLectivoTurma = (int)tempo["IdTempoLectivoTurma"], IdAnoLetivo = 40, HoraInicio = "09:10", HoraTermo = "10:00" } },
                Faltas = new[] { new { IdAluno = 1, IdLinhaMatricula = 101, IdLinhaMatriculaFalta = 0, Faltas = new[] { new { IdTipoFalta = 2, Marcada = true }, new { IdTipoFalta = 5, Marcada = true } } } }
            };
            Assert.True((bool)TestHost.Json(host.Authenticated(HttpMethod.Post, "api/inovaralunos/turmas/marcacaofaltas/save", guardar))["Ok"]);

            var alunos = host.GetJson($"api/inovaralunos/turmas/marcacaofaltas/faltas/12/5/801/0/0/2024/09:10/2024-10-08/{tempo["IdTempoLectivoTurma"]}/10:00/0/1")["Value"];
            // Both ticked types are read back for the same period, in the order 2 then 5.
            Assert.Equal(new[] { 2, 5 }, alunos.Single(a => (int)a["IdAluno"] == 1)["Faltas"].Select(f => (int)f["IdTipoFalta"]));
        }
    }
}
