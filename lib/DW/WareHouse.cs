/*
 * Loads one school year from the InovarGlobal database into an in-memory WareHouse of classes,
 * students, grades and behaviour records. Carregar runs four queries in a fixed order on one
 * connection. Classes come first so their levels can be attached to students. Students are then
 * indexed by enrolment id, and that index is how grade and behaviour rows find their student. Rows
 * whose enrolment is not among the loaded students are dropped. GetDisciplines reads the grades
 * only after the warehouse is built.
 */
using Dapper;
using DW.Entities;
using InovarDal;
using System;
using System.Collections.Generic;
using System.Linq;

namespace DW
{
    /// <summary>How the year is divided: three terms, or two semesters (P1 and P3).</summary>
    public enum TipoOrganizacao
    {
        ORG_3P,
        ORG_3T,
        /// <summary>
        /// Semestres is an alias with the same value as ORG_3T, so code comparing values cannot
        /// tell the two apart.
        /// </summary>
        Semestres = ORG_3T
    }

    /// <summary>
    /// Wraps the school year number that Carregar was given.
    /// </summary>
    public class AnoLetivoDW
    {
        public int Year { get; set; }
    }

    /// <summary>An error message as a tool answers it.</summary>
    public class Resposta<T>
    {
        public T error { get; }

        /// <summary>
        /// The constructor is the only place the error is set, because the property has no setter.
        /// </summary>
        public Resposta(T erro)
        {
            error = erro;
        }
    }

    /// <summary>A school year's data as the analyses read it: classes, students with grades, absences and behaviour records.</summary>
    public class WareHouse
    {
        public AnoLetivoDW Year { get; set; }
        public List<Classe> Turmas { get; set; } = new List<Classe>();
        public List<Student> Students { get; set; } = new List<Student>();

        public IEnumerable<string> GetDisciplines()
        {
            // Collects the distinct discipline names across every grade of every student, exam
            // entries included, using case-sensitive string equality. The result is empty until
            // students with grades are loaded.
            return Students.SelectMany(s => s.Notas).Select(n => n.Disciplina).Distinct();
        }

        /// <summary>
        /// Row shape of the student query; its property names match the SQL column aliases so
        /// Dapper maps them by name.
        /// </summary>
        class LinhaAluno
        {
            public int IdMatricula { get; set; }
            public int IdTurma { get; set; }
            public bool NEE { get; set; }
            public int IdAluno { get; set; }
            public int Processo { get; set; }
            public string Nome { get; set; }
            public string NIF { get; set; }
            public DateTime? DataNascimento { get; set; }
            public string Sexo { get; set; }
        }

        /// <summary>
        /// One grade row per enrolment, discipline and moment; Momento is later cast straight to
        /// PeriodsEnum and the exam grades stay as text.
        /// </summary>
        class LinhaNota
        {
            public int IdMatricula { get; set; }
            public string Disciplina { get; set; }
            public int Momento { get; set; }
            public string CF { get; set; }
            public int FI { get; set; }
            public int FJ { get; set; }
            public string NotaExame1 { get; set; }
            public string NotaExame2 { get; set; }
        }

