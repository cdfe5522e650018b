/*
 * Maps the class and module tables of these courses and runs Dapper reads and writes on them, one
 * connection per call. A class leads to its areas through course modules. Those areas then lead to
 * module pairs of a class and its course. Certification and course end date are written
 * separately, on a student's module line and on the enrolment.
 */
using Dapper;
using InovarDal.EFAOrmModel;
using System;
using System.Collections.Generic;
using System.Linq;

namespace InovarDal.EFAOrmModel
{
    /// <summary>A class of adult education or technological specialisation courses.</summary>
    public class Turma
    {
        public int Id { get; set; }
        public string Nome { get; set; }
        public int IdCursoProprio { get; set; }
    }

    /// <summary>A module of a course.</summary>
    public class ModuloCurso
    {
        public int Id { get; set; }
        public int IdArea { get; set; }
        public string Codigo { get; set; }
        public string Descricao { get; set; }
    }

    /// <summary>A module as a class has it, with its teacher.</summary>
    public class ModuloTurma
    {
        public int Id { get; set; }
        public int IdTurma { get; set; }
        public int IdModuloCurso { get; set; }
        public int IdProfessor { get; set; }
    }
}

namespace InovarDal.DataAcessFactorys
{
    public static class EFAFactory
    {
        public static Turma GetTurmaById(int idTurma)
        {
            using (var db = Connections.Open("InovarGlobal"))
            {
                // Null when no class has that id.
                return db.Query<Turma>("SELECT Id, Nome, IdCursoProprio FROM EFATurma WHERE Id = @idTurma", new { idTurma }).FirstOrDefault();
            }
        }

        public static ModuloTurma GetModulosTurmaById(int idModuloTurma)
        {
            using (var db = Connections.Open("InovarGlobal"))
            {
                // SELECT * is mapped by column name, so table columns with no matching property
                // are ignored.
                return db.Query<ModuloTurma>("SELECT * FROM EFAModuloTurma WHERE Id = @idModuloTurma", new { idModuloTurma }).FirstOrDefault();
            }
        }

        /// <summary>The areas (description, code, id) in which the teacher has modules of the class (all areas when no teacher is given).</summary>
        public static List<Tuple<string, string, int>> GetAreasDaTurmaEProfessor(Turma turma, int idProfessor)
        {
            using (var db = Connections.Open("InovarGlobal"))
            {
                // An idProfessor of 0 turns off the teacher filter. DISTINCT removes areas
                // repeated across modules, and the tuples come out ordered by area code.
                return db.Query<(string Descricao, string Codigo, int Id)>(
                    @"SELECT DISTINCT a.Descricao, a.Codigo, a.Id FROM EFAArea a JOIN EFAModuloCurso c ON c.IdArea = a.Id
                      JOIN EFAModuloTurma m ON m.IdModuloCurso = c.Id WHERE m.IdTurma = @Id AND (@idProfessor = 0 OR m.IdProfessor = @idProfessor)
                      ORDER BY a.Codigo", new { turma.Id, idProfessor }).Select(a => Tuple.Create(a.Descricao, a.Codigo, a.Id)).ToList();
            }
        }

        /// <summary>Writes the certification of a student's module: its date and descriptive assessment.</summary>
        public static void SaveDadosCertificacao(int idLinhaMatricula, DateTime? data, string avaliacaoDescritiva, bool certificado)
        {
            using (var db = Connections.Open("InovarGlobal"))
            {
                // A line id that matches nothing changes no row, with no error.
                db.Execute("UPDATE EFALinhaMatricula SET Data = @data, AvaliacaoDescritiva = @avaliacaoDescritiva, Certificado = @certificado WHERE Id = @idLinhaMatricula",
                    new { idLinhaMatricula, data, avaliacaoDescritiva, certificado });
            }
        }

        public static void UpdateDataFinal(int idMatricula, DateTime? dataFinalizacaoCurso)
        {
            using (var db = Connections.Open("InovarGlobal"))
            {
                // Passing null clears the course end date.
                db.Execute("UPDATE EFAMatricula SET DataFinalizacaoCurso = @dataFinalizacaoCurso WHERE Id = @idMatricula", new { idMatricula, dataFinalizacaoCurso });
            }
        }
    }

    public static class EFACursoFactory
    {
        /// <summary>The class's modules of the course's area, with their course module.</summary>
        public static List<Tuple<ModuloTurma, ModuloCurso>> GetModulosAreaTurma(int idTurma, int idCurso, int idArea)
        {
            using (var db = Connections.Open("InovarGlobal"))
            {
                // Dapper's default split on the Id column divides each row between a ModuloTurma
                // and a ModuloCurso. Tuple.Create pairs them. The IdCurso filter keeps only areas
                // that belong to the given course.
                return db.Query<ModuloTurma, ModuloCurso, Tuple<ModuloTurma, ModuloCurso>>(
                    @"SELECT m.*, c.* FROM EFAModuloTurma m JOIN EFAModuloCurso c ON c.Id = m.IdModuloCurso JOIN EFAArea a ON a.Id = c.IdArea
                      WHERE m.IdTurma = @idTurma AND c.IdArea = @idArea AND a.IdCurso = @idCurso ORDER BY c.Codigo",
                    Tuple.Create, new { idTurma, idCurso, idArea }).ToList();
            }
        }
    }
}
