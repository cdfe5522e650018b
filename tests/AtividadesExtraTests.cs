/*
 * Integration tests for the extracurricular-activity module. They cover management, yearly
 * settings and imports, pathways, timetable generation, session summaries and absences,
 * registrations and enrolments, the student-facing catalogue, PDF reports and monthly billing.
 * Each class builds its own TestHost with a teacher and seeds rows with SQL in its constructor,
 * which xUnit runs again before every test. Most calls go through a small Post helper that sends
 * an authenticated POST and parses the JSON reply. The steps of a test are chained, so each one
 * depends on the data the previous one created, and results are checked both in replies and,
 * through Scalar, in the rows left behind.
 */
using System;
using System.Linq;
using System.Net.Http;
using Newtonsoft.Json.Linq;
using Xunit;

namespace galnevex.API.Tests
{
    public class AtividadesExtraTests : IDisposable
    {
        readonly TestHost host = new TestHost().WithTeacher();
        /// <summary>
        /// Base route of the management endpoints; ids and sub-paths are appended to it.
        /// </summary>
        const string Gestao = "api/inovaralunos/atividadesextra/gestao/";

        public AtividadesExtraTests()
        {
            // Teachers 4 and 5 map to users 7 and 8. The 2024 classes of grades 5 and 6 feed the
            // grade list, while the 2023 class of grade 7 must stay out of it.
            host.Execute(@"INSERT INTO Professor (Pk_Professor, Fk_Utilizador, Nome) VALUES (4, 7, 'Ana'), (5, 8, 'Bruno');
                INSERT INTO Turma (Pk_Turma, AnoLectivo, FK_Ano, AnoEscolar) VALUES (900, 2024, 5, '5º ano'), (901, 2024, 6, '6º ano'), (902, 2023, 7, '7º ano')");
        }

        public void Dispose() => host.Dispose();

        /// <summary>
        /// Sends an authenticated POST with the object as the JSON body and parses the reply into a
        /// JToken.
        /// </summary>
        JToken Post(string url, object body) => TestHost.Json(host.Authenticated(HttpMethod.Post, url, body));

        [Fact]
        public void AnActivityIsSavedWithItsTeachersListedAndDeletedOnlyWithoutEnrolments()
        {
            // A name made only of a space is treated as missing.
            Assert.Equal("Indique o nome e o ano letivo da atividade.", (string)Post(Gestao + "save", new { AnoLetivo = 2024, Nome = " " })["Message"]);
            Assert.True((bool)Post(Gestao + "save", new { AnoLetivo = 2024, Nome = "Robótica", Vagas = 12, Professores = new[] { 4, 5 }, Anos = new[] { 5, 6 } })["Ok"]);
            Assert.True((bool)Post(Gestao + "save", new { AnoLetivo = 2024, Nome = "Xadrez", IsPercurso = true, Professores = new[] { 5 } })["Ok"]);
            var id = host.Scalar<int>("SELECT Id FROM AtividadeExtra WHERE Nome = 'Robótica'");

            Assert.Equal(new[] { 5, 6 }, host.GetJson(Gestao + id)["Value"]["Anos"].Select(a => (int)a));
            // The false segment leaves out pathway activities, so Xadrez (IsPercurso) is excluded
            // here, while all/2024 returns both activities.
            Assert.Equal("Robótica", (string)host.GetJson(Gestao + "atividades/2024/false")["Value"].Single()["Nome"]);
            Assert.Equal(2, host.GetJson(Gestao + "all/2024")["Value"].Count());
            Assert.Equal("Robótica", (string)host.GetJson(Gestao + "byprofessor/4/2024")["Value"].Single()["Nome"]);
            // Teachers come ordered by name.
            Assert.Equal(new[] { "Ana", "Bruno" }, host.GetJson(Gestao + "professores/" + id)["Value"].Select(p => (string)p["Nome"]));
            Assert.Equal(new[] { "5º ano", "6º ano" }, host.GetJson(Gestao + "anos/2024")["Value"].Select(a => (string)a["Name"]));

            // Saving with an Id updates the activity. The teacher list is replaced by the one
            // sent, so teacher 5 loses Robótica.
            Assert.True((bool)Post(Gestao + "save", new { Id = id, AnoLetivo = 2024, Nome = "Robótica", Vagas = 12, Professores = new[] { 4 } })["Ok"]);
            Assert.DoesNotContain(host.GetJson(Gestao + "byprofessor/5/2024")["Value"], a => (int)a["Id"] == id);

            host.Execute("INSERT INTO AtividadeExtraMatricula (IdAtividade, IdAluno) VALUES (@id, 1)", new { id });
            // Arte belongs to teacher 4 and has no summaries. Robótica has one summary in October
            // and one in December.
            host.Execute(@"INSERT INTO AtividadeExtra (Id, AnoLetivo, Nome) VALUES (99, 2024, 'Arte'); INSERT INTO AtividadeExtraProfessor (IdAtividade, IdProfessor) VALUES (99, 4);
                INSERT INTO AtividadeExtraSumario (Id, IdAtividade, Data) VALUES (1, @id, '2024-10-08 00:00:00'), (2, @id, '2024-12-01 00:00:00');
                INSERT INTO AtividadeExtraSumarioProfessor (IdSumario, IdProfessor) VALUES (1, 4), (2, 4)", new { id });
            var analise = host.GetJson(Gestao + "analise/matriculas/2024")["Value"].Single(a => (int)a["IdAtividade"] == id);
            Assert.Equal(1, (int)analise["Inscritos"]);
            var sumarios = host.GetJson(Gestao + "analise/sumarios/2024/4/2024-10-01/2024-10-31")["Value"];
            // For teacher 4 in October, Arte has 0 summaries and a null last date, which formats
            // as empty. Robótica counts only the 8 October summary, because 1 December lies
            // outside the range.
            Assert.Equal("Arte 0 ,Robótica 1 08-10-2024", string.Join(",", sumarios.Select(a => $"{a["Nome"]} {a["Sumarios"]} {(DateTime?)a["UltimoSumario"]:dd-MM-yyyy}")));

            // Deletion is blocked while enrolments exist, and podeapagar agrees. Once they are
            // removed the delete succeeds and the activity can no longer be read.
            Assert.Equal("A atividade tem alunos inscritos.", (string)Post(Gestao + "delete", id)["Message"]);
            Assert.False((bool)host.GetJson(Gestao + "podeapagar/" + id)["Ok"]);
            host.Execute("DELETE FROM AtividadeExtraMatricula");
            Assert.True((bool)Post(Gestao + "delete", id)["Ok"]);
            Assert.False((bool)host.GetJson(Gestao + id)["Ok"]);
        }
    }
}

namespace galnevex.API.Tests
{
    public class AtividadesExtraConfiguracoesTests : IDisposable
    {
        readonly TestHost host = new TestHost().WithTeacher();
        const string Config = "api/inovaralunos/atividadesextra/configuracoes/";
        const string Percurso = "api/inovaralunos/atividadesextra/percurso/";