        /// <summary>Builds the year's warehouse from the database.</summary>
        public static WareHouse Carregar(int anoLetivo)
        {
            using (var db = Connections.Open("InovarGlobal"))
            {
                var param = new { anoLetivo };
                var turmas = db.Query<(int Id, string Nome, int Ano, string AnoEscolar, string Escola)>(@"SELECT t.Pk_Turma, t.NomeTurma, t.FK_Ano, t.AnoEscolar, e.NomeImpressao
                    FROM Turma t LEFT JOIN Escola e ON e.Pk_Escola = t.Fk_Escola WHERE t.AnoLectivo = @anoLetivo", param)
                    .Select(t => new Classe
                    {
                        ID = t.Id.ToString(), Nome = t.Nome, Escola = t.Escola,
                        Level = new Level { ID = t.Ano, NomeReduzido = t.Ano + ".º", NomeLongo = t.AnoEscolar ?? t.Ano + ".º ano" }
                    }).ToList();
                // Class levels keyed by class id as text, the form Matricula.IDClasse uses;
                // ToDictionary throws if the class query returns an id twice.
                var niveis = turmas.ToDictionary(t => t.ID, t => t.Level);

                // Only enrolments with no DataAnulacao are read, ordered by name. Any Sexo other
                // than "M" (any case), null included, becomes Female. Level stays null when the
                // enrolment's class was not loaded.
                var alunos = db.Query<LinhaAluno>(@"SELECT m.Pk_Matricula AS IdMatricula, m.FK_Turma AS IdTurma, m.NEE, a.Pk_Aluno AS IdAluno, a.Processo, a.Nome, a.NIF, a.DataNascimento, a.Sexo
                    FROM Matricula m JOIN Aluno a ON a.Pk_Aluno = m.FK_Aluno JOIN Turma t ON t.Pk_Turma = m.FK_Turma
                    WHERE t.AnoLectivo = @anoLetivo AND m.DataAnulacao IS NULL ORDER BY a.Nome", param)
                    .Select(a => new Student
                    {
                        ID = a.IdAluno, Number = a.Processo.ToString(), Nome = a.Nome, NIF = a.NIF, DataNascimento = a.DataNascimento, NEE = a.NEE,
                        Sexo = string.Equals(a.Sexo, "M", StringComparison.OrdinalIgnoreCase) ? GenderEnum.Male : GenderEnum.Female,
                        Matricula = new Matricula { ID = a.IdMatricula, IDClasse = a.IdTurma.ToString(), Level = niveis.TryGetValue(a.IdTurma.ToString(), out var l) ? l : null }
                    }).ToList();
                // Keyed by enrolment id so each later row finds its student directly; ToDictionary
                // throws if two student rows share an enrolment id.
                var porMatricula = alunos.ToDictionary(a => a.Matricula.ID);

                foreach (var n in db.Query<LinhaNota>(@"SELECT n.IdMatricula, d.NomeExtenso AS Disciplina, n.Momento, n.CF, n.FI, n.FJ, n.NotaExame1, n.NotaExame2
                    FROM NotaAluno n JOIN OfertaCurricular o ON o.Pk_OfertaCurricular = n.IdOfertaCurricular JOIN Disciplina d ON d.Pk_Disciplina = o.IdDisciplina
                    JOIN Turma t ON t.Pk_Turma = o.IdTurma WHERE t.AnoLectivo = @anoLetivo", param))
                {
                    // Grade rows for enrolments that were not loaded, such as cancelled ones, are
                    // skipped.
                    if (!porMatricula.TryGetValue(n.IdMatricula, out var aluno)) continue;
                    // One row yields up to three grades. For example, a row with NotaExame1 "14"
                    // and a blank NotaExame2 adds the moment's grade and a P4_Exame grade only.
                    aluno.Notas.Add(new Nota { Disciplina = n.Disciplina, Periodo = (PeriodsEnum)n.Momento, Texto = n.CF, FaltasInjustificadas = n.FI, FaltasJustificadas = n.FJ });
                    if (!string.IsNullOrWhiteSpace(n.NotaExame1)) aluno.Notas.Add(new Nota { Disciplina = n.Disciplina, Periodo = PeriodsEnum.P4_Exame, Texto = n.NotaExame1 });
                    if (!string.IsNullOrWhiteSpace(n.NotaExame2)) aluno.Notas.Add(new Nota { Disciplina = n.Disciplina, Periodo = PeriodsEnum.P5_Exame_2Fase, Texto = n.NotaExame2 });
                }

                // The LEFT JOIN keeps records with no discipline, and their Disciplina is then
                // null.
                foreach (var o in db.Query<(int IdMatricula, DateTime Data, string Tipo, bool Positiva, string Descricao, string Disciplina)>(
                    @"SELECT c.Fk_Matricula, c.Data, c.Grau_Descricao, c.Grau_Positivo, c.Comportamento, d.NomeExtenso FROM MatriculaComportamentoAluno c
                    LEFT JOIN Disciplina d ON d.Pk_Disciplina = c.FK_Disciplina WHERE c.AnoLetivo = @anoLetivo", param))
                {
                    if (porMatricula.TryGetValue(o.IdMatricula, out var aluno))
                        aluno.Ocorrencias.Add(new Ocorrencia { Data = o.Data, Tipo = o.Tipo, Positiva = o.Positiva, Descricao = o.Descricao, Disciplina = o.Disciplina });
                }

                return new WareHouse { Year = new AnoLetivoDW { Year = anoLetivo }, Turmas = turmas, Students = alunos };
            }
        }
    }
}
