/*
 * Tests the AGSE endpoints: weekly maps rebuilt from a class timetable, their events and extra
 * hours, manual map edits, the mapping of subjects to recruitment groups with the staffing needs
 * computed from it, and exports. The seed gives class 7A of 2025 two 50-minute Mathematics slots
 * taught by teacher 4 (group 500) and one Portuguese slot with no teacher linked. Three of the
 * four tests call Recriar to rebuild the week of 8 October 2025, and their later reads depend on
 * that map.
 */
using System;
using System.Linq;
using System.Net.Http;
using Newtonsoft.Json.Linq;
using Xunit;

namespace galnevex.API.Tests
{
    public class AgseTests : IDisposable
    {
        readonly TestHost host = new TestHost().WithTeacher();
        const string Agse = "api/inovaralunos/agse/";

        /// <summary>Class 7A: Mathematics (Ana, group 500) on Monday and Tuesday, Portuguese (no teacher) on Monday.</summary>
        public AgseTests()
        {
            host.Execute(@"INSERT INTO Escola (Pk_Escola, NomeImpressao) VALUES (1, 'Sede');
                INSERT INTO Professor (Pk_Professor, Nome) VALUES (4, 'Ana'), (5, 'Bruno');
                INSERT INTO AgseGrupoRecrutamento (Codigo, Nome) VALUES ('500', 'Matemática'), ('300', 'Português');
                INSERT INTO AgseDocente (IdProfessor, IdEscola, CodigoGrupo) VALUES (4, '1', '500'), (5, '1', '300');
                INSERT INTO Turma (Pk_Turma, Fk_Escola, AnoLectivo, NomeTurma) VALUES (900, 1, 2025, '7A');
                INSERT INTO Disciplina (Pk_Disciplina, NomeExtenso) VALUES (1, 'Matemática'), (2, 'Português');
                INSERT INTO OfertaTurno (Id, IdTurma, AnoLetivo, IdDisciplina) VALUES (1, 900, 2025, 1), (2, 900, 2025, 2);
                INSERT INTO OfertaTurnoProfessor (IdOfertaTurno, IdProfessor) VALUES (1, 4);
                INSERT INTO HorarioTurma (IdTurma, Fk_OfertaTurno, DiaSemana, Tempo, HoraInicio, HoraTermo) VALUES
                    (900, 1, 2, 1, '08:30', '09:20'), (900, 1, 3, 3, '10:00', '10:50'), (900, 2, 2, 2, '09:30', '10:20')");
        }

        public void Dispose() => host.Dispose();

        JToken Post(string url, object body) => TestHost.Json(host.Authenticated(HttpMethod.Post, url, body));

        /// <summary>
        /// 8 October 2025 is a Wednesday in the week starting Monday 6 October, which matches the
        /// map name Semana de 06/10/2025 and the 20251006 part of map ids.
        /// </summary>
        JToken Recriar(bool semDocente) => Post(Agse + "dashboard/2025/recriar-semana", new { Data = "2025-10-08", IncluirSemDocenteAtribuido = semDocente });

        [Fact]
        public void AWeeksMapIsRecreatedAndItsEventsListedWithAnExtraHour()
        {
            // Without teacherless lessons the rebuild counts 2, the two Mathematics slots.
            // Recriar(true) below counts 3 once the Portuguese slot is included.
            Assert.Equal(2, (int)Recriar(false)["Value"]);
            Assert.Equal("Sede", (string)host.GetJson(Agse + "escolas/2")["Value"].Single()["Name"]);
            Assert.Equal(new[] { "300", "500" }, host.GetJson(Agse + "grupos/1/2")["Value"].Select(g => (string)g["Id"]));
            Assert.Equal("Ana", (string)host.GetJson(Agse + "docentes/1/500/2")["Value"].Single()["Name"]);
            var horario = host.GetJson(Agse + "horarios/4/1/500/2")["Value"].Single();
            Assert.Equal("Semana de 06/10/2025", (string)horario["Nome"]);
            // Map ids take the form teacher-year-weekstart, as in 4-2025-20251006. The teacherless
            // map uses teacher 0, and the v2 test posts to such ids directly.
            var id = (string)horario["Id"];
            Assert.Equal(new[] { "Matemática", "Matemática" }, host.GetJson(Agse + $"eventos/1/500/4/{id}/2")["Value"].Select(e => (string)e["Disciplina"]));

            // An extra hour from 9:00 to 9:15 on day 2 overlaps the 08:30–09:20 Mathematics slot
            // and is refused. The 14:00–15:00 one on day 4 clashes with nothing and is kept.
            Assert.StartsWith("Há eventos sobrepostos", (string)Post(Agse + "mancha/guardarhoraextra", new { IdHorario = id, DiaSemana = 2, HoraInicio = "9:00", HoraFim = "9:15" })["Message"]);
            Assert.True((bool)Post(Agse + "mancha/guardarhoraextra", new { IdHorario = id, DiaSemana = 4, HoraInicio = "14:00", HoraFim = "15:00", Descricao = "Apoio" })["Ok"]);
            var mancha = host.GetJson(Agse + "mancha/4/2")["Value"];
            // Letiva totals 1.66, not 1.67: each 50-minute slot counts 50/60 rounded to 0.83, and
            // the two are summed. The 60-minute extra counts 1.
            Assert.Equal(1.66m, (decimal)mancha["HorasPorTipo"]["Letiva"]);
            Assert.Equal(1m, (decimal)mancha["HorasPorTipo"]["Extra"]);

            Assert.Equal(3, (int)Recriar(true)["Value"]);
            Assert.Equal("Sem docente atribuído", (string)host.GetJson(Agse + "v2/mancha/0-2025-20251006/2025/2")["Value"]["Docente"]);
        }

        [Fact]
        public void AMapIsEditedWithValidEventsAndItsOptionsAreTheTeachersLessons()
        {
            Recriar(false);
            const string V2 = Agse + "v2/mancha/";
            // The first two saves are refused, for an unknown event type and for an end before the
            // start. After the third, the map that held two Mathematics events holds only Reunião,
            // so a save replaces the map's events.
            Assert.Equal("Tipo de evento inválido.", (string)Post(V2 + "guardar", new { IdHorario = "4-2025-20251006", AnoLetivo = 2025, Eventos = new[] { new { DiaSemana = 2, HoraInicio = "08:00", HoraFim = "09:00", Tipo = "Outro" } } })["Message"]);
            Assert.Equal("Horas inválidas: 10:00-09:00.", (string)Post(V2 + "guardar", new { IdHorario = "4-2025-20251006", AnoLetivo = 2025, Eventos = new[] { new { DiaSemana = 2, HoraInicio = "10:00", HoraFim = "09:00", Tipo = "Letiva" } } })["Message"]);
            Assert.True((bool)Post(V2 + "guardar", new { IdHorario = "4-2025-20251006", AnoLetivo = 2025, Eventos = new[] { new { DiaSemana = 5, HoraInicio = "14:00", HoraFim = "16:00", Tipo = "NaoLetiva", Descricao = "Reunião" } } })["Ok"]);
            Assert.Equal("Reunião", (string)host.GetJson(V2 + "4-2025-20251006/2025/2")["Value"]["Eventos"].Single()["Descricao"]);
            // The same map read under school year 2024 answers Ok false.
            Assert.False((bool)host.GetJson(V2 + "4-2025-20251006/2024/2")["Ok"]);

            // Options for teacher 4 list only the class and subject of that teacher's own lessons,
            // 7A and Mathematics, not Portuguese.
            var opcoes = host.GetJson(V2 + "opcoes-evento/4/2025/500/2")["Value"];
            Assert.Equal("7A", (string)opcoes["Turmas"].Single()["Name"]);
            Assert.Equal("Matemática", (string)opcoes["Disciplinas"].Single()["Name"]);
            Assert.Equal(6, host.GetJson(V2 + "listas-auxiliares")["Value"]["DiasSemana"].Count());
        }

        [Fact]
        public void NeedsAreComputedPerGroupFromTheSubjectsMapping()
        {
            const string Grupos = Agse + "grupo-recrutamento-disciplina/";
            Assert.Equal("Português", (string)host.GetJson(Agse + "dashboard/2025/turmas-disciplinas-sem-correspondencia")["Value"].Single()["Disciplinas"].Single());
            // A subject maps to one group only: an unknown group code is refused, and once subject
            // 2 has 300, a second group for it is refused too.
            Assert.Equal("Grupo de recrutamento desconhecido.", (string)Post(Grupos + "save/2025", new[] { new { IdDisciplina = 2, CodigoGrupo = "999" } })["Message"]);
            Assert.True((bool)Post(Grupos + "save/2025", new[] { new { IdDisciplina = 2, CodigoGrupo = "300" } })["Ok"]);
            Assert.Equal("A disciplina já tem grupo de recrutamento.", (string)Post(Grupos + "save/2025", new[] { new { IdDisciplina = 2, CodigoGrupo = "500" } })["Message"]);
            Assert.Empty(host.GetJson(Agse + "dashboard/2025/turmas-disciplinas-sem-correspondencia")["Value"]);
            Assert.Equal(new[] { "7A" }, host.GetJson(Grupos + "turmas/2025")["Value"].Select(t => (string)t["Turma"]));

            // A single total is expected, group 300 at school 1, with 0.83 hours, the length of
            // Portuguese's one 50-minute slot.
            var total = host.GetJson(Agse + "necessidades/totais/2025")["Value"].Single();
            Assert.Equal(new[] { "1", "300", "Português" }, new[] { (string)total["IdEscola"], (string)total["CodigoGrupo"], (string)total["Grupo"] });
            Assert.Equal(0.83m, (decimal)total["Horas"]);
            var necessidade = (JObject)host.GetJson(Agse + "necessidades/lista/2025/1/300")["Value"].Single();
            // Raising the listed need to 2 hours and saving it makes the dashboard's needs total 2
            // instead of the computed 0.83.
            necessidade["Horas"] = 2;
            necessidade["Observacoes"] = "Desdobramento";
            Assert.True((bool)Post(Agse + "necessidades/save", new[] { necessidade })["Ok"]);
            Assert.Equal(2m, (decimal)host.GetJson(Agse + "dashboard/2025")["Value"]["HorasNecessidades"]);

            var id = (int)host.GetJson(Grupos + "lista/2025")["Value"].Single()["Id"];
            // Deleting the only mapping puts Portuguese's 0.83 hours under Sem grupo.
            Assert.True((bool)Post(Grupos + $"eliminar/{id}/2025", null)["Ok"]);
            Assert.Contains(host.GetJson(Agse + "necessidades/totais/2025")["Value"], t => (string)t["Grupo"] == "Sem grupo" && (decimal)t["Horas"] == 0.83m);
        }

        [Fact]
        public void ExportsAreStoredWithTheirReportAndFile()
        {
            const string Exportacao = Agse + "exportacao/";
            // A map export before any rebuild is refused. After Recriar it returns the new
            // export's id.
            Assert.Equal("Não há manchas horárias no ano letivo.", (string)Post(Exportacao + "manchahoraria/2025", null)["Message"]);
            Recriar(false);
            var id = (int)Post(Exportacao + "manchahoraria/2025", null)["Value"];
            // The map export's report counts 1 map and 2 events, and its JSON holds that map with
            // both events.
            Assert.StartsWith("1 horários, 2 eventos.", (string)host.GetJson(Exportacao + "relatorio/" + id)["Value"]);
            Assert.Equal(2, JArray.Parse((string)host.GetJson(Exportacao + "json/" + id)["Value"]).Single()["Eventos"].Count());

            // The chaveaula export reports the one Portuguese lesson that has no teacher.
            var chave = (int)Post(Exportacao + "chaveaula/2025", null)["Value"];
            Assert.Contains("1 aulas sem docente.", (string)host.GetJson(Exportacao + "relatorio/" + chave)["Value"]);
            Assert.True((bool)Post(Exportacao + "dummy/2025", null)["Ok"]);
            // The map, chaveaula and dummy exports make 3 in the year's list, and an unknown
            // export id answers Ok false.
            Assert.Equal(3, host.GetJson(Exportacao + "lista/2025")["Value"].Count());
            Assert.False((bool)host.GetJson(Exportacao + "json/99")["Ok"]);
        }
    }
}