        public AtividadesExtraConfiguracoesTests()
        {
            // Term 31 runs from 12 September to 20 December 2024. The 2023 activities 1 and 2 are
            // import sources, and the 2024 Xadrez (id 3) shares its name with the 2023 pathway
            // activity.
            host.Execute(@"INSERT INTO Organizacao (Id, AnoLetivo) VALUES (3, 2024);
                INSERT INTO OrganizacaoPeriodo (Id, IdOrganizacao, Designacao, Inicio, Fim) VALUES (31, 3, '1º Período', '2024-09-12', '2024-12-20');
                INSERT INTO Aluno (Pk_Aluno, Nome) VALUES (1, 'Rui'), (2, 'Eva');
                INSERT INTO AtividadeExtra (Id, AnoLetivo, Nome, IsPercurso) VALUES (1, 2023, 'Robótica', 0), (2, 2023, 'Xadrez', 1), (3, 2024, 'Xadrez', 1);
                INSERT INTO AtividadeExtraProfessor (IdAtividade, IdProfessor) VALUES (1, 4)");
        }

        public void Dispose() => host.Dispose();

        JToken Post(string url, object body) => TestHost.Json(host.Authenticated(HttpMethod.Post, url, body));

        [Fact]
        public void SettingsAndATermsDaysWithoutActivitiesAreSavedAndReadBack()
        {
            // A maximum of 1 below a minimum of 3 is refused.
            Assert.Equal("O máximo de atividades não pode ser inferior ao mínimo.",
                (string)Post(Config + "saveConfig", new { AnoLetivo = 2024, Periodos = new[] { new { IdPeriodo = 31, MinAtividades = 3, MaxAtividades = 1 } } })["Message"]);
            Assert.True((bool)Post(Config + "saveConfig", new { AnoLetivo = 2024, MaxAtividadesPorAluno = 2, InscricoesInicio = "2024-09-01", InscricoesFim = "2024-09-30",
                Periodos = new[] { new { IdPeriodo = 31, MinAtividades = 1, MaxAtividades = 3 } } })["Ok"]);
            var config = host.GetJson(Config + "config/2024")["Value"];
            Assert.Equal(2, (int)config["MaxAtividadesPorAluno"]);
            Assert.Equal(3, (int)config["Periodos"].Single()["MaxAtividades"]);

            // 6 January 2025 lies after the term's 20 December end, so it is refused; 2 December
            // is inside the term and is stored.
            Assert.Equal("As exceções têm de estar dentro do período.",
                (string)Post(Config + "saveExcecao", new { IdPeriodo = 31, Excecoes = new[] { new { Data = "2025-01-06", Motivo = "Reis" } } })["Message"]);
            Assert.True((bool)Post(Config + "saveExcecao", new { IdPeriodo = 31, Excecoes = new[] { new { Data = "2024-12-02", Motivo = "Feriado" } } })["Ok"]);
            Assert.Equal("Feriado", (string)host.GetJson(Config + "excecao/31")["Value"]["Excecoes"].Single()["Motivo"]);

            // Removal takes the Id of the per-term settings row read back from the config, not
            // IdPeriodo 31.
            Assert.True((bool)Post(Config + "periodo/remover", (int)config["Periodos"].Single()["Id"])["Ok"]);
            Assert.Empty(host.GetJson(Config + "config/2024")["Value"]["Periodos"]);
        }

        [Fact]
        public void LastYearsActivitiesAndPathwaysAreImportedOnceEach()
        {
            // The import goes through the Nancy route with the Docente role. Of the two 2023
            // activities requested, the reply counts one import, and the newest activity carries
            // teacher 4, copied from activity 1.
            var importadas = TestHost.Json(host.Nancy("POST", "/" + Config + "importacao", "T1", "Docente",
                body: new[] { new { IdAtividade = 1, AnoLetivo = 2024 }, new { IdAtividade = 2, AnoLetivo = 2024 } }));
            Assert.Equal(1, (int)importadas["Value"]);
            Assert.Equal(new[] { 4 }, host.GetJson("api/inovaralunos/atividadesextra/gestao/" + host.Scalar<int>("SELECT MAX(Id) FROM AtividadeExtra"))["Value"]["Professores"].Select(p => (int)p));
            // Importing activity 1 into 2024 a second time creates nothing.
            Assert.Equal(0, (int)Post("api/inovaralunos/atividadesextra/importacoes/importacaoAtividades", new[] { new { IdAtividade = 1, AnoLetivo = 2024 } })["Value"]);

            host.Execute("INSERT INTO AtividadeExtraPercurso (Id, AnoLetivo, Nome) VALUES (7, 2023, 'Ciências'); INSERT INTO AtividadeExtraPercursoAtividade (IdPercurso, IdAtividade) VALUES (7, 2)");
            // getPercursos/2024 lists the 2023 pathway as the one candidate.
            var percurso = host.GetJson("api/inovaralunos/atividadesextra/importacoes/getPercursos/2024")["Value"].Single();
            Assert.Equal(1, (int)Post("api/inovaralunos/atividadesextra/importacoes/importacaoPercursos", new[] { new { IdPercurso = (int)percurso["Id"], AnoLetivo = 2024 } })["Value"]);
            var importado = host.GetJson(Percurso + "all/2024")["Value"].Single();
            Assert.Equal("Ciências", (string)importado["Nome"]);
            // The pathway's activity 2 (Xadrez, 2023) is linked in the copy as 3, the 2024
            // activity with the same name.
            Assert.Equal(new[] { 3 }, host.GetJson(Percurso + (int)importado["Id"])["Value"]["Atividades"].Select(a => (int)a));
        }

        [Fact]
        public void APathwayIsSavedWithItsActivitiesAndTermsAndKeptWhileStudentsAreEnrolled()
        {
            Assert.True((bool)Post(Percurso + "save", new { AnoLetivo = 2024, Nome = "Desporto", Atividades = new[] { 3 },
                Periodos = new[] { new { IdPeriodo = 31, MinAtividades = 1, MaxAtividades = 2 } } })["Ok"]);
            var id = host.Scalar<int>("SELECT Id FROM AtividadeExtraPercurso");
            var percurso = host.GetJson(Percurso + id)["Value"];
            Assert.Equal(new[] { 3 }, percurso["Atividades"].Select(a => (int)a));
            Assert.Equal(2, (int)percurso["Periodos"].Single()["MaxAtividades"]);

            var inscricoes = new[] { new { IdPercurso = id, IdAluno = 1 }, new { IdPercurso = id, IdAluno = 2 } };
            // Registering the same two students again adds none, so repeats are skipped.
            Assert.Equal(2, (int)Post(Percurso + "saveInscricao", inscricoes)["Inscritos"]);
            Assert.Equal(0, (int)Post(Percurso + "saveInscricao", inscricoes)["Inscritos"]);
            // Registrations are listed by student name, Eva before Rui.
            Assert.Equal(new[] { "Eva", "Rui" }, host.GetJson(Percurso + "inscricoes/" + id)["Value"].Select(i => (string)i["NomeAluno"]));
            Assert.True((bool)host.GetJson(Percurso + $"verificarAluno/1/{id}")["Value"]);

            // Deletion is blocked while any registration remains, so both are removed first.
            Assert.Equal("O percurso tem alunos inscritos.", (string)Post(Percurso + "delete", id)["Message"]);
            Assert.True((bool)Post(Percurso + "deleteInscricao", inscricoes[0])["Ok"]);
            Assert.False((bool)host.GetJson(Percurso + $"verificarAluno/1/{id}")["Value"]);
            Post(Percurso + "deleteInscricao", inscricoes[1]);
            Assert.True((bool)Post(Percurso + "delete", id)["Ok"]);
        }
    }
}

namespace galnevex.API.Tests
{
    public class AtividadesExtraHorarioTests : IDisposable
    {
        readonly TestHost host = new TestHost().WithTeacher();
        const string Horario = "api/inovaralunos/atividadesextra/horario/";

