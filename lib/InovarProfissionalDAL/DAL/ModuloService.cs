/*
 * Turns the module schedule that Vocacional.CronogramaService.Modulos returns for a shift offer
 * into the professional course's DTOs, with dates as dd-MM-yyyy text and empty text when there is
 * no date. DaCronogramaDisciplinas does this for each of a class's shift offers in a school year
 * and adds the module figures into discipline totals. DaCronogramaModulos does it for one offer
 * and can restrict the count to some teachers. Both pass a counting function that decides whether
 * the figures are lesson times or hours.
 */
using Dapper;
using InovarDal;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Vocacional = InovarServices.EnsinoBasico.Vocacional;

namespace InovarProfissionalDAL.DAL
{
    public class ModuloCronogramaProfissional
    {
        public int Numero_Ordem { get; set; }
        public string Codigo_Modulo { get; set; }
        public string Nome_Modulo { get; set; }
        public List<string> _Docentes { get; set; }
        public double Tempos_Curriculares { get; set; }
        public double Tempos_Leccionados { get; set; }
        public double Tempos_Faltam { get; set; }
        public string Data_Inicio { get; set; }
        public string Data_Conclusao { get; set; }
        public bool _TemMaisTemposAposDataFim { get; set; }
        public double _QuantosTemposFaltamAposDataFim { get; set; }
    }

    public class DisciplinaCronogramaProfissional
    {
        public int FK_OfertaCurricular { get; set; }
        public int PK_Disiciplina { get; set; }
        public string Nome_Disciplina { get; set; }
        public double Tempos_Curriculares { get; set; }
        public double Tempos_Dados { get; set; }
        public double Tempos_Faltam { get; set; }
        public string Data_Inicio { get; set; }
        public string Data_Fim { get; set; }
        public List<ModuloCronogramaProfissional> Lista_Modulos { get; set; }
    }

    /// <summary>
    /// Progress of a professional course class through its disciplines' modules, counted from the
    /// given start day (dd-MM-yyyy dates, empty when unset).
    /// </summary>
    public class ModuloService
    {
        /// <summary>
        /// The class's disciplines in the year with their modules. Counting by hours, a lesson
        /// time is worth valorTempoLectivo minutes (or hours, when it is below 1).
        /// </summary>
        public List<DisciplinaCronogramaProfissional> DaCronogramaDisciplinas(int turmaId, int pkEscola, int anoLetivo,
            double valorTempoLectivo, string dataInicio, bool usaHoras, bool soProfessores)
        {
            using (var db = Connections.Open("InovarGlobal"))
            {
                // There is one entry per shift offer, so a discipline split into shifts appears
                // once per shift, ordered by curricular offer and then by shift.
                var ofertas = db.Query<(int Id, int IdOfertaCurricular, int IdDisciplina, string Nome)>(
                    @"SELECT o.Id, o.IdOfertaCurricular, o.IdDisciplina, d.NomeExtenso FROM OfertaTurno o
                      JOIN Disciplina d ON d.Pk_Disciplina = o.IdDisciplina
                      WHERE o.IdTurma = @turmaId AND o.AnoLetivo = @anoLetivo ORDER BY o.IdOfertaCurricular, o.Turno",
                    new { turmaId, anoLetivo }).ToList();
                // A value of 1 or more is taken as minutes and turned into hours per lesson time,
                // so 45 becomes 0.75. A smaller value is taken as hours already.
                var horasPorTempo = valorTempoLectivo >= 1 ? valorTempoLectivo / 60 : valorTempoLectivo;
                // When counting by hours, the lesson times are multiplied by horasPorTempo and the
                // minutes argument is not used; otherwise the times come back as they are. With a
                // value of 45 and 4 times, counting by hours gives 3.
                Func<double, double, double> conta = (tempos, minutos) => usaHoras ? tempos * horasPorTempo : tempos;

                return ofertas.Select(o =>
                {
                    // One open connection serves every offer and no teacher filter is passed. A
                    // start day that cannot be parsed reaches the service as null.
                    var modulos = Modulos(Vocacional.CronogramaService.Modulos(db, o.Id, o.IdDisciplina, conta, null, Data(dataInicio)));
                    // The start day is the first non-empty module start. The end day is the last
                    // module's conclusion only when every module has one, and otherwise empty
                    // text, which is also the result when there are no modules.
                    return new DisciplinaCronogramaProfissional
                    {
                        FK_OfertaCurricular = o.IdOfertaCurricular,
                        PK_Disiciplina = o.IdDisciplina,
                        Nome_Disciplina = o.Nome,
                        Tempos_Curriculares = modulos.Sum(m => m.Tempos_Curriculares),
                        Tempos_Dados = modulos.Sum(m => m.Tempos_Leccionados),
                        Tempos_Faltam = modulos.Sum(m => m.Tempos_Faltam),
                        Data_Inicio = modulos.Select(m => m.Data_Inicio).FirstOrDefault(d => d != "") ?? "",
                        Data_Fim = modulos.All(m => m.Data_Conclusao != "") ? modulos.Select(m => m.Data_Conclusao).LastOrDefault() ?? "" : "",
                        Lista_Modulos = modulos
                    };
                }).ToList();
            }
        }

