/*
 * Reads module assessments from EFALinhaMatricula rows joined to their EFAMatricula enrolment and
 * the student. One query lists one module's lines for a class, and the other summarises each
 * enrolment of a class as counts. Both sort by student name and return plain lists.
 */
using Dapper;
using InovarDal;
using InovarServices.DALDTOs;
using System;
using System.Collections.Generic;
using System.Linq;

namespace InovarServices.DALDTOs
{
    /// <summary>A student's assessment in a module.</summary>
    public class DTOAvaliacaoPorModulo
    {
        public int Pk_LinhaMatricula { get; set; }
        public int IdMatricula { get; set; }
        public string Nome { get; set; }
        /// <summary>
        /// Null when the line has no date; the global summary counts only lines with a date as
        /// certified.
        /// </summary>
        public DateTime? Data { get; set; }
        public string AvaliacaoDescritiva { get; set; }
        public bool Certificado { get; set; }
    }

    /// <summary>A student's course, with the day it was finished.</summary>
    public class DTOAvaliacaoGlobal
    {
        public int IdMatricula { get; set; }
        public string Nome { get; set; }
        /// <summary>
        /// Counts lines whose Data is not null; the separate Certificado flag plays no part in this
        /// count.
        /// </summary>
        public int ModulosCertificados { get; set; }
        /// <summary>
        /// All lines of the enrolment. Example: 10 lines, 7 of them dated, give ModulosCertificados
        /// 7 and Modulos 10.
        /// </summary>
        public int Modulos { get; set; }
        /// <summary>
        /// The lower-case name matches the SQL alias, so Dapper maps the column onto it.
        /// </summary>
        public DateTime? dataFinalizacaoCurso { get; set; }
    }
}

namespace InovarServices
{
    /// <summary>Assessment of adult education and technological specialisation courses.</summary>
    public class EFAService
    {
        public List<DTOAvaliacaoPorModulo> DaAvaliacao(int idModuloTurma, int idTurma)
        {
            using (var db = Connections.Open("InovarGlobal"))
            {
                // Inner joins, so a line whose enrolment or student row is missing is left out of
                // the list.
                return db.Query<DTOAvaliacaoPorModulo>(
                    @"SELECT l.Id AS Pk_LinhaMatricula, m.Id AS IdMatricula, a.Nome, l.Data, l.AvaliacaoDescritiva, l.Certificado
                      FROM EFALinhaMatricula l JOIN EFAMatricula m ON m.Id = l.IdMatricula JOIN Aluno a ON a.Pk_Aluno = m.IdAluno
                      WHERE l.IdModuloTurma = @idModuloTurma AND m.IdTurma = @idTurma ORDER BY a.Nome", new { idModuloTurma, idTurma }).ToList();
            }
        }

        /// <summary>The class's students with how many of their modules are certified (given a certification date).</summary>
        public static List<DTOAvaliacaoGlobal> DaAvaliacaoGlobalCET(int idTurma)
        {
            using (var db = Connections.Open("InovarGlobal"))
            {
                // Each count is a correlated subquery per enrolment, so an enrolment with no lines
                // still appears, with both counts at 0.
                return db.Query<DTOAvaliacaoGlobal>(
                    @"SELECT m.Id AS IdMatricula, a.Nome, m.DataFinalizacaoCurso AS dataFinalizacaoCurso,
                             (SELECT count(*) FROM EFALinhaMatricula l WHERE l.IdMatricula = m.Id AND l.Data IS NOT NULL) AS ModulosCertificados,
                             (SELECT count(*) FROM EFALinhaMatricula l WHERE l.IdMatricula = m.Id) AS Modulos
                      FROM EFAMatricula m JOIN Aluno a ON a.Pk_Aluno = m.IdAluno WHERE m.IdTurma = @idTurma ORDER BY a.Nome", new { idTurma }).ToList();
            }
        }
    }
}
