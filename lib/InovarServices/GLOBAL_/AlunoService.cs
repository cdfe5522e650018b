/*
 * Reads and saves students' data in the Aluno table and searches them by process number or by
 * name. Both searches share the Procura query, which attaches each student's enrolment and class
 * in the school year asked, or marks the student as not enrolled. DaAlunosProcuraPorProcessos also
 * adds a row for each number that has no student. Saving addresses writes a log entry through
 * LogService after the connection is closed. A second AlunoService, in another namespace, reads a
 * student's photo.
 */
using Dapper;
using InovarDal;
using InovarMais.Core.Shared;
using InovarServices.DALDTOs;
using System.Collections.Generic;
using System.Data;
using System.Linq;

namespace InovarServices.DALDTOs
{
    /// <summary>A student found by a search, with their enrolment in the year searched.</summary>
    public class DTOProcuraAlunos
    {
        public int PK_Aluno { get; set; }
        public int Processo { get; set; }
        public string Nome { get; set; }
        public int FK_Matricula { get; set; }
        public int FK_Turma { get; set; }
        public string Turma { get; set; }
        public string Ano { get; set; }
        public string Escola { get; set; }
        /// <summary>
        /// The class's application, 0 when the student has no class in the year.
        /// </summary>
        public AppItem AppItem { get; set; }
        /// <summary>
        /// "Encontrado", "Sem matrícula no ano letivo" or "Processo não encontrado", as the
        /// searches set it.
        /// </summary>
        public string ResultadoProcura { get; set; }
    }
}

namespace InovarServices.GLOBAL_
{
    /// <summary>A student's address and those of the father and mother.</summary>
    public class AlunoIdentificacao
    {
        public int Pk_Aluno { get; set; }
        public string Residencia { get; set; }
        public int Id_Codigo_Postal { get; set; }
        public string MoradaPai { get; set; }
        public string CP4Pai { get; set; }
        public string CP3Pai { get; set; }
        public string CPLocalidadePai { get; set; }
        public string MoradaMae { get; set; }
        public string CP4Mae { get; set; }
        public string CP3Mae { get; set; }
        public string CPLocalidadeMae { get; set; }
    }

    public class AlunoService
    {
        /// <summary>
        /// Shared column list, so the select matches the AlunoIdentificacao properties by name.
        /// </summary>
        const string ColunasIdentificacao = "Pk_Aluno, Residencia, Id_Codigo_Postal, MoradaPai, CP4Pai, CP3Pai, CPLocalidadePai, MoradaMae, CP4Mae, CP3Mae, CPLocalidadeMae";

        public AlunoIdentificacao DaDadosAluno(int processo)
        {
            using (var db = Connections.Open("InovarGlobal"))
            {
                // First throws when no student has that process number; when several do, the first
                // row returned is used.
                return db.Query<AlunoIdentificacao>($"SELECT {ColunasIdentificacao} FROM Aluno WHERE Processo = @processo", new { processo }).First();
            }
        }

