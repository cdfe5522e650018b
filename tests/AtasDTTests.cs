/*
 * Integration tests for class-director minutes. They cover teaching-team meetings with their
 * agenda, attachments and the subjects of every class a minute covers. They also cover guardian
 * meetings filtered by application and, optionally, by whether text was written. The seed puts
 * attachments of both meeting kinds in one table, so each listing must pick only its own Tipo.
 */
using System;
using System.Linq;
using Xunit;

namespace galnevex.API.Tests
{
    public class AtasDTTests : IDisposable
    {
        readonly TestHost host = new TestHost().WithTeacher();

        public AtasDTTests()
        {
            // Minute 1 is locked and has an agenda, an attachment and a link to class 13. The
            // ReuniaoEE attachment with IdActa 7 belongs to guardian meeting 7. Guardian meeting 8
            // has no text.
            host.Execute(@"INSERT INTO EquipaPedagogicaActa (Pk_EquipaPedagogicaActas, IdTurma, Data, Hora, NumeroAta, TextoActa, ActaBloqueada) VALUES
                    (1, 12, '2024-10-01 00:00:00', '17:00', 1, 'Reunião intercalar', 1), (2, 12, '2024-12-18 00:00:00', '16:00', 2, NULL, 0);
                INSERT INTO EquipaPedagogicaActaOrdemTrabalho (IdActa, TextoTrabalho) VALUES (1, 'Avaliação'), (1, 'Outros');
                INSERT INTO EquipaPedagogicaActaTurma (IdActa, IdTurma) VALUES (1, 13);
                INSERT INTO AnexoActa (Tipo, IdActa, File, FileNAme, Num) VALUES ('EquipaPedagogica', 1, X'01', 'a.pdf', 1), ('ReuniaoEE', 7, X'02', 'ee.pdf', 1);
                INSERT INTO ReuniaoEncarregadoEducacao (PK_ReuniaoEncarregadoDeEducacao, IdTurma, App, Data, NumAta, TextoAta) VALUES
                    (7, 12, 2, '2024-10-03 18:30:00', 1, 'Apresentação'), (8, 12, 2, '2024-11-03 18:30:00', 2, NULL);
                INSERT INTO ReuniaoEncarregadoEducacaoOrdemTrabalho (FK_ReuniaoEncarregadoEducacao, OrdemTrabalho) VALUES (7, 'Boas-vindas');
                INSERT INTO Disciplina (Pk_Disciplina, NomeExtenso) VALUES (5, 'Matemática'), (6, 'Inglês');
                INSERT INTO OfertaTurno (Id, IdTurma, AnoLetivo, IdDisciplina) VALUES (50, 12, 2024, 5), (60, 13, 2024, 6);");
        }

        public void Dispose() => host.Dispose();

        [Fact]
        public void TeachingTeamMinutesWithFilesAndAgenda()
        {
            var atas = host.GetJson("api/inovaralunos/turmas/atasDT/reuniaoCT/all/12")["Value"];
            // Minute 2 (18 December) is listed before minute 1 (1 October).
            Assert.Equal(new[] { 2, 1 }, atas.Select(a => (int)a["IdAta"]));
            Assert.True((bool)atas[1]["TemAnexos"]);
            Assert.Equal("a.pdf", (string)atas[1]["Ficheiros"][0]["FileName"]);

            var ata = host.GetJson("api/inovaralunos/turmas/atasDT/reuniaoCT/1")["Value"];
            // ActaBloqueada = 1 is reported as Encerrada.
            Assert.True((bool)ata["Encerrada"]);
            Assert.Equal(new[] { "Avaliação", "Outros" }, ata["OrdemTrabalho"].Select(o => (string)o["Texto"]));
            Assert.False((bool)host.GetJson("api/inovaralunos/turmas/atasDT/reuniaoCT/99")["Ok"]);

            // Minute 1 covers class 12 and, through EquipaPedagogicaActaTurma, class 13. The
            // subjects of both classes' offers are therefore listed: Matemática from class 12 and
            // Inglês from class 13.
            var disciplinas = host.GetJson("api/inovaralunos/turmas/atasDT/eb111/disciplinas/1")["Value"];
            Assert.Equal(new[] { "Matemática", "Inglês" }, disciplinas.Select(d => (string)d["Nome"]));
        }

        [Fact]
        public void GuardianMeetingsSplitDateAndTimeAndCanKeepOnlyWrittenOnes()
        {
            var todas = host.GetJson("api/inovaralunos/turmas/atasDT/reuniaoEE/12/2/false")["Value"];
            Assert.Equal(new[] { 8, 7 }, todas.Select(a => (int)a["IdAta"]));
            // Data keeps only the date part of '2024-10-03 18:30:00'.
            Assert.Equal(new DateTime(2024, 10, 3), (DateTime)todas[1]["Data"]);
            Assert.Equal("Boas-vindas", (string)todas[1]["OrdemTrabalho"][0]["Texto"]);
            Assert.Equal("ee.pdf", (string)todas[1]["Ficheiros"][0]["FileName"]);

            // With the last flag true, only meetings with written text are kept, so meeting 8
            // (TextoAta NULL) drops out. For App 0 there are no meetings and the call is not Ok.
            Assert.Equal(7, (int)host.GetJson("api/inovaralunos/turmas/atasDT/reuniaoEE/12/2/true")["Value"].Single()["IdAta"]);
            Assert.False((bool)host.GetJson("api/inovaralunos/turmas/atasDT/reuniaoEE/12/0/true")["Ok"]);
        }
    }
}