        public AtividadesExtraHorarioTests()
        {
            // Room C3 is inactive, and 15 October is a no-activity day in term 31, which
            // generation must skip.
            host.Execute(@"INSERT INTO Sala (Pk_Sala, Abreviatura, Activa) VALUES (1, 'A1', 1), (2, 'B2', 1), (3, 'C3', 0);
                INSERT INTO AtividadeExtra (Id, AnoLetivo, Nome) VALUES (1, 2024, 'Robótica'), (2, 2024, 'Teatro');
                INSERT INTO AtividadeExtraProfessor (IdAtividade, IdProfessor) VALUES (1, 4), (2, 5);
                INSERT INTO AtividadeExtraExcecao (IdPeriodo, Data) VALUES (31, '2024-10-15')");
        }

        public void Dispose() => host.Dispose();

        JToken Post(string url, object body) => TestHost.Json(host.Authenticated(HttpMethod.Post, Horario + url, body));

        [Fact]
        public void AWeeklyTimetableIsGeneratedIntoSessionsCopiedAndDeleted()
        {
            // A start time after the end time is refused.
            Assert.False((bool)Post("gerar", new { IdAtividade = 1, Inicio = "2024-10-01", Fim = "2024-10-31", DiaSemana = 2, HoraInicio = "15:00", HoraFim = "14:00" })["Ok"]);
            // The Tuesdays (DiaSemana 2) from 1 to 31 October 2024 are the 1st, 8th, 15th, 22nd
            // and 29th. The 15th is an exception, so 4 sessions are created in room A1.
            Assert.Equal(4, (int)Post("gerar", new { IdAtividade = 1, IdSala = 1, Inicio = "2024-10-01", Fim = "2024-10-31", DiaSemana = 2, HoraInicio = "14:00", HoraFim = "15:30" })["Value"]);
            var outubro = host.GetJson(Horario + "atividade/2024/1/2024-10-01/2024-10-31")["Value"];
            Assert.Equal(new[] { 1, 8, 22, 29 }, outubro.Select(e => ((DateTime)e["Inicio"]).Day));

            // Room A1 already holds Robótica on 8 October from 14:00 to 15:30, which overlaps
            // 15:00 to 16:00.
            Assert.Equal("A sala está ocupada nesse período.", (string)Post("evento/save", new { IdAtividade = 2, IdSala = 1, Inicio = "2024-10-08T15:00:00", Fim = "2024-10-08T16:00:00" })["Message"]);
            // Times in this route use a hyphen instead of a colon. A1 is busy and C3 is inactive,
            // which leaves B2.
            Assert.Equal(new[] { "B2" }, host.GetJson(Horario + "salas/disponiveis/2024-10-08T15-00/2024-10-08T16-00/true")["Value"].Select(s => (string)s["Name"]));
            Assert.True((bool)Post("evento/save", new { IdAtividade = 2, IdSala = 2, Inicio = "2024-10-08T15:00:00", Fim = "2024-10-08T16:00:00" })["Ok"]);
            // Teacher 5 teaches only Teatro, so their October timetable holds that single event.
            Assert.Single(host.GetJson(Horario + "docente/2024/5/2024-10-01/2024-10-31")["Value"]);

            host.Execute("INSERT INTO AtividadeExtraExcecao (IdPeriodo, Data) VALUES (31, '2024-11-05')");
            // Copying the week of 1 to 8 October to start on 5 November shifts each event by 35
            // days. 1 October becomes 5 November, the exception day added just above, and 8
            // October becomes 12 November, so only 1 event is created.
            Assert.Equal(1, (int)Post("copiar", new { IdAtividade = 1, Inicio = "2024-10-01", Fim = "2024-10-08", Destino = "2024-11-05" })["Value"]);
            Assert.Equal(new[] { 12 }, host.GetJson(Horario + "atividade/2024/1/2024-11-01/2024-11-30")["Value"].Select(e => ((DateTime)e["Inicio"]).Day));
            // Repeating the identical copy creates nothing.
            Assert.Equal(0, (int)Post("copiar", new { IdAtividade = 1, Inicio = "2024-10-01", Fim = "2024-10-08", Destino = "2024-11-05" })["Value"]);

            var primeiro = outubro[0];
            Assert.Equal("Robótica", (string)host.GetJson(Horario + "evento/" + (int)primeiro["Id"] + "/")["Value"]["NomeAtividade"]);
            // The whole event token read earlier is posted back as the delete body.
            Assert.True((bool)Post("evento/delete", primeiro)["Ok"]);
            Assert.False((bool)host.GetJson(Horario + "evento/" + (int)primeiro["Id"] + "/")["Ok"]);
            // One of the four October sessions was deleted just above, so 3 remain to delete. The
            // 12 November copy is outside the range.
            Assert.Equal(3, (int)Post("evento/delete/betweendates", new { IdAtividade = 1, Inicio = "2024-10-01", Fim = "2024-10-31" })["Value"]);
        }
    }
}

namespace galnevex.API.Tests
{
    public class AtividadesExtraSumariosTests : IDisposable
    {
        readonly TestHost host = new TestHost().WithTeacher();
        const string Api = "api/inovaralunos/atividadesextra/";