        /// <summary>Saves the student's addresses (and the photo when one is given), logged under the key.</summary>
        public void GravaAlunoBasico(AlunoIdentificacao aluno, byte[] foto, byte[] fotoEE, string userName, string ip, string chaveLog, int userId, bool validaDados)
        {
            using (var db = Connections.Open("InovarGlobal"))
            {
                // Every address field is overwritten from the object, nulls included, matched by
                // Pk_Aluno.
                db.Execute(@"UPDATE Aluno SET Residencia = @Residencia, Id_Codigo_Postal = @Id_Codigo_Postal, MoradaPai = @MoradaPai, CP4Pai = @CP4Pai, CP3Pai = @CP3Pai,
                    CPLocalidadePai = @CPLocalidadePai, MoradaMae = @MoradaMae, CP4Mae = @CP4Mae, CP3Mae = @CP3Mae, CPLocalidadeMae = @CPLocalidadeMae WHERE Pk_Aluno = @Pk_Aluno", aluno);
                // A null photo leaves the stored one as it is.
                if (foto != null)
                    db.Execute("UPDATE Aluno SET Foto = @foto WHERE Pk_Aluno = @Pk_Aluno", new { foto, aluno.Pk_Aluno });
            }
            // The log entry is written only once both updates have run without an exception.
            new EnsinoBasico.LogService(userName, ip).SetLog(chaveLog, "Dados do aluno alterados: " + aluno.Pk_Aluno);
        }

        /// <summary>
        /// The parenthesised join ties an enrolment only to a class of the year asked, so a student
        /// without one still comes back, with FK_Matricula, FK_Turma and AppItem 0, a null class,
        /// year and school, and "Sem matrícula no ano letivo". A student with two enrolments in the
        /// year gives two rows.
        /// </summary>
        const string Procura = @"SELECT a.Pk_Aluno AS PK_Aluno, a.Processo, a.Nome, IFNULL(m.Pk_Matricula, 0) AS FK_Matricula, IFNULL(t.Pk_Turma, 0) AS FK_Turma,
                t.NomeTurma AS Turma, t.AnoEscolar AS Ano, e.NomeImpressao AS Escola, IFNULL(t.AppItem, 0) AS AppItem,
                CASE WHEN t.Pk_Turma IS NULL THEN 'Sem matrícula no ano letivo' ELSE 'Encontrado' END AS ResultadoProcura
            FROM Aluno a LEFT JOIN (Matricula m JOIN Turma t ON t.Pk_Turma = m.FK_Turma AND t.AnoLectivo = @anoLetivo) ON m.FK_Aluno = a.Pk_Aluno
            LEFT JOIN Escola e ON e.Pk_Escola = t.Fk_Escola";

        /// <summary>The next process number: one above the highest given.</summary>
        public int DaNumeroProcessoDisponivel(int pkEscola)
        {
            using (var db = Connections.Open("InovarGlobal"))
            {
                // Taken over the whole Aluno table, whatever school is passed; an empty table
                // gives 1. Example: highest 1520 gives 1521.
                return db.ExecuteScalar<int>("SELECT IFNULL(max(Processo), 0) + 1 FROM Aluno");
            }
        }

        public bool VerificaProcessoExiste(int processo, int pkEscola)
        {
            using (var db = Connections.Open("InovarGlobal"))
            {
                return db.ExecuteScalar<int>("SELECT count(*) FROM Aluno WHERE Processo = @processo", new { processo }) > 0;
            }
        }

        /// <summary>Each process number searched: its student and enrolment in the year, or why there is none.</summary>
        public List<DTOProcuraAlunos> DaAlunosProcuraPorProcessos(List<int> processos, int anoLetivo)
        {
            using (var db = Connections.Open("InovarGlobal"))
            {
                // A null list is searched as an empty one, so no student is found.
                var encontrados = db.Query<DTOProcuraAlunos>(Procura + " WHERE a.Processo IN @processos ORDER BY a.Processo",
                    new { processos = processos ?? new List<int>(), anoLetivo }).ToList();
                // Found students come first, by process number, followed by one stub row for each
                // number searched that matched no student, in the order given. Example: [10, 99]
                // with only 10 present gives the row for 10, then a "Processo não encontrado" row
                // for 99.
                return encontrados.Concat((processos ?? new List<int>()).Where(p => encontrados.All(e => e.Processo != p))
                    .Select(p => new DTOProcuraAlunos { Processo = p, ResultadoProcura = "Processo não encontrado" })).ToList();
            }
        }

        /// <summary>The students whose name holds the text, with their enrolment in the year.</summary>
        public List<DTOProcuraAlunos> DaAlunosProcuraPorNome(string nome, int anoLetivo)
        {
            using (var db = Connections.Open("InovarGlobal"))
            {
                // The name is wrapped as '%' || nome || '%' for a substring match, so % or _ in it
                // act as wildcards; a null name makes the pattern null and matches nothing.
                return db.Query<DTOProcuraAlunos>(Procura + " WHERE a.Nome LIKE '%' || @nome || '%' ORDER BY a.Nome",
                    new { nome, anoLetivo }).ToList();
            }
        }
    }
}

namespace InovarServices.EnsinoBasico
{
    public class AlunoService
    {
        public byte[] DaFoto(int idAluno)
        {
            using (var db = Connections.Open("InovarGlobal"))
            {
                // Null when there is no such student or no photo is stored.
                return db.ExecuteScalar<byte[]>("SELECT Foto FROM Aluno WHERE Pk_Aluno = @idAluno", new { idAluno });
            }
        }
    }
}
