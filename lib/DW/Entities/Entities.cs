/*
 * Holds the warehouse model (assessment moments, school years, classes, enrolments, grades,
 * occurrences and students) and the grade rules built on it. A grade's number is parsed from its
 * text, and Student decides negatives by the scale of its enrolment's level. The per-moment
 * checks, counts and average all work over the non-blank grades of one moment.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace DW.Entities
{
    /// <summary>The assessment moments: the three terms (P1 and P3 are the semesters), exams and final grades.</summary>
    public enum PeriodsEnum
    {
        P1 = 1,
        P2 = 2,
        P3 = 3,
        P4_Exame = 4,
        P5_Exame_2Fase = 5,
        P6_CIF = 6,
        P7_CFD = 7,
        P8 = 8,
        /// <summary>
        /// The Periodo names are aliases with the same values as P1 to P3.
        /// </summary>
        Periodo1 = P1,
        Periodo2 = P2,
        Periodo3 = P3
    }

    public enum GenderEnum
    {
        Male,
        Female
    }

    /// <summary>A school year (grade) of the classes.</summary>
    public class Level
    {
        public int ID { get; set; }
        public string NomeReduzido { get; set; }
        public string NomeLongo { get; set; }
    }

    public class Classe
    {
        /// <summary>
        /// The same text as Matricula.IDClasse, which links a student to a class.
        /// </summary>
        public string ID { get; set; }
        public string Nome { get; set; }
        public string Escola { get; set; }
        public Level Level { get; set; }
    }

    public class Matricula
    {
        public int ID { get; set; }
        public string IDClasse { get; set; }
        public Level Level { get; set; }
    }

    /// <summary>A grade of a discipline at a moment, with the absences the grade sheet counts.</summary>
    public class Nota
    {
        public string Disciplina { get; set; }
        public PeriodsEnum Periodo { get; set; }
        /// <summary>
        /// Raw grade text; qualitative entries leave Valor null.
        /// </summary>
        public string Texto { get; set; }
        public int FaltasJustificadas { get; set; }
        public int FaltasInjustificadas { get; set; }

        /// <summary>
        /// Parsed with the invariant culture: "14" gives 14, "12.5" gives 12.5, and "Bom" gives
        /// null.
        /// </summary>
        public decimal? Valor => decimal.TryParse(Texto, NumberStyles.Number, CultureInfo.InvariantCulture, out var v) ? v : (decimal?)null;
    }

    /// <summary>A behaviour record of the student.</summary>
    public class Ocorrencia
    {
        public DateTime Data { get; set; }
        public string Disciplina { get; set; }
        public string Tipo { get; set; }
        public bool Positiva { get; set; }
        public string Descricao { get; set; }
    }

    public class Student
    {
        public int ID { get; set; }
        public string Number { get; set; }
        public string Nome { get; set; }
        public string NIF { get; set; }
        public DateTime? DataNascimento { get; set; }
        public GenderEnum Sexo { get; set; }
        public bool NEE { get; set; }
        public Matricula Matricula { get; set; }
        public List<Nota> Notas { get; set; } = new List<Nota>();
        public List<Ocorrencia> Ocorrencias { get; set; } = new List<Ocorrencia>();

        /// <summary>Secondary years grade 0-20 (negative below 9.5); the others 1-5 (negative below 3).</summary>
        public bool EscalaVinte => (Matricula?.Level?.ID ?? 0) >= 10;

        /// <summary>
        /// At level 10, 9.4 is negative and 9.5 is not; at level 7, 2 is negative and 3 is not. A
        /// grade without a number is never negative, and a student without a level uses the 1 to 5
        /// scale.
        /// </summary>
        public bool Negativa(Nota n) => n.Valor.HasValue && n.Valor.Value < (EscalaVinte ? 9.5m : 3m);

        /// <summary>
        /// Blank grades are left out of every per-moment check below.
        /// </summary>
        IEnumerable<Nota> NotasDoPeriodo(PeriodsEnum p) => Notas.Where(n => n.Periodo == p && !string.IsNullOrWhiteSpace(n.Texto));

        public bool TenhoNotas(PeriodsEnum p) => NotasDoPeriodo(p).Any();

        public bool TenhoNotasQuantitativas(PeriodsEnum p) => NotasDoPeriodo(p).Any(n => n.Valor.HasValue);

        public bool ComNegativas(PeriodsEnum p) => NotasDoPeriodo(p).Any(Negativa);

        public int ContaNegativasAluno(PeriodsEnum p) => NotasDoPeriodo(p).Count(Negativa);

        /// <summary>
        /// True when a grade of that discipline at that moment is negative; discipline names are
        /// compared exactly.
        /// </summary>
        public bool NegativeRate(string disciplina, PeriodsEnum p) => NotasDoPeriodo(p).Any(n => n.Disciplina == disciplina && Negativa(n));

        /// <summary>The average of the numeric grades of the moment; 0 when there is none.</summary>
        public double MediaAluno(PeriodsEnum p)
        {
            var valores = NotasDoPeriodo(p).Where(n => n.Valor.HasValue).Select(n => (double)n.Valor.Value).ToList();
            return valores.Any() ? valores.Average() : 0;
        }
    }
}
