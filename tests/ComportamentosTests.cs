/*
 * Drives the behaviour-record endpoints for enrolments over HTTP against a seeded test host:
 * listing grades, saving a record, listing records by date range, and the rules on who may change
 * or delete one. Each test starts from the constructor's seed, which has two teachers, one class
 * directed by teacher 4, one enrolled student and two grades. It then adds its own rows through
 * SQL and checks both the JSON replies and the table counts.
 */
using System;
using System.Linq;
using System.Net.Http;
using Xunit;

namespace galnevex.API.Tests
{
    public class ComportamentosTests : IDisposable
    {
        /// <summary>
        /// xUnit builds a new instance for each test, so each test gets its own host and seed, and
        /// Dispose releases them.
        /// </summary>
        readonly TestHost host = new TestHost().WithTeacher();

        public ComportamentosTests()
        {
            host.Execute(@"INSERT INTO Professor (Pk_Professor, Fk_Utilizador, Nome) VALUES (3, 7, 'Ana'), (4, 8, 'Rui');
                INSERT INTO Turma (Pk_Turma, Fk_Escola, NomeTurma, AnoLectivo, AnoEscolar, FK_DirectorTurma) VALUES (12, 1, 'A', 2024, '7.º', 4);
                INSERT INTO Aluno (Pk_Aluno, Nome, Processo) VALUES (1, 'Zé Silva', 30);
                INSERT INTO Matricula (Pk_Matricula, FK_Aluno, FK_Turma) VALUES (11, 1, 12);
                INSERT INTO GrauComportamento (App, Grau, Descricao, Positiva) VALUES (2, 1, 'Grave', 0), (2, 2, 'Exemplar', 1)");
        }

        public void Dispose() => host.Dispose();

        /// <summary>
        /// Request body for the save endpoint. Id 0 asks for a new record, while a nonzero id such
        /// as 5 targets an existing row. The enrolment, student, class, app and grade values all
        /// point at the seeded rows.
        /// </summary>
        object Registo(int id = 0) => new
        {
            Id = id, IdMatricula = 11, IdAluno = 1, IdTurma = 12, App = 2, AnoLetivo = 2024, Data = new DateTime(2024, 10, 8),
            Hora = "10:00", Local = "Sala A1", Grau = 1, GrauDescricao = "Grave", Comportamento = "Perturbou a aula"
        };

        [Fact]
        public void ATeacherRecordsBehaviourAndSeesItListed()
        {
            // The two grades of app 2 come back in grade order, 1 then 2.
            Assert.Equal(new[] { "Grave", "Exemplar" }, host.GetJson("api/inovaralunos/comportamentos/alunos/graus/2/12")["Value"].Select(g => (string)g["Descricao"]));

            var gravado = TestHost.Json(host.Authenticated(HttpMethod.Post, "api/inovaralunos/comportamentos/alunos/save", Registo()));
            Assert.True((bool)gravado["Ok"]);

            // The October range contains the record's day, so exactly one row comes back. It names
            // teacher 3 (user 7) as author, which shows the save took its author from the
            // authenticated teacher; that is also why CanEdit is true.
            var lista = host.GetJson("api/inovaralunos/comportamentos/alunos/lista/2024/2024-10-01/2024-10-31")["Value"];
            var registo = lista.Single();
            Assert.Equal("Zé Silva", (string)registo["AlunoNome"]);
            Assert.Equal("Ana", (string)registo["Professor"]);
            Assert.True((bool)registo["CanEdit"]);
            // The November range excludes the record and yields an empty list.
            Assert.Empty(host.GetJson("api/inovaralunos/comportamentos/alunos/lista/2024/2024-11-01/2024-11-30")["Value"]);
            // Unparseable dates still yield a JSON reply, with Ok false rather than an error
            // status.
            Assert.False((bool)host.GetJson("api/inovaralunos/comportamentos/alunos/lista/2024/ontem/hoje")["Ok"]);
        }

        [Fact]
        public void OnlyTheAuthorOrTheClassDirectorChangesARecord()
        {
            // Record 5 is authored by user 8, which is teacher 4, so the authenticated user 7 is
            // neither its author nor, yet, the class director.
            host.Execute(@"INSERT INTO MatriculaComportamentoAluno (Pk_MatriculaComportamentoAluno, Fk_Matricula, FK_Aluno, FK_Turma, AppItem, AnoLetivo, Data, IdUtilizador, Comportamento, Grau)
                VALUES (5, 11, 1, 12, 2, 2024, '2024-10-08', 8, 'Faltou ao respeito', 1)");

            Assert.Equal("Só quem registou o comportamento o pode alterar.", (string)TestHost.Json(host.Authenticated(HttpMethod.Post, "api/inovaralunos/comportamentos/alunos/save", Registo(5)))["Message"]);
            Assert.False((bool)TestHost.Json(host.Authenticated(HttpMethod.Post, "api/inovaralunos/comportamentos/alunos/eliminar", 5))["Ok"]);

            // Without a WHERE this changes every class, and here that is only class 12. Making
            // teacher 3 the director is enough for the same delete to pass.
            host.Execute("UPDATE Turma SET FK_DirectorTurma = 3");
            Assert.True((bool)TestHost.Json(host.Authenticated(HttpMethod.Post, "api/inovaralunos/comportamentos/alunos/eliminar", 5))["Ok"]);
            Assert.Equal(0, host.Scalar<int>("SELECT count(*) FROM MatriculaComportamentoAluno"));
        }

        [Fact]
        public void ARecordTheDirectionKnowsIsDeletedOnlyWithAnEmailToIt()
        {
            // The current user is this record's author, yet ConhecimentoDirecao set to 1 still
            // blocks the delete while app 2 has no email settings.
            host.Execute(@"INSERT INTO MatriculaComportamentoAluno (Pk_MatriculaComportamentoAluno, Fk_Matricula, FK_Aluno, FK_Turma, AppItem, AnoLetivo, Data, IdUtilizador, Comportamento, Grau, ConhecimentoDirecao)
                VALUES (6, 11, 1, 12, 2, 2024, '2024-10-08', 7, 'Caso grave', 1, 1)");

            Assert.False((bool)TestHost.Json(host.Authenticated(HttpMethod.Post, "api/inovaralunos/comportamentos/alunos/eliminar", 6))["Ok"]);
            Assert.Equal(1, host.Scalar<int>("SELECT count(*) FROM MatriculaComportamentoAluno"));

            // Once sender and direction addresses are configured for app 2, the same delete
            // succeeds and the row is gone.
            host.Execute("INSERT INTO ConfiguracaoAplicacao (App, Nome, Valor) VALUES (2, 'EmailRemetente', 'escola@escola.pt'), (2, 'EmailDirecao', 'direcao@escola.pt')");
            Assert.True((bool)TestHost.Json(host.Authenticated(HttpMethod.Post, "api/inovaralunos/comportamentos/alunos/eliminar", 6))["Ok"]);
            Assert.Equal(0, host.Scalar<int>("SELECT count(*) FROM MatriculaComportamentoAluno"));
        }
    }
}
