/*
 * Measures a class's progress through its curriculum modules from the summaries (Sumario) given in
 * each shift offer. ListarDisciplinasDaTurma reads the class's shift offers of a year, then for
 * each one reads its teachers and the modules worked out by Modulos, and rolls the module totals
 * and dates up to the offer. ListarModulosDaDisciplina finds a single offer and returns its
 * modules. Conta decides whether a summary counts by its times or by its minutes turned into
 * hours, and Modulos applies that to every summary. DateTime.MinValue stands for a date not yet
 * reached.
 */
using Dapper;
using InovarDal;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;

namespace InovarServices.EnsinoBasico.Vocacional
{
    /// <summary>
    /// How far a class has gone through the modules of its disciplines: the times each module has
    /// in the curriculum against the times given in the summaries.
    /// </summary>
    public class CronogramaService
    {
        public class ModuloCronograma
        {
            public int MatrizModuloId { get; set; }
            public int Ordem { get; set; }
            public string Modulo { get; set; }
            public string Codigo { get; set; }
            public double TemposCurriculares { get; set; }
            public double TemposDados { get; set; }
            /// <summary>
            /// Curricular times still to give, set by Modulos and not below 0.
            /// </summary>
            public double TemposFalta { get; set; }
            /// <summary>
            /// Date of the module's first summary; DateTime.MinValue while it has none.
            /// </summary>
            public DateTime DataInicio { get; set; }
            /// <summary>
            /// Date of the summary that brought the given times up to the curricular ones;
            /// DateTime.MinValue while the module is unfinished.
            /// </summary>
            public DateTime DataTermo { get; set; }
            /// <summary>
            /// Times given after the module was completed; Modulos also adds them to TemposDados.
            /// </summary>
            public double TemposQueFaltamNoHorario { get; set; }
            /// <summary>
            /// Created empty so Modulos can add names without a null check.
            /// </summary>
            public List<string> Docentes { get; set; } = new List<string>();
        }

        public class DisciplinaCronograma
        {
            public int DisciplinaId { get; set; }
            public int Turno { get; set; }
            public int GrupoOpcaoDisciplinarId { get; set; }
            public int OfertaTurnoId { get; set; }
            public string Disciplina { get; set; }
            /// <summary>
            /// Names of the teachers linked to the shift offer, filled per offer in
            /// ListarDisciplinasDaTurma.
            /// </summary>
            public List<string> Professores { get; set; }
            public double TemposCurriculares { get; set; }
            public double TemposDados { get; set; }
            public double TemposFalta { get; set; }
            public DateTime DataInicio { get; set; }
            public DateTime DataTermo { get; set; }
            public double TemposQueFaltamNoHorario { get; set; }
        }