        public AtividadesExtraSumariosTests()
        {
            // Both teachers are on activity 1. Students 1 and 2 are enrolled through enrolments 20
            // and 21, and session 9 falls on 8 October.
            host.Execute(@"INSERT INTO Professor (Pk_Professor, Fk_Utilizador, Nome) VALUES (4, 7, 'Ana'), (5, 8, 'Bruno');
                INSERT INTO AtividadeExtra (Id, AnoLetivo, Nome) VALUES (1, 2024, 'Robótica');
                INSERT INTO AtividadeExtraProfessor (IdAtividade, IdProfessor) VALUES (1, 4), (1, 5);
                INSERT INTO AtividadeExtraHorario (Id, IdAtividade, Inicio, Fim) VALUES (9, 1, '2024-10-08 14:00:00', '2024-10-08 15:00:00');
                INSERT INTO AtividadeExtraMatricula (Id, IdAtividade, IdAluno) VALUES (20, 1, 1), (21, 1, 2)");
        }

        public void Dispose() => host.Dispose();

        JToken Post(string url, object body) => TestHost.Json(host.Authenticated(HttpMethod.Post, Api + url, body));

        [Fact]
        public void ASummaryIsWrittenForASessionWithTeachersAndAbsencesReadBackAndDeleted()
        {
            // The new-summary template for that date points at session 9 and numbers the summary
            // 1.
            var novo = (JObject)host.GetJson(Api + "sumarios/new/1/2024-10-08")["Value"];
            Assert.Equal(9, (int)novo["IdHorario"]);
            Assert.Equal(1, (int)novo["Numero"]);
            novo["Texto"] = "Montagem do robô.";
            // new JArray(4) builds a one-element array holding 4. Teacher 4 signs, and student 3,
            // who is not enrolled, is marked absent, so the save is refused.
            novo["Professores"] = new JArray(4);
            novo["Faltas"] = new JArray(3);
            Assert.Equal("Só os alunos inscritos na atividade podem ter faltas.", (string)Post("sumarios/save", novo)["Message"]);
            novo["Faltas"] = new JArray(2);
            Assert.True((bool)Post("sumarios/save", novo)["Ok"]);
            // After the save, the template for 15 October is numbered 2.
            Assert.Equal(2, (int)host.GetJson(Api + "sumarios/new/1/2024-10-15")["Value"]["Numero"]);

            var sumario = host.GetJson(Api + "sumarios/atividade/1")["Value"].Single();
            Assert.Equal("Ana", (string)host.GetJson(Api + "sumarios/assinaturas/" + (int)sumario["Id"])["Value"].Single()["Nome"]);
            // This route returns the summary itself, without a Value wrapper. After deletion it
            // returns JSON null.
            Assert.Equal("Montagem do robô.", (string)host.GetJson(Api + "sumarios/" + (int)sumario["Id"])["Texto"]);
            // Absences are counted per student for the year: student 2 has 1 and student 1 has 0.
            // Deleting the summary takes student 2 back to 0.
            Assert.Equal(1, (int)host.GetJson(Api + "faltas/get/2024/2")["Value"].Single()["Faltas"]);
            Assert.Equal(0, (int)host.GetJson(Api + "faltas/get/2024/1")["Value"].Single()["Faltas"]);

            Assert.True((bool)Post("sumarios/delete", (int)sumario["Id"])["Ok"]);
            Assert.Equal(JTokenType.Null, host.GetJson(Api + "sumarios/" + (int)sumario["Id"]).Type);
            Assert.Equal(0, (int)host.GetJson(Api + "faltas/get/2024/2")["Value"].Single()["Faltas"]);
        }

        [Fact]
        public void AnEnrolmentsAssessmentIsSavedPerTermAndReadBack()
        {
            // Enrolment 99 does not exist.
            Assert.Equal("O aluno não está inscrito na atividade.", (string)Post("avaliacao/save", new { IdAtividadeAluno = 99, IdPeriodo = 31, Avaliacao = "Bom" })["Message"]);
            Assert.True((bool)Post("avaliacao/save", new { IdAtividadeAluno = 20, IdPeriodo = 31, Avaliacao = "Bom" })["Ok"]);
            // A second save for the same enrolment and term replaces the first, so a single
            // assessment holding 'Muito bom' remains.
            Assert.True((bool)Post("avaliacao/save", new { IdAtividadeAluno = 20, IdPeriodo = 31, Avaliacao = "Muito bom", Observacoes = "Empenhado" })["Ok"]);
            var avaliacao = host.GetJson(Api + "avaliacao/20")["Value"].Single();
            Assert.Equal("Muito bom", (string)avaliacao["Avaliacao"]);
        }
    }
}

namespace galnevex.API.Tests
{
    public class AtividadesExtraInscricoesTests : IDisposable
    {
        readonly TestHost host = new TestHost().WithTeacher();
        const string Gestao = "api/inovaralunos/atividadesextra/gestao/";