        /// <summary>The discipline's modules in one shift offer, counting only the given teachers' summaries.</summary>
        public List<ModuloCronogramaProfissional> DaCronogramaModulos(int turmaId, int pkEscola, int ofertaTurnoId, List<int> professores,
            int disciplinaId, string dataInicio, bool usaHoras, bool soProfessores)
        {
            using (var db = Connections.Open("InovarGlobal"))
            {
                // Here hours come from the minutes argument divided by 60, so 90 minutes give 1.5.
                // When not counting by hours, lesson times are returned as they are.
                Func<double, double, double> conta = (tempos, minutos) => usaHoras ? minutos / 60 : tempos;
                // The teacher list reaches the service only when soProfessores is true; otherwise
                // null is passed.
                return Modulos(Vocacional.CronogramaService.Modulos(db, ofertaTurnoId, disciplinaId, conta,
                    soProfessores ? professores : null, Data(dataInicio)));
            }
        }

        static DateTime? Data(string dataInicio)
        {
            // The text is parsed in the current culture; empty or unparsable text gives null.
            return DateTime.TryParse(dataInicio, CultureInfo.CurrentCulture, DateTimeStyles.None, out var data) ? data : (DateTime?)null;
        }

        static List<ModuloCronogramaProfissional> Modulos(List<Vocacional.CronogramaService.ModuloCronograma> modulos)
        {
            // DateTime.MinValue marks a missing date and becomes empty text, which is what the
            // empty-string checks in DaCronogramaDisciplinas test for.
            Func<DateTime, string> texto = d => d == DateTime.MinValue ? "" : d.ToString("dd-MM-yyyy");
            return modulos.Select(m => new ModuloCronogramaProfissional
            {
                Numero_Ordem = m.Ordem,
                Codigo_Modulo = m.Codigo,
                Nome_Modulo = m.Modulo,
                _Docentes = m.Docentes,
                Tempos_Curriculares = m.TemposCurriculares,
                Tempos_Leccionados = m.TemposDados,
                Tempos_Faltam = m.TemposFalta,
                Data_Inicio = texto(m.DataInicio),
                Data_Conclusao = texto(m.DataTermo),
                _TemMaisTemposAposDataFim = m.TemposQueFaltamNoHorario > 0,
                _QuantosTemposFaltamAposDataFim = m.TemposQueFaltamNoHorario
            }).ToList();
        }
    }

    public class ModuloNaoLecionadoService
    {
        /// <summary>The modules that the teacher does not teach in the shift offer.</summary>
        public List<int> GetIdsModulosNaoLecionados(int idProfessor, int idOfertaTurno)
        {
            using (var db = Connections.Open("InovarGlobal"))
            {
                // Returns the modules marked as not taught for that teacher and shift offer, and
                // an empty list when there are none.
                return db.Query<int>("SELECT IdMatrizModulo FROM ModuloNaoLecionado WHERE IdProfessor = @idProfessor AND IdOfertaTurno = @idOfertaTurno",
                    new { idProfessor, idOfertaTurno }).ToList();
            }
        }
    }
}
