/*
 * Checks the timetable-progress endpoints, which compare the tempos each curriculum module demands
 * with those recorded in lesson summaries, per discipline, per module, per teacher and as a
 * spreadsheet. The constructor seeds one class with two disciplines: discipline 5 has modules M1
 * (3 tempos) and M2 (2), and discipline 6 has P1 (1). Offer 500 of discipline 5 holds four
 * summaries written by two teachers. A trailing 0 or 1 in the routes switches between the basic
 * and the professional view, and the school flag CalculaContagemPelasHoras switches counting from
 * tempos to minutes.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using Xunit;

namespace galnevex.API.Tests
{
    public class CronogramaTests : IDisposable
    {
        readonly TestHost host = new TestHost().WithTeacher();

        public CronogramaTests()
        {
            // The summaries give M1 2+1+1 = 4 tempos and M2 1 tempo, with 100+50+50+50 = 250
            // minutes in all. Teacher 2 is marked as not teaching module 51, which is M2.
            host.Execute(@"INSERT INTO Escola (Pk_Escola, NomeImpressao, CodigoMISI) VALUES (1, 'Escola', 401234);
                INSERT INTO Professor (Pk_Professor, Nome) VALUES (1, 'Rui'), (2, 'Ana');
                INSERT INTO Disciplina (Pk_Disciplina, NomeExtenso) VALUES (5, 'Matemática'), (6, 'Português');
                INSERT INTO MatrizModulo (Id, IdDisciplina, Ordem, Codigo, Modulo, TemposCurriculares) VALUES
                    (50, 5, 1, 'M1', 'Funções', 3), (51, 5, 2, 'M2', 'Geometria', 2), (60, 6, 1, 'P1', 'Texto', 1);
                INSERT INTO OfertaTurno (Id, IdTurma, AnoLetivo, IdDisciplina, Turno, IdOfertaCurricular) VALUES
                    (500, 12, 2024, 5, 1, 70), (600, 12, 2024, 6, 1, 70);
                INSERT INTO OfertaTurnoProfessor (IdOfertaTurno, IdProfessor) VALUES (500, 1), (500, 2);
                INSERT INTO Sumario (IdOfertaTurno, IdMatrizModulo, IdProfessor, Data, Tempos, Minutos) VALUES
                    (500, 50, 1, '2024-09-16 00:00:00', 2, 100), (500, 50, 2, '2024-09-18 00:00:00', 1, 50),
                    (500, 50, 1, '2024-09-20 00:00:00', 1, 50), (500, 51, 1, '2024-09-23 00:00:00', 1, 50);
                INSERT INTO ModuloNaoLecionado (IdProfessor, IdOfertaTurno, IdMatrizModulo) VALUES (2, 500, 51)");
        }

        public void Dispose() => host.Dispose();

        [Fact]
        public void DisciplinesOfAClassCountTheTimesGivenPerModule()
        {
            var response = host.GetJson("api/inovaralunos/cronograma/disciplinas/12/2024/0")["Value"];

            Assert.False((bool)response["UsaHoras"]);
            var matematica = response["Disciplinas"].First(d => (string)d["Disciplina"] == "Matemática");
            Assert.Equal(500, (int)matematica["OfertaTurnoId"]);
            // Both teachers of the offer are joined by "; " in name order.
            Assert.Equal("Ana; Rui", (string)matematica["Professores"]);
            // Curricular tempos are 3+2 = 5 and given tempos are 4+1 = 5, yet one tempo is still
            // missing. M1's surplus tempo does not cover M2's shortfall of 2−1 = 1, so shortfalls
            // are counted module by module.
            Assert.Equal(new[] { 5.0, 5.0, 1.0 }, new[] { (double)matematica["TemposCurriculares"], (double)matematica["TemposDados"], (double)matematica["TemposFalta"] });
            Assert.Equal(new DateTime(2024, 9, 16), (DateTime)matematica["DataInicio"]);
            // DataTermo stays null because M2 has not yet reached its tempos.
            Assert.Null((DateTime?)matematica["DataTermo"]);
            Assert.Equal(1.0, (double)matematica["TemposQueFaltamNoHorario"]);

            var modulos = host.GetJson("api/inovaralunos/cronograma/modulos/12/5/0/1")["Value"];
            // M1 reaches its 3 tempos at the second summary (2 then 1), so that summary's day is
            // its end date. The later 1-tempo summary makes TemMaisTemposAposDataFim true.
            Assert.Equal(new DateTime(2024, 9, 18), (DateTime)modulos[0]["DataTermo"]);
            Assert.True((bool)modulos[0]["TemMaisTemposAposDataFim"]);
            Assert.Equal(1.0, (double)modulos[1]["TemposFalta"]);
        }

        [Fact]
        public void CountingByHoursUsesTheLessonMinutes()
        {
            host.Execute("UPDATE Escola SET CalculaContagemPelasHoras = 1");

            var response = host.GetJson("api/inovaralunos/cronograma/disciplinas/12/2024/0")["Value"];

            Assert.True((bool)response["UsaHoras"]);
            // With the flag set, given tempos become minutes over 60: 250/60, about 4.17, compared
            // to six decimals.
            Assert.Equal(250.0 / 60, (double)response["Disciplinas"].First(d => (int)d["DisciplinaId"] == 5)["TemposDados"], 6);
        }

        [Fact]
        public void SummaryModulesLeaveOutTheOnesTheTeacherDoesNotTeach()
        {
            // The basic view for teacher 2 on offer 500 lists only M1, since M2 is in
            // ModuloNaoLecionado for that teacher.
            var basico = host.GetJson("api/inovaralunos/cronograma/sumarios/modulos/12/5/0/1/500/2/2024/0")["Value"];
            Assert.Equal(new[] { "M1" }, basico.Select(m => (string)m["Codigo"]));

            var profissional = host.GetJson("api/inovaralunos/cronograma/sumarios/modulos/12/5/0/1/500/2/2024/1")["Value"];
            // The professional view counts only teacher 2's summaries, which are one 1-tempo
            // summary of M1 and none of M2. The module label is built as "(code) name".
            Assert.Equal(new[] { 1.0, 0.0 }, profissional.Select(m => (double)m["TemposDados"]));
            Assert.Equal("Ana", (string)profissional[0]["Docentes"]);
            Assert.Equal("(M1) Funções", (string)profissional[0]["Modulo"]);
        }

        [Fact]
        public void ProfessionalDisciplinesAreNumberedByShiftWithinTheirOffer()
        {
            var disciplinas = host.GetJson("api/inovaralunos/cronograma/disciplinas/12/2024/1")["Value"]["Disciplinas"];

            // Each entry reads discipline:shift:offer. Within curricular offer 70, discipline 5 is
            // numbered shift 1 and discipline 6 shift 2, and discipline 6 comes back with offer id
            // 0.
            Assert.Equal(new[] { "5:1:500", "6:2:0" }, disciplinas.Select(d => $"{d["DisciplinaId"]}:{d["Turno"]}:{d["OfertaTurnoId"]}"));
            Assert.Equal(70, (int)disciplinas[0]["OfertaCurricularId"]);
            Assert.Equal(2, disciplinas[0]["Modulos"].Count());
            Assert.Equal(new DateTime(2024, 9, 18), (DateTime)disciplinas[0]["Modulos"][0]["DataTermo"]);
        }

        [Fact]
        public void ExcelHasARowPerModule()
        {
            var response = host.Authenticated(HttpMethod.Get, "api/inovaralunos/cronograma/excel/12/2024");

            Assert.Equal(HttpStatusCode.OK, response.StatusCode);
            using (var workbook = new ClosedXML.Excel.XLWorkbook(new MemoryStream(response.Content.ReadAsByteArrayAsync().Result)))
            {
                var sheet = workbook.Worksheet("Cronograma");
                Assert.Equal("Disciplina", sheet.Cell(1, 1).GetString());
                // A header row plus one row for each of the three seeded modules gives a last used
                // row of 4. Column 10 holds the module name.
                Assert.Equal(4, sheet.LastRowUsed().RowNumber());
                Assert.Equal("Funções", sheet.Cell(2, 10).GetString());
            }
        }
    }
}