        public AtividadesExtraInscricoesTests()
        {
            // Robótica has one place. Teatro's session (14:30 to 15:30) overlaps Robótica's (14:00
            // to 15:00) on 8 October. Xadrez has no session.
            host.Execute(@"INSERT INTO Aluno (Pk_Aluno, Nome) VALUES (1, 'Rui'), (2, 'Eva');
                INSERT INTO AtividadeExtra (Id, AnoLetivo, Nome, Vagas) VALUES (1, 2024, 'Robótica', 1), (2, 2024, 'Teatro', 0), (3, 2024, 'Xadrez', 0);
                INSERT INTO AtividadeExtraHorario (IdAtividade, Inicio, Fim) VALUES (1, '2024-10-08 14:00:00', '2024-10-08 15:00:00'), (2, '2024-10-08 14:30:00', '2024-10-08 15:30:00')");
        }

        public void Dispose() => host.Dispose();

        JToken Post(string url, object body) => TestHost.Json(host.Authenticated(HttpMethod.Post, Gestao + url, body));

        [Fact]
        public void StudentsAreRegisteredWithinPlacesAndWithoutClashesThenEnrolledAndEnded()
        {
            // Rui takes Robótica's only place and Eva is refused. The reply is not Ok, yet it
            // still counts 1 registration.
            var inscricao = Post("inscricoes/inscreveralunos", new { IdAtividade = 1, Alunos = new[] { 1, 2 } });
            Assert.False((bool)inscricao["Ok"]);
            Assert.Equal("Eva: a atividade não tem vagas.", (string)inscricao["Message"]);
            Assert.Equal(1, (int)inscricao["Inscritos"]);
            // Rui is now in Robótica, so Teatro's overlapping session blocks him.
            Assert.Equal("Rui: tem outra atividade ao mesmo tempo.", (string)Post("inscricoes/inscreveralunos", new { IdAtividade = 2, Alunos = new[] { 1 } })["Message"]);
            // Xadrez has Vagas 0 and no session, and it still accepts Rui, so a place count of
            // zero does not stop registration here.
            Assert.True((bool)Post("inscricoes/inscreveralunos", new { IdAtividade = 3, Alunos = new[] { 1 } })["Ok"]);

            var registo = host.GetJson(Gestao + "inscricoes/1")["Value"].Single();
            Assert.True((bool)Post("inscricoes/observacoes", new { Id = (int)registo["Id"], Observacoes = "Traz portátil" })["Ok"]);
            // Enrolling every registration of activity 1 enrols Rui, giving 1. Enrolling his
            // registration again directly adds 0.
            Assert.Equal(1, (int)Post("matriculas/matricular/atividade", new { IdAtividade = 1, DataInicio = "2024-10-01" })["Value"]);
            Assert.Equal(0, (int)Post("matriculas/matricular", new[] { new { IdInscricao = (int)registo["Id"], DataInicio = "2024-10-01" } })["Value"]);
            Assert.True((bool)host.GetJson(Gestao + "inscricoes/1")["Value"].Single()["Matriculado"]);
            // A registration cannot be removed while its student is enrolled; the removal works
            // once the enrolment is removed.
            Assert.Equal("O aluno já está matriculado na atividade.", (string)Post("inscricoes/remover", (int)registo["Id"])["Message"]);

            var matricula = host.GetJson(Gestao + "matriculas/1")["Value"].Single();
            // An end date before the 1 October start is refused.
            Assert.Equal("A data de termo não pode ser anterior à data de início.", (string)Post("matriculas/update/datatermo", new { Id = (int)matricula["Id"], DataTermo = "2024-09-01" })["Message"]);
            Assert.True((bool)Post("matriculas/update/datatermo", new { Id = (int)matricula["Id"], DataTermo = "2024-12-20" })["Ok"]);
            Assert.Equal(20, ((DateTime)host.GetJson(Gestao + "matriculas/1")["Value"].Single()["DataFim"]).Day);
            Assert.True((bool)Post("matriculas/remover", (int)matricula["Id"])["Ok"]);
            Assert.True((bool)Post("inscricoes/remover", (int)registo["Id"])["Ok"]);
        }
    }
}

namespace galnevex.API.Tests
{
    public class AtividadesExtraConsultaTests : IDisposable
    {
        readonly TestHost host = new TestHost().WithTeacher();
        const string Consulta = "api/inovaralunos/atividadesextra/consulta/inscricoes/";

