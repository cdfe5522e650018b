/*
 * Gathers data for letters to students' guardians and for class-director records. It reads a
 * class's enrolled students with guardian and postcode ids, looks up postcodes and record types in
 * batches, turns a user's email signature into HTML and zips generated files. Director records are
 * written one at a time, and the communications already linked to enrolments are read back by id.
 * Several services here only forward to others and ignore their extra flags. Each database method
 * opens its own InovarGlobal connection and reads its rows fully before the connection closes.
 */
using Dapper;
using InovarDal;
using InovarMais.Core.Shared;
using InovarServices.DALDTOs;
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;

namespace InovarServices.DALDTOs
{
    /// <summary>A student of a class, with the guardian, as letters are addressed.</summary>
    public class DTOAlunoOficios
    {
        public int IdAluno { get; set; }
        public int idMatricula { get; set; }
        public string NomeAluno { get; set; }
        public int NumeroProcesso { get; set; }
        public int NumeroOrdem { get; set; }
        public string ResidenciaAluno { get; set; }
        public int idCPaluno { get; set; }
        /// <summary>
        /// 0 when the enrolment has no guardian, because the query's LEFT JOIN then yields nulls
        /// that IFNULL turns to 0; NomeEE and ResidenciaEE stay null in that case.
        /// </summary>
        public int IdEE { get; set; }
        public string NomeEE { get; set; }
        public string ResidenciaEE { get; set; }
        /// <summary>
        /// Postcode id to look up with UtilService.HashCodigoPostal; 0 when there is no guardian or
        /// the guardian has no postcode.
        /// </summary>
        public int idCPEE { get; set; }
    }

    /// <summary>A guardian: Tipo 1 father, 2 mother, 9 the student.</summary>
    public class DTOEncarregadoEducacao
    {
        public int Id { get; set; }
        public int Tipo { get; set; }
        public string Residencia { get; set; }
        public int Fk_CodigoPostal { get; set; }
    }

    /// <summary>An entry of the class director's record of a student's enrolment.</summary>
    public class DTORegistoDirectorTurma
    {
        public int Id { get; set; }
        public DateTime Data { get; set; }
        public string Tipo { get; set; }
        public int FK_TipoRegisto { get; set; }
        public string Texto { get; set; }
        public int FK_Matricula { get; set; }
        public AppItem App { get; set; }
        /// <summary>
        /// The constructor does not set this, so it stays 0 unless assigned. 0 means no linked
        /// communication, and DaPksRegistoComunicacaoEnviadasAsMatriculas skips such rows.
        /// </summary>
        public int FK_RegistoComunicacao { get; set; }

        /// <summary>
        /// Id is kept on the object, but GravaRegistoDT does not write it; the new row's key comes
        /// from the database.
        /// </summary>
        public DTORegistoDirectorTurma(int id, DateTime data, string tipo, int idTipo, string texto, int idMatricula, AppItem app)
        {
            Id = id;
            Data = data;
            Tipo = tipo;
            FK_TipoRegisto = idTipo;
            Texto = texto;
            FK_Matricula = idMatricula;
            App = app;
        }
    }
}

namespace InovarServices.OFICIOS
{
    public class OficiosCon
    {
        /// <summary>The class's enrolled students (not cancelled) with their guardians.</summary>
        public List<DTOAlunoOficios> DaListaAlunosTurma(int idTurma)
        {
            using (var db = Connections.Open("InovarGlobal"))
            {
                // The LEFT JOIN keeps students with no guardian, and only enrolments without a
                // cancellation date count. There is no ORDER BY, so rows come in the database's
                // order.
                return db.Query<DTOAlunoOficios>(@"SELECT a.Pk_Aluno AS IdAluno, m.Pk_Matricula AS idMatricula, a.Nome AS NomeAluno, a.Processo AS NumeroProcesso,
                        m.NumeroOrdemTurma AS NumeroOrdem, a.Residencia AS ResidenciaAluno, a.Id_Codigo_Postal AS idCPaluno, IFNULL(e.Id, 0) AS IdEE, e.Nome AS NomeEE,
                        e.Residencia AS ResidenciaEE, IFNULL(e.Fk_CodigoPostal, 0) AS idCPEE
                    FROM Matricula m JOIN Aluno a ON a.Pk_Aluno = m.FK_Aluno LEFT JOIN EncarregadoEducacao e ON e.Id = m.FK_EncarregadoEducacao
                    WHERE m.FK_Turma = @idTurma AND m.DataAnulacao IS NULL", new { idTurma }).ToList();
            }
        }
    }
}

namespace InovarServices.EMAIL
{
    public static class EmailAssinaturaService
    {
        /// <summary>The user's email signature with its lines joined by HTML breaks; "" when there is none.</summary>
        public static string GetAssinaturaComLineBreaksHtml(int idUtilizador)
        {
            using (var db = Connections.Open("InovarGlobal"))
            {
                // A missing row and a null column both give "", so the Replace calls never see
                // null.
                var assinatura = db.ExecuteScalar<string>("SELECT Assinatura FROM AssinaturaEmail WHERE IdUtilizador = @idUtilizador", new { idUtilizador }) ?? "";
                // Line endings are first made \n so that a Windows break becomes one tag: "a\r\nb"
                // becomes "a\nb" and then "a<br>b", whereas replacing \n alone would leave
                // "a\r<br>b".
                return assinatura.Replace("\r\n", "\n").Replace("\n", "<br>");
            }
        }
    }
}

namespace InovarServices.EnsinoBasico
{
    public enum TiposRegisto
    {
        Comunicacao = 1
    }

