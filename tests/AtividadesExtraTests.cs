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
        const string Gestao = "api/inovaralunos/atividadesextra/gestao/";

        public AtividadesExtraTests()
        {
            host.Execute(@"INSERT INTO Professor (Pk_Professor, Fk_Utilizador, Nome) VALUES (4, 7, 'Ana'), (5, 8, 'Bruno');
                INSERT INTO Turma (Pk_Turma, AnoLectivo, FK_Ano, AnoEscolar) VALUES (900, 2024, 5, '5º ano'), (901, 2024, 6, '6º ano'), (902, 2023, 7, '7º ano')");
        }

        public void Dispose() => host.Dispose();

        JToken Post(string url, object body) => TestHost.Json(host.Authenticated(HttpMethod.Post, url, body));

        [Fact]
        public void AnActivityIsSavedWithItsTeachersListedAndDeletedOnlyWithoutEnrolments()
        {
            Assert.Equal("Indique o nome e o ano letivo da atividade.", (string)Post(Gestao + "save", new { AnoLetivo = 2024, Nome = " " })["Message"]);
            Assert.True((bool)Post(Gestao + "save", new { AnoLetivo = 2024, Nome = "Robótica", Vagas = 12, Professores = new[] { 4, 5 }, Anos = new[] { 5, 6 } })["Ok"]);
            Assert.True((bool)Post(Gestao + "save", new { AnoLetivo = 2024, Nome = "Xadrez", IsPercurso = true, Professores = new[] { 5 } })["Ok"]);
            var id = host.Scalar<int>("SELECT Id FROM AtividadeExtra WHERE Nome = 'Robótica'");

            Assert.Equal(new[] { 5, 6 }, host.GetJson(Gestao + id)["Value"]["Anos"].Select(a => (int)a));
            Assert.Equal("Robótica", (string)host.GetJson(Gestao + "atividades/2024/false")["Value"].Single()["Nome"]);
            Assert.Equal(2, host.GetJson(Gestao + "all/2024")["Value"].Count());
            Assert.Equal("Robótica", (string)host.GetJson(Gestao + "byprofessor/4/2024")["Value"].Single()["Nome"]);
            Assert.Equal(new[] { "Ana", "Bruno" }, host.GetJson(Gestao + "professores/" + id)["Value"].Select(p => (string)p["Nome"]));
            Assert.Equal(new[] { "5º ano", "6º ano" }, host.GetJson(Gestao + "anos/2024")["Value"].Select(a => (string)a["Name"]));

            Assert.True((bool)Post(Gestao + "save", new { Id = id, AnoLetivo = 2024, Nome = "Robótica", Vagas = 12, Professores = new[] { 4 } })["Ok"]);
            Assert.DoesNotContain(host.GetJson(Gestao + "byprofessor/5/2024")["Value"], a => (int)a["Id"] == id);

            host.Execute("INSERT INTO AtividadeExtraMatricula (IdAtividade, IdAluno) VALUES (@id, 1)", new { id });
            host.Execute("INSERT INTO AtividadeExtraSumario (IdAtividade, IdProfessor, Data) VALUES (@id, 4, '2024-10-08'), (@id, 4, '2024-12-01')", new { id });
            var analise = host.GetJson(Gestao + "analise/matriculas/2024")["Value"].Single(a => (int)a["IdAtividade"] == id);
            Assert.Equal(1, (int)analise["Inscritos"]);
            Assert.Equal(1, (int)host.GetJson(Gestao + "analise/sumarios/2024/4/2024-10-01/2024-10-31")["Value"].Single()["Sumarios"]);

            Assert.Equal("A atividade tem alunos inscritos.", (string)Post(Gestao + "delete", id)["Message"]);
            Assert.False((bool)host.GetJson(Gestao + "podeapagar/" + id)["Ok"]);
            host.Execute("DELETE FROM AtividadeExtraMatricula");
            Assert.True((bool)Post(Gestao + "delete", id)["Ok"]);
            Assert.False((bool)host.GetJson(Gestao + id)["Ok"]);
        }
    }
}