        public AtividadesExtraConsultaTests()
        {
            // Student 1 is in class 900, grade 5. Teatro is for grade 7, and Dança (2025) is for
            // grade 6. Coro is a 2023 registration, and the 2024 limit is one activity per
            // student.
            host.Execute(@"INSERT INTO Aluno (Pk_Aluno, Nome) VALUES (1, 'Rui');
                INSERT INTO Turma (Pk_Turma, AnoLectivo, FK_Ano) VALUES (900, 2024, 5);
                INSERT INTO Matricula (Pk_Matricula, FK_Aluno, FK_Turma) VALUES (11, 1, 900);
                INSERT INTO AtividadeExtra (Id, AnoLetivo, Nome, Vagas) VALUES (1, 2024, 'Robótica', 10), (2, 2024, 'Teatro', 0), (3, 2024, 'Xadrez', 0), (4, 2023, 'Coro', 0), (5, 2025, 'Dança', 0);
                INSERT INTO AtividadeExtraAno (IdAtividade, Ano) VALUES (2, 7), (5, 6);
                INSERT INTO AtividadeExtraPercurso (Id, AnoLetivo, Nome) VALUES (7, 2024, 'Ciências');
                INSERT INTO AtividadeExtraInscricao (IdAtividade, IdAluno) VALUES (4, 1);
                INSERT INTO AtividadeExtraConfig (AnoLetivo, MaxAtividadesPorAluno) VALUES (2024, 1)");
        }

        public void Dispose() => host.Dispose();

        [Fact]
        public void AStudentSeesTheActivitiesOfTheirGradeAndRegistersWithinTheMost()
        {
            // Teatro is hidden because it is not for grade 5, and activities of other years are
            // excluded.
            Assert.Equal(new[] { "Robótica", "Xadrez" }, host.GetJson(Consulta + "2024/11/1")["Value"].Select(a => (string)a["Nome"]));
            // For the next year the grade after 5 is used, so Dança (grade 6, 2025) is offered.
            Assert.Equal(new[] { "Dança" }, host.GetJson(Consulta + "nextyear/2024/11/1")["Value"].Select(a => (string)a["Nome"]));
            Assert.False((bool)host.GetJson(Consulta + "mostraproximoano/2024")["Value"]);

            // Two activities exceed the limit of 1. One activity plus the pathway is accepted and
            // counts 2, so the pathway does not count toward the limit here.
            Assert.Equal("Só pode inscrever-se em 1 atividades.",
                (string)TestHost.Json(host.Authenticated(HttpMethod.Post, Consulta + "save", new { IdAluno = 1, AnoLetivo = 2024, Atividades = new[] { 1, 3 } }))["Message"]);
            Assert.Equal(2, (int)TestHost.Json(host.Authenticated(HttpMethod.Post, Consulta + "save", new { IdAluno = 1, AnoLetivo = 2024, Atividades = new[] { 1 }, Percursos = new[] { 7 } }))["Inscritos"]);
            var robotica = host.GetJson(Consulta + "2024/11/1")["Value"][0];
            Assert.True((bool)robotica["Inscrito"]);
            // 10 places minus Rui's registration leaves 9.
            Assert.Equal(9, (int)robotica["VagasLivres"]);
            Assert.True((bool)host.GetJson(Consulta + "percursos/2024/11/1")["Value"].Single()["Inscrito"]);
            Assert.Equal(new[] { "Ciências", "Robótica" }, host.GetJson(Consulta + "all/1/2024")["Value"].Select(i => (string)i["Nome"]));
            Assert.Equal("Coro", (string)host.GetJson(Consulta + "historico/1/2024")["Value"].Single()["Nome"]);

            // Once the registration end date is set to 30 September 2024, saving is refused as
            // closed.
            host.Execute("UPDATE AtividadeExtraConfig SET InscricoesFim = '2024-09-30'");
            Assert.Equal("As inscrições não estão abertas.",
                (string)TestHost.Json(host.Authenticated(HttpMethod.Post, Consulta + "save", new { IdAluno = 1, AnoLetivo = 2024, Atividades = new[] { 3 } }))["Message"]);
        }
    }
}

namespace galnevex.API.Tests
{
    public class AtividadesExtraRelatoriosTests : IDisposable
    {
        readonly TestHost host = new TestHost().WithTeacher();
        const string Relatorio = "api/inovaralunos/atividadesextra/relatorio/";

