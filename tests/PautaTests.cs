/*
 * Drives the grade-sheet endpoints through a fresh TestHost that is seeded in the constructor and
 * disposed after each test. The seed holds three classes, one all-covering period, four subjects
 * with their curricular offers, two students and three enrolments. The tests post a sheet and then
 * read it back. They also check that a school setting inserted mid-test changes the student order,
 * and they post single-student outcome requests to see which outcome code the endpoint returns for
 * each set of marks.
 */
using System;
using System.Linq;
using System.Net.Http;
using Newtonsoft.Json.Linq;
using Xunit;

namespace galnevex.API.Tests
{
    public class PautaTests : IDisposable
    {
        /// <summary>
        /// xUnit builds a new class instance for every test, so each test gets its own host and its
        /// own seeded data.
        /// </summary>
        readonly TestHost host = new TestHost().WithTeacher();

        public PautaTests()
        {
            // Class 12 is a basic-level class with offers 71–73, class 20 is a secondary-level
            // class with offers 81–83, and class 30 has no offers. The period runs from 2000 to
            // 2099, so any current date falls inside it. Zé is first in both 12 and 20, and Ana is
            // second in 12 only.
            host.Execute(@"INSERT INTO Turma (Pk_Turma, Fk_Escola, NomeTurma, AnoLectivo, FK_Ano, FK_NivelEnsino) VALUES (12, 1, '7.º A', 2024, 7, 3), (20, 1, '11.º B', 2024, 11, 4), (30, 1, '12.º C', 2024, 12, 4);
                INSERT INTO Organizacao (Id, AnoLetivo, Base, Tipo) VALUES (1, 2024, 1, 0);
                INSERT INTO OrganizacaoPeriodo (Id, IdOrganizacao, Designacao, Inicio, Fim, PeriodoClassico) VALUES (1, 1, '1.º Período', '2000-01-01', '2099-12-31', 1);
                INSERT INTO Disciplina (Pk_Disciplina, NomeExtenso) VALUES (1, 'Português'), (2, 'Matemática'), (3, 'Inglês'), (4, 'Física');
                INSERT INTO OfertaCurricular (Pk_OfertaCurricular, IdTurma, IdDisciplina) VALUES (71, 12, 1), (72, 12, 2), (73, 12, 3), (81, 20, 2), (82, 20, 3), (83, 20, 4);
                INSERT INTO Aluno (Pk_Aluno, Nome, Processo) VALUES (1, 'Zé', 30), (2, 'Ana', 10);
                INSERT INTO Matricula (Pk_Matricula, FK_Aluno, FK_Turma, NumeroOrdemTurma) VALUES (11, 1, 12, 1), (12, 2, 12, 2), (21, 1, 20, 1)");
        }

        public void Dispose() => host.Dispose();

        /// <summary>
        /// Each tuple becomes one assessment with final mark CF. For example, Aluno(11, 1, (71,
        /// "4")) gives enrolment 11 a single assessment of "4" on offer 71. IdTurma is always 12.
        /// </summary>
        static object Aluno(int idMatricula, int idAluno, params (int oferta, string cf)[] notas) => new
        {
            IdMatricula = idMatricula, IdAluno = idAluno, IdTurma = 12,
            Avaliacoes = notas.Select(n => new { IdOfertaCurricular = n.oferta, CF = n.cf }).ToArray()
        };

        [Fact]
        public void AClassGradeSheetIsSavedAndReadBackWithItsMarks()
        {
            // Offer 73 is left out for both students, so English stays without a mark.
            var guardar = new { IdTurma = 12, Notas = new[] { Aluno(11, 1, (71, "4"), (72, "2")), Aluno(12, 2, (71, "5")) } };
            Assert.True((bool)TestHost.Json(host.Authenticated(HttpMethod.Post, "api/inovaralunos/areadocente/avaliacoes/pauta/save", guardar))["Ok"]);

            // The same route is requested again below. Changing its second segment from 3 to 0
            // makes the request fail.
            var pauta = host.GetJson("api/inovaralunos/areadocente/avaliacoes/pauta/false/3/12/1/2024/false")["Value"];
            // With no school setting, students follow NumeroOrdemTurma (Zé 1, Ana 2) rather than
            // their names.
            Assert.Equal(new[] { "Zé", "Ana" }, pauta["Alunos"].Select(a => (string)a["NomeAluno"]));
            var ze = pauta["Alunos"][0]["Avaliacoes"];
            // The English offer Zé was never given shows an empty CF, followed by his saved 2 in
            // Maths and 4 in Portuguese.
            Assert.Equal(",2,4", string.Join(",", ze.Select(a => (string)a["CF"])));
            Assert.Equal(new[] { "1", "2", "3", "4", "5" }, ze[2]["NotasPossiveis"].Select(n => (string)n));
            Assert.Equal(5, ze[0]["NotasPossiveis"].Count());
            // The JSON property order of AverbamentosBasico is part of what is asserted.
            Assert.Equal(new[] { "--", "T", "NT" }, ((JObject)pauta["Alunos"][0]["AverbamentosBasico"]).Properties().Select(p => p.Name));

            // The setting takes effect on the next GET without rebuilding the host.
            host.Execute("INSERT INTO Configuracao (Fk_Escola, OrdenarPautasAlfabeticamente) VALUES (1, 1)");
            Assert.Equal("Ana", (string)host.GetJson("api/inovaralunos/areadocente/avaliacoes/pauta/false/3/12/1/2024/false")["Value"]["Alunos"][0]["NomeAluno"]);
            Assert.False((bool)host.GetJson("api/inovaralunos/areadocente/avaliacoes/pauta/false/0/12/1/2024/false")["Ok"]);
        }

        [Fact]
        public void ASecondarySubjectWhoseMatrixHasNoAssessmentIsExcluded()
        {
            // Only Physics is flagged, and the flag sits on the subject itself.
            host.Execute("UPDATE Disciplina SET SemAvaliacao = 1 WHERE Pk_Disciplina = 4");
            // Only Zé is enrolled in class 20, so Single holds.
            var avaliacoes = host.GetJson("api/inovaralunos/areadocente/avaliacoes/pauta/true/3/20/1/2024/false")["Value"]["Alunos"].Single()["Avaliacoes"];
            // The subjects come back sorted by name, not by offer id: Physics is offer 83 but is
            // listed first.
            Assert.Equal("Física:True,Inglês:False,Matemática:False", string.Join(",", avaliacoes.Select(a => a["NomeDisciplina"] + ":" + a["ExcluidaAvaliacao"])));
        }

        [Fact]
        public void BasicOutcomeHoldsBackWithPortugueseAndMathematicsBelowThree()
        {
            // Portuguese is fixed at 2 and only Maths varies. The incoming Averbamento "Transita"
            // shows that the endpoint recomputes the outcome instead of echoing it.
            object Pedido(string mat) => new
            {
                IsSecundario = false, IdDisciplina = 72,
                Aluno = new
                {
                    IdNivel = 8, Averbamento = "Transita",
                    Avaliacoes = new[] { new { IdOfertaCurricular = 71, NomeDisciplina = "Português", CF = "2" }, new { IdOfertaCurricular = 72, NomeDisciplina = "Matemática", CF = mat } }
                }
            };

            // Portuguese 2 together with Maths 2 gives "Não Transita".
            var retido = TestHost.Json(host.Authenticated(HttpMethod.Post, "api/inovaralunos/areadocente/avaliacoes/pauta/averbamento", Pedido("2")));
            Assert.Equal("Não Transita", (string)retido["Averbamento"]);
            Assert.False((bool)retido["AverbamentoComSituacaoIncorreta"]);
            // Raising Maths to 3 while Portuguese stays at 2 keeps "Transita", so one core mark
            // below three is not enough to hold the student back.
            Assert.Equal("Transita", (string)TestHost.Json(host.Authenticated(HttpMethod.Post, "api/inovaralunos/areadocente/avaliacoes/pauta/averbamento", Pedido("3")))["Averbamento"]);
        }

        [Fact]
        public void SecondaryOutcomeCountsDisciplinesBelowTenAndWaitsForExams()
        {
            // Offers 81–83 map to matrices 2–4. Only the first carries an external-exam flag, and
            // its exam mark is "--". The class defaults to 20.
            object Pedido(int a, int b, int c, bool exame, int idTurma = 20) => new
            {
                IsSecundario = true,
                Aluno = new
                {
                    IdTurma = idTurma,
                    Avaliacoes = new object[]
                    {
                        new { IdOfertaCurricular = 81, IdMatrizCurricular = 2, CF = a.ToString(), ExameExterno = exame, NotaExame1 = "--" },
                        new { IdOfertaCurricular = 82, IdMatrizCurricular = 3, CF = b.ToString() },
                        new { IdOfertaCurricular = 83, IdMatrizCurricular = 4, CF = c.ToString() }
                    }
                }
            };

            // With marks 9, 8 and 14, two disciplines are below ten, giving code 1 with AV NP, NP,
            // P.
            var resultado = TestHost.Json(host.Authenticated(HttpMethod.Post, "api/inovaralunos/areadocente/avaliacoes/pauta/averbamento", Pedido(9, 8, 14, false)));
            Assert.Equal(1, (int)resultado["IdAverbamento"]);
            Assert.Equal("NP,NP,P", string.Join(",", resultado["Avaliacoes"].Select(a => (string)a["AV"])));
            // With marks 9, 8 and 7, three disciplines are below ten, giving code 2.
            Assert.Equal(2, (int)TestHost.Json(host.Authenticated(HttpMethod.Post, "api/inovaralunos/areadocente/avaliacoes/pauta/averbamento", Pedido(9, 8, 7, false)))["IdAverbamento"]);
            // All three marks pass, but the exam flag with exam mark "--" yields code 6.
            Assert.Equal(6, (int)TestHost.Json(host.Authenticated(HttpMethod.Post, "api/inovaralunos/areadocente/avaliacoes/pauta/averbamento", Pedido(12, 12, 12, true)))["IdAverbamento"]);
            // The same passing marks with no exam, sent for class 30 (year 12, no offers), give
            // code 3.
            Assert.Equal(3, (int)TestHost.Json(host.Authenticated(HttpMethod.Post, "api/inovaralunos/areadocente/avaliacoes/pauta/averbamento", Pedido(12, 12, 12, false, 30)))["IdAverbamento"]);
        }
    }
}