    public class TipoRegisto
    {
        public int Id { get; set; }
        public string Designacao { get; set; }
    }

    /// <summary>A postcode as the letters print it.</summary>
    public class T_Codigos_Postai
    {
        public int Id { get; set; }
        public string Codigo { get; set; }
        public string CP3 { get; set; }
        public string Localidade { get; set; }
    }

    public partial class UtilService
    {
        public static Dictionary<int, T_Codigos_Postai> HashCodigoPostal(List<int> ids)
        {
            using (var db = Connections.Open("InovarGlobal"))
            {
                return db.Query<T_Codigos_Postai>("SELECT Id, CodPostal4 AS Codigo, CodPostal3 AS CP3, Localidade FROM CodigoPostal WHERE Id IN @ids", new { ids })
                    .ToDictionary(c => c.Id);
            }
        }

        /// <summary>
        /// Same lookup shape as HashCodigoPostal, keyed by the TipoRegisto Id.
        /// </summary>
        public static Dictionary<int, TipoRegisto> HashTipoRegisto(int[] ids)
        {
            using (var db = Connections.Open("InovarGlobal"))
            {
                return db.Query<TipoRegisto>("SELECT Id, Designacao FROM TipoRegisto WHERE Id IN @ids", new { ids }).ToDictionary(t => t.Id);
            }
        }
    }
}

namespace InovarServices
{
    /// <summary>How the class director may act on the class's students.</summary>
    public class ConfigTurmaAluno
    {
        public bool DTEditaIdent { get; set; }
    }

    public static class DadosExtraTurmaFactory
    {
        /// <summary>
        /// app plays no part in the result: every call returns a new DadosExtraTurmaService.
        /// </summary>
        public static IDadosExtraTurmaService GetService(AppItem app)
        {
            return new DadosExtraTurmaService();
        }
    }

    public class RegistosDirectorTurmaService
    {
        /// <summary>The communications recorded for the enrolments.</summary>
        public static IEnumerable<int> DaPksRegistoComunicacaoEnviadasAsMatriculas(IEnumerable<int> idsMatricula, AppItem app)
        {
            using (var db = Connections.Open("InovarGlobal"))
            {
                // DISTINCT returns a communication once even when several of the enrolments share
                // it. App is compared as the enum's int value, and ToList reads every row before
                // the using block closes the connection.
                return db.Query<int>("SELECT DISTINCT FK_RegistoComunicacao FROM RegistoDirectorTurma WHERE FK_Matricula IN @idsMatricula AND App = @app AND FK_RegistoComunicacao > 0",
                    new { idsMatricula, app = (int)app }).ToList();
            }
        }

        public void GravaRegistoDT(DTORegistoDirectorTurma registo, string userName, string ip)
        {
            using (var db = Connections.Open("InovarGlobal"))
            {
                // The enum App is stored as its int and userName goes to Utilizador; ip is not
                // written.
                db.Execute(@"INSERT INTO RegistoDirectorTurma (Data, Tipo, FK_TipoRegisto, Texto, FK_Matricula, App, FK_RegistoComunicacao, Utilizador)
                    VALUES (@Data, @Tipo, @FK_TipoRegisto, @Texto, @FK_Matricula, @app, @FK_RegistoComunicacao, @userName)",
                    new { registo.Data, registo.Tipo, registo.FK_TipoRegisto, registo.Texto, registo.FK_Matricula, app = (int)registo.App, registo.FK_RegistoComunicacao, userName });
            }
        }
    }

    /// <summary>The vocational courses' enrolments (kept in the same database).</summary>
    public class ProfissionalMatriculaService
    {
        public DTOEncarregadoEducacao DaDadosEncarregadoEducacao(int idEE, bool useProfBd)
        {
            // useProfBd does not change where the data comes from: the call always goes to
            // GLOBAL_.MatriculaService.
            return new GLOBAL_.MatriculaService().DaDadosEncarregadoEducacao(idEE);
        }

        public void GravaDadosMatriculaEncEdu(int idMatricula, DTOEncarregadoEducacao ee, string userName, string ip, bool useProfBd)
        {
            // useProfBd is ignored here as well; ip is forwarded.
            new GLOBAL_.MatriculaService().GravaDadosMatriculaEncEdu(idMatricula, ee, userName, ip);
        }
    }

    public class ProfissionalTurmaService
    {
        public List<DTOAlunoOficios> DaListaAlunosTurmaParaOficios(int idTurma)
        {
            // Returns the same list as OficiosCon.DaListaAlunosTurma.
            return new OFICIOS.OficiosCon().DaListaAlunosTurma(idTurma);
        }
    }

    public static class Zip
    {
        /// <summary>A zip archive holding each file under its name.</summary>
        public static byte[] CompressBytes(Dictionary<string, byte[]> ficheiros)
        {
            using (var stream = new MemoryStream())
            {
                // leaveOpen is true, so the stream stays readable for ToArray after the archive is
                // disposed. The archive writes its central directory on disposal, so reading the
                // stream before then would give an incomplete zip.
                using (var zip = new ZipArchive(stream, ZipArchiveMode.Create, true))
                {
                    foreach (var ficheiro in ficheiros)
                    {
                        // Each key becomes an entry name and its bytes are written whole as the
                        // entry's content; an empty dictionary gives an archive with no entries.
                        using (var entry = zip.CreateEntry(ficheiro.Key).Open())
                            entry.Write(ficheiro.Value, 0, ficheiro.Value.Length);
                    }
                }
                return stream.ToArray();
            }
        }
    }
}
