/*
 * Integration tests for letters sent by a class director. The constructor seeds school 1, teacher
 * 4 as director of class 900, and two postal codes. It also seeds student Rui Costa and guardian
 * Maria Costa, both at postal code 5, the enrolment linking them, and a record type named
 * Comunicação. One test takes a letter through preview, save, listing, printing, archiving and
 * recovery; the other checks who may edit addresses and whose data each save writes. Post prefixes
 * the letters route, Oficio builds a letter for one recipient, and EPdf checks that Base64 content
 * decodes to a PDF.
 */
using System;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using Newtonsoft.Json.Linq;
using Xunit;

namespace galnevex.API.Tests
{
    public class OficiosTests : IDisposable
    {
        readonly TestHost host = new TestHost().WithTeacher();
        const string Api = "api/inovaralunos/oficios/";

        public OficiosTests()
        {
            host.Execute(@"INSERT INTO Escola (Pk_Escola, NomeImpressao, Morada) VALUES (1, 'Escola Sede', 'Rua da Escola');
                INSERT INTO Professor (Pk_Professor, Fk_Utilizador, Nome) VALUES (4, 7, 'Ana');
                INSERT INTO Turma (Pk_Turma, Fk_Escola, FK_DirectorTurma) VALUES (900, 1, 4);
                INSERT INTO CodigoPostal (Id, CodPostal4, CodPostal3, Localidade) VALUES (5, '4700', '123', 'Braga'), (6, '4710', '001', 'Gualtar');
                INSERT INTO Aluno (Pk_Aluno, Nome, Processo, Residencia, Id_Codigo_Postal) VALUES (1, 'Rui Costa', 101, 'Rua A', 5);
                INSERT INTO EncarregadoEducacao (Id, Nome, Tipo, Residencia, Fk_CodigoPostal) VALUES (3, 'Maria Costa', 2, 'Rua B', 5);
                INSERT INTO Matricula (Pk_Matricula, FK_Aluno, FK_Turma, NumeroOrdemTurma, FK_EncarregadoEducacao) VALUES (11, 1, 900, 1, 3);
                INSERT INTO TipoRegisto (Id, Designacao) VALUES (1, 'Comunicação')");
        }

        public void Dispose() => host.Dispose();

        JToken Post(string url, object body) => TestHost.Json(host.Authenticated(HttpMethod.Post, Api + url, body));

        object Oficio(JToken destinatario) => new { App = 2, IdProfessor = 4, IdTurma = 900, Assunto = "Reunião", Mensagem = "<p>Reunião de pais às 18h.</p>",
            Data = new DateTime(2024, 10, 8), DataComunicacao = new DateTime(2024, 10, 8), Destinatarios = new[] { destinatario } };

        /// <summary>
        /// The decoded bytes are read as ASCII and must begin with the PDF header "%PDF".
        /// </summary>
        static bool EPdf(JToken bytes) => Encoding.ASCII.GetString(Convert.FromBase64String((string)bytes)).StartsWith("%PDF");

        [Fact]
        public void ALetterIsPreviewedSentToStudentAndGuardianListedPrintedArchivedAndRecovered()
        {
            // Class 900 has one recipient. The guardian's postal code is given as
            // CodPostal4-CodPostal3, here 4700-123.
            var destinatario = host.GetJson(Api + "destinatarios/2/900")["Value"].Single();
            Assert.Equal("4700-123", (string)destinatario["EE"]["CodPostal"]);
            // Setting both flags asks for one letter to the student and one to the guardian.
            destinatario["ParaAluno"] = true;
            destinatario["ParaEE"] = true;

            var previsao = Post("previsualizar", Oficio(destinatario));
            Assert.True(EPdf(previsao["Value"]["File"]));
            // A recipient with no data gives 204 No Content instead of a PDF.
            Assert.Equal(HttpStatusCode.NoContent, host.Authenticated(HttpMethod.Post, Api + "previsualizar", Oficio(new JObject())).StatusCode);
            var comLetra = JObject.FromObject(Oficio(destinatario));
            // A message carrying an inline font style must still render to a PDF.
            comLetra["Mensagem"] = "<p style=\"font-family: Arial\">Reunião de pais às 18h.</p>";
            Assert.True(EPdf(Post("previsualizar", comLetra)["Value"]["File"]));

            Assert.True((bool)Post("save", Oficio(destinatario))["Ok"]);
            // One attachment is stored per recipient. A director record is also written, with the
            // HTML tags stripped from the text.
            Assert.Equal(2, host.Scalar<int>("SELECT COUNT(*) FROM AnexoComunicacao"));
            Assert.Equal(1, host.Scalar<int>("SELECT COUNT(*) FROM RegistoDirectorTurma WHERE FK_Matricula = 11 AND Tipo = 'Comunicação' AND Texto = 'Reunião de pais às 18h.'"));

            var oficio = host.GetJson(Api + "all/900/4/2")["Value"].Single();
            // The listing keeps the message with its HTML.
            Assert.Equal("<p>Reunião de pais às 18h.</p>", (string)oficio["Mensagem"]);
            var ee = oficio["Destinatarios"].Single()["EE"];
            Assert.True((bool)ee["Gerado"]);
            // Printing uses the guardian's communication id; the file name is the student's name
            // followed by _EE.
            var impresso = host.GetJson(Api + "print/" + (int)ee["IdComunicacao"])["Value"];
            Assert.Equal("Rui Costa_EE.pdf", (string)impresso["FileName"]);
            Assert.True(EPdf(impresso["File"]));
            // Id 0 matches no communication and gives 204.
            Assert.Equal(HttpStatusCode.NoContent, host.Get(Api + "print/0", "T1", "Docente").StatusCode);

            Assert.True((bool)Post("arquivar", new { IdOficio = (string)oficio["IdOficio"], IdTurma = 900, IdProfessor = 4, App = 2 })["Ok"]);
            // Once the only letter is archived, the active list answers Ok false instead of an
            // empty list.
            Assert.False((bool)host.GetJson(Api + "all/900/4/2")["Ok"]);
            Assert.Equal("Reunião", (string)host.GetJson(Api + "arquivados/900/4/2")["Value"].Single()["Assunto"]);
            // Recovery takes a list of ids and brings the letter back into the active list with
            // the same IdOficio.
            Assert.True((bool)Post("recuperar", new { Ids = new[] { (string)oficio["IdOficio"] }, IdTurma = 900, IdProfessor = 4, App = 2 })["Ok"]);
            Assert.Equal((string)oficio["IdOficio"], (string)host.GetJson(Api + "all/900/4/2")["Value"].Single()["IdOficio"]);
        }

        [Fact]
        public void AddressesAreEditedByTheClassDirectorOnlyWhenTheClassAllowsIt()
        {
            // Teacher 5 is not the class director and is refused as sensitive data. Director 4 is
            // refused until the class config sets DTEditaIdent.
            Assert.Equal("Não pode aceder a dados sensíveis.", (string)host.GetJson(Api + "podeeditar/900/5/2")["Message"]);
            Assert.StartsWith("Não tem permissões para editar estes dados.", (string)host.GetJson(Api + "podeeditar/900/4/2")["Message"]);
            host.Execute("INSERT INTO DadosExtraTurma (IdTurma, Tipo, Json) VALUES (900, 'ConfigTurmaAluno', '{\"DTEditaIdent\":true}')");
            Assert.True((bool)host.GetJson(Api + "podeeditar/900/4/2")["Value"]);

            var dados = new { NumeroProcesso = 101, IdMatricula = 11, App = 2, Aluno = new { Residencia = "Rua Nova", IdCodPostal = 6 }, EE = new { Id = 3, Residencia = "Rua da Mãe", IdCodPostal = 6 } };
            // The student save changes only the student's address; the guardian's Residencia stays
            // Rua B.
            Assert.True((bool)Post("aluno/dados/save", dados)["Ok"]);
            Assert.Equal("Rua Nova", host.Scalar<string>("SELECT Residencia FROM Aluno WHERE Pk_Aluno = 1"));
            Assert.Equal("Rua B", host.Scalar<string>("SELECT Residencia FROM EncarregadoEducacao WHERE Id = 3"));
            Assert.True((bool)Post("ee/dados/save", dados)["Ok"]);
            Assert.Equal("Rua da Mãe", host.Scalar<string>("SELECT Residencia FROM EncarregadoEducacao WHERE Id = 3"));
            // The guardian save is expected to also set the student's CPLocalidadeMae to Gualtar,
            // the locality of postal code 6.
            Assert.Equal("Gualtar", host.Scalar<string>("SELECT CPLocalidadeMae FROM Aluno WHERE Pk_Aluno = 1"));
            // Process number 999 matches no student, so the save fails with this message.
            Assert.Equal("Problemas ao gravar edição de dados de aluno.", (string)Post("aluno/dados/save", new { NumeroProcesso = 999, Aluno = new { } })["Message"]);
        }
    }
}