        public AtividadesExtraRelatoriosTests()
        {
            // Eva has two absences, one in October and one in November. Ana, in class 6B, has no
            // activity.
            host.Execute(@"INSERT INTO Aluno (Pk_Aluno, Nome) VALUES (1, 'Rui'), (2, 'Eva'), (3, 'Ana');
                INSERT INTO Turma (Pk_Turma, AnoLectivo, NomeTurma) VALUES (900, 2024, '5A'), (901, 2024, '6B');
                INSERT INTO Matricula (Pk_Matricula, FK_Aluno, FK_Turma) VALUES (11, 1, 900), (12, 2, 900), (13, 3, 901);
                INSERT INTO AtividadeExtra (Id, AnoLetivo, Nome) VALUES (1, 2024, 'Robotica'), (2, 2024, 'Teatro');
                INSERT INTO AtividadeExtraMatricula (IdAtividade, IdAluno) VALUES (1, 1), (1, 2), (2, 1);
                INSERT INTO AtividadeExtraSumario (Id, IdAtividade, Data) VALUES (1, 1, '2024-10-08'), (2, 1, '2024-11-05');
                INSERT INTO AtividadeExtraFalta (IdSumario, IdAluno) VALUES (1, 2), (2, 2)");
        }

        public void Dispose() => host.Dispose();

        /// <summary>
        /// Checks that the reply is a PDF, then extracts the words of every page with PdfPig and
        /// joins them with single spaces so the assertions can match phrases.
        /// </summary>
        string Texto(HttpResponseMessage resposta)
        {
            Assert.Equal("application/pdf", resposta.Content.Headers.ContentType.MediaType);
            using (var pdf = UglyToad.PdfPig.PdfDocument.Open(resposta.Content.ReadAsByteArrayAsync().Result))
                return string.Join(" ", pdf.GetPages().SelectMany(p => p.GetWords()).Select(w => w.Text));
        }

        [Fact]
        public void TheActivitiesStudentsAreListedByClassAndActivityWithTheMonthsAbsences()
        {
            // Only class 5A has students with activities.
            Assert.Equal(new[] { "5A" }, host.GetJson(Relatorio + "turmasComAtividades/2024")["Value"].Select(t => (string)t["Nome"]));
            Assert.Equal(new[] { "Eva", "Rui" }, host.GetJson(Relatorio + "alunosComAtividades/2024")["Value"].Select(a => (string)a["Name"]));

            Assert.Contains("5A Eva: Robotica Rui: Robotica Rui: Teatro", Texto(host.Authenticated(HttpMethod.Post, Relatorio + "turma", new { AnoLetivo = 2024, Turma = new[] { new { Id = 900 } } })));
            Assert.Contains("Robotica: 2 alunos Teatro: 1 alunos", Texto(host.Authenticated(HttpMethod.Post, Relatorio + "turmaACE", new { AnoLetivo = 2024, Turma = new[] { new { Id = 900 } } })));
            // Month 10 counts only Eva's 8 October absence, not the November one.
            Assert.Contains("Eva (5A): 1 faltas", Texto(host.Authenticated(HttpMethod.Post, Relatorio + "alunoAtividade", new { AnoLetivo = 2024, IdAtividade = new[] { 1 }, IdMes = 10 })));
            // Ana has no activities, so her report is 204 No Content.
            Assert.Equal(System.Net.HttpStatusCode.NoContent, host.Authenticated(HttpMethod.Post, Relatorio + "aluno", new { AnoLetivo = 2024, IdAluno = new[] { 3 } }).StatusCode);

            Assert.Contains("Robotica Eva Rui", Texto(host.Authenticated(HttpMethod.Post, Relatorio + "relacaoAlunos/fotos", new { AnoLetivo = 2024, IdAtividade = new[] { 1 } })));
            // Exactly one RGPDLog row is expected after all the reports above.
            Assert.Equal(1, host.Scalar<int>("SELECT COUNT(*) FROM RGPDLog"));
        }
    }
}

namespace galnevex.API.Tests
{
    public class AtividadesExtraFaturacaoTests : IDisposable
    {
        readonly TestHost host = new TestHost().WithTeacher();