        /// <summary>The disciplines of the class in the year, each with its modules' totals.</summary>
        public List<DisciplinaCronograma> ListarDisciplinasDaTurma(int turmaId, int anoLetivo, bool usaHoras)
        {
            using (var db = Connections.Open("InovarGlobal"))
            {
                var ofertas = db.Query<DisciplinaCronograma>(
                    @"SELECT o.IdDisciplina AS DisciplinaId, o.Turno, o.IdGrupoOpcaoDisciplinar AS GrupoOpcaoDisciplinarId,
                             o.Id AS OfertaTurnoId, d.NomeExtenso AS Disciplina
                      FROM OfertaTurno o JOIN Disciplina d ON d.Pk_Disciplina = o.IdDisciplina
                      WHERE o.IdTurma = @turmaId AND o.AnoLetivo = @anoLetivo ORDER BY d.NomeExtenso, o.Turno",
                    new { turmaId, anoLetivo }).ToList();

                foreach (var oferta in ofertas)
                {
                    // Dapper takes @OfertaTurnoId from the oferta object's property of that name.
                    oferta.Professores = db.Query<string>(
                        @"SELECT p.Nome FROM OfertaTurnoProfessor op JOIN Professor p ON p.Pk_Professor = op.IdProfessor
                          WHERE op.IdOfertaTurno = @OfertaTurnoId ORDER BY p.Nome", oferta).ToList();
                    // Each offer runs its own module and summary queries, so the number of queries
                    // grows with offers times modules.
                    var modulos = Modulos(db, oferta.OfertaTurnoId, oferta.DisciplinaId, Conta(usaHoras));
                    oferta.TemposCurriculares = modulos.Sum(m => m.TemposCurriculares);
                    oferta.TemposDados = modulos.Sum(m => m.TemposDados);
                    oferta.TemposFalta = modulos.Sum(m => m.TemposFalta);
                    oferta.TemposQueFaltamNoHorario = modulos.Sum(m => m.TemposQueFaltamNoHorario);
                    // Earliest start among the modules that have begun; DefaultIfEmpty turns "none
                    // begun" into DateTime.MinValue.
                    oferta.DataInicio = modulos.Select(m => m.DataInicio).Where(d => d > DateTime.MinValue).DefaultIfEmpty().Min();
                    // The offer counts as finished only when every module is: one unfinished
                    // module keeps DateTime.MinValue, otherwise the latest module end is taken.
                    oferta.DataTermo = modulos.Any(m => m.DataTermo == DateTime.MinValue) ? DateTime.MinValue : modulos.Max(m => m.DataTermo);
                }
                return ofertas;
            }
        }

        /// <summary>The modules of the discipline as the class's offer of that shift gives them.</summary>
        public List<ModuloCronograma> ListarModulosDaDisciplina(int disciplinaId, int grupoOpcaoDisciplinarId, int turno, int turmaId, bool usaHoras)
        {
            using (var db = Connections.Open("InovarGlobal"))
            {
                // The newest year's offer wins when several match; with none, 0 is used and the
                // modules are still listed from the curriculum, with only the summaries whose
                // offer id is 0.
                var ofertaTurnoId = db.ExecuteScalar<int?>(
                    @"SELECT Id FROM OfertaTurno WHERE IdTurma = @turmaId AND IdDisciplina = @disciplinaId
                      AND IdGrupoOpcaoDisciplinar = @grupoOpcaoDisciplinarId AND Turno = @turno ORDER BY AnoLetivo DESC LIMIT 1",
                    new { turmaId, disciplinaId, grupoOpcaoDisciplinarId, turno }) ?? 0;
                return Modulos(db, ofertaTurnoId, disciplinaId, Conta(usaHoras));
            }
        }

        /// <summary>A summary's times, or its hours when the school counts by hours.</summary>
        static Func<double, double, double> Conta(bool usaHoras)
        {
            // Example: a summary of 2 times and 90 minutes counts 1.5 when usaHoras is true and 2
            // when it is false.
            return (tempos, minutos) => usaHoras ? minutos / 60 : tempos;
        }

        /// <summary>
        /// Each module of the discipline with the times given (counted by <paramref name="conta"/>
        /// from a summary's times and minutes), from the given day on and by the given teachers
        /// when these are set: the module starts with its first summary and ends on the summary
        /// that completes its times; times given past that are counted apart.
        /// </summary>
        internal static List<ModuloCronograma> Modulos(IDbConnection db, int ofertaTurnoId, int disciplinaId,
            Func<double, double, double> conta, List<int> professores = null, DateTime? desde = null)
        {
            // Every module of the discipline is listed, in curriculum order, even when no summary
            // touches it.
            var modulos = db.Query<ModuloCronograma>(
                @"SELECT Id AS MatrizModuloId, Ordem, Modulo, Codigo, TemposCurriculares FROM MatrizModulo
                  WHERE IdDisciplina = @disciplinaId ORDER BY Ordem", new { disciplinaId }).ToList();
            foreach (var modulo in modulos)
            {
                // The date limit is applied in SQL and the teacher filter in memory; a summary
                // with no teacher has IdProfessor 0 and passes the filter only when 0 is in the
                // list or the list is null.
                var sumarios = db.Query<(DateTime Data, double Tempos, double Minutos, int IdProfessor, string Professor)>(
                    @"SELECT s.Data, s.Tempos, IFNULL(s.Minutos, 0), IFNULL(s.IdProfessor, 0), p.Nome
                      FROM Sumario s LEFT JOIN Professor p ON p.Pk_Professor = s.IdProfessor
                      WHERE s.IdOfertaTurno = @ofertaTurnoId AND s.IdMatrizModulo = @MatrizModuloId AND s.Data >= @desde
                      ORDER BY s.Data", new { ofertaTurnoId, modulo.MatrizModuloId, desde = desde ?? DateTime.MinValue })
                    .Where(s => professores == null || professores.Contains(s.IdProfessor));
                foreach (var sumario in sumarios)
                {
                    // Summaries come sorted by date, so the first one seen sets the start.
                    if (modulo.DataInicio == DateTime.MinValue) modulo.DataInicio = sumario.Data;
                    // Each teacher name is added once, in the order first seen; summaries with no
                    // teacher add none.
                    if (sumario.Professor != null && !modulo.Docentes.Contains(sumario.Professor)) modulo.Docentes.Add(sumario.Professor);
                    var tempos = conta(sumario.Tempos, sumario.Minutos);
                    // Example with 6 curricular times and summaries of 2, 2, 3 and 1: the total
                    // reaches 7 on the third, which sets DataTermo; the fourth adds 1 to
                    // TemposDados (now 8) and to TemposQueFaltamNoHorario, while the 1 past the
                    // target on the third is not counted there.
                    if (modulo.DataTermo == DateTime.MinValue)
                    {
                        modulo.TemposDados += tempos;
                        if (modulo.TemposDados >= modulo.TemposCurriculares) modulo.DataTermo = sumario.Data;
                    }
                    else
                    {
                        modulo.TemposDados += tempos;
                        modulo.TemposQueFaltamNoHorario += tempos;
                    }
                }
                // Floored at 0 because TemposDados can exceed the curricular times.
                modulo.TemposFalta = Math.Max(0, modulo.TemposCurriculares - modulo.TemposDados);
            }
            return modulos;
        }
    }
}