        public void Dispose() => host.Dispose();

        [Fact]
        public void TheMonthsBillingComesFromTheEnrolmentsOfTheMonthAndItsSessions()
        {
            // Robótica has two sessions in October and one in November. Student 2's enrolment ends
            // on 10 October.
            host.Execute(@"INSERT INTO AtividadeExtra (Id, AnoLetivo, Nome) VALUES (1, 2024, 'Robótica'), (2, 2024, 'Teatro');
                INSERT INTO AtividadeExtraHorario (IdAtividade, Inicio, Fim) VALUES (1, '2024-10-08 14:00:00', '2024-10-08 15:00:00'), (1, '2024-10-15 14:00:00', '2024-10-15 15:00:00'),
                    (1, '2024-11-05 14:00:00', '2024-11-05 15:00:00');
                INSERT INTO AtividadeExtraMatricula (IdAtividade, IdAluno, DataInicio, DataFim) VALUES (1, 1, '2024-10-01', NULL), (1, 2, '2024-10-01', '2024-10-10')");
            // Billing is reported as off until a billing plan row exists.
            Assert.False((bool)host.GetJson("api/inovaralunos/atividadesextra/faturacao/ligado/2024")["Value"]);
            host.Execute("INSERT INTO AtividadeExtraPlanoFaturacao (IdAtividade, PrecoMensal, PrecoSessao) VALUES (1, 20, 2.5)");
            Assert.True((bool)host.GetJson("api/inovaralunos/atividadesextra/faturacao/ligado/2024")["Value"]);

            var meses = host.GetJson("api/inovaralunos/atividadesextra/faturacao/planos/2024")["Value"].Single()["Meses"];
            // The plan charges 20 a month plus 2.5 a session. In October, student 1 pays 20 + 2 ×
            // 2.5 = 25, and student 2, whose enrolment ends on 10 October, pays 20 + 2.5 = 22.5,
            // giving 47.5 for 2 students. In November, student 1 alone pays 20 + 2.5 = 22.5.
            Assert.Equal(new[] { 47.5m, 22.5m }, meses.Select(m => (decimal)m["Valor"]));
            Assert.Equal(new[] { 2, 1 }, meses.Select(m => (int)m["Alunos"]));
        }
    }
}
