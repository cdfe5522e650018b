/*
 * Builds the schedule view of a class: for each discipline it gives the curricular, taught and
 * remaining time counts, plus the module breakdown. Each public dispatcher picks one of two
 * sources from the app argument, either the basic-education services or the professional DAL. Both
 * sources are mapped into the same CronogramaDisciplinaModel and CronogramaModuloModel shapes, so
 * callers get one format. The professional methods repeat the same setup: read the school
 * configuration for id 1, take the start of the period at index 1, then call ModuloService. In the
 * model mappings, dates in year 1900 or earlier become null. GetExcelDisciplinas reuses the
 * professional data to build a flat sheet with one row per module.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using ManageExcel;
using galnevex.API.Models;
using galnevex.Services.Extensions;
using galnevex.Services.Responses;
using InovarDal.DALDTOs;
using InovarProfissionalDAL.DALDTOs;
using InovarServices.DTOs;
using InovarServices.EnsinoBasico.Configuracao;
using InovarServices.EnsinoBasico.Vocacional;
using InovarServices.GLOBAL_;
using InovarServices.GLOBAL_.Profissional;
using InovarProfissionalDAL.DAL;
using InovarMais.Core.Shared;

namespace galnevex.API.Services.InovarAlunos
{
    public class CronogramaService
    {
        /// <summary>
        /// Only AppItem.Profissional selects the professional path; any other app value falls
        /// through to the basic path.
        /// </summary>
        public static Result<CronogramaDisciplinasResponse> GetDisciplinas(int turmaId, int anoLetivo, int app)
        {
            if (app == (int)AppItem.Profissional)
            {
                return GetDisciplinasProfissional(turmaId, anoLetivo);
            }
            else
            {
                return GetDisciplinasBasico(turmaId, anoLetivo);
            }
        }

        private static Result<CronogramaDisciplinasResponse> GetDisciplinasBasico(int turmaId, int anoLetivo)
        {
            var escola = new Escola();
            // The record listed for id 1 supplies CalculaContagemPelasHoras, which is passed to
            // the listing and returned as UsaHoras so the client knows whether the counts are
            // hours.
            var escolaLectiva = escola.Listar(1);
            var usaHoras = escolaLectiva.CalculaContagemPelasHoras;

            var service = new InovarServices.EnsinoBasico.Vocacional.CronogramaService();
            var disciplinas = service.ListarDisciplinasDaTurma(turmaId, anoLetivo, usaHoras);

            // The basic source has no curricular offering here, so OfertaCurricularId is fixed at
            // 0 and Modulos is left unset; GetModulosBasico loads the modules separately. A
            // default DateTime (year 1) fails Year > 1900 and becomes null. The flag is derived
            // from the count, so a remainder of 0 gives false and 2 gives true.
            var result = disciplinas.Select(d => new CronogramaDisciplinaModel
            {
                DisciplinaId = d.DisciplinaId,
                Turno = d.Turno,
                GrupoOpcaoDisciplinarId = d.GrupoOpcaoDisciplinarId,
                OfertaCurricularId = 0,
                OfertaTurnoId = d.OfertaTurnoId,
                Disciplina = d.Disciplina,
                Professores = d.Professores != null ? string.Join("; ", d.Professores) : "",
                TemposCurriculares = d.TemposCurriculares,
                TemposDados = d.TemposDados,
                TemposFalta = d.TemposFalta,
                DataInicio = d.DataInicio.Year > 1900 ? (DateTime?)d.DataInicio : null,
                DataTermo = d.DataTermo.Year > 1900 ? (DateTime?)d.DataTermo : null,
                TemMaisTemposAposDataFim = d.TemposQueFaltamNoHorario > 0,
                TemposQueFaltamNoHorario = d.TemposQueFaltamNoHorario
            }).ToList();

            return Result<CronogramaDisciplinasResponse>.FromOk(new CronogramaDisciplinasResponse
            {
                UsaHoras = usaHoras,
                Disciplinas = result
            });
        }

        private static Result<CronogramaDisciplinasResponse> GetDisciplinasProfissional(int turmaId, int anoLetivo)
        {
            // The configuration row is looked up by Fk_Escola = 1, and SumariosPorHoraInicioFim
            // decides hour-based counting for this path.
            var configuracao = new InovarProfissionalDAL.DAL.Configuracao(
                InovarProfissionalDAL.DAL.Configuracao.Columns.Fk_Escola, 1);

            var usaHoras = configuracao.SumariosPorHoraInicioFim;
            var valueTempoLectivo = GetValorFormulaParaMinutosTempoLectivo(anoLetivo);

            var matriculaService = new MatriculaService();

            // The entry at index 1 supplies the start date, formatted with the current culture's
            // short date pattern. A null result leaves dataInicio empty.
            var datasPeriosAnoLetivo = ProfissionalAnoLectivoService.DaDatasPeriodosAnoLectivo(anoLetivo);
            var dataInicio = "";
            if (datasPeriosAnoLetivo != null)
            {
                dataInicio = datasPeriosAnoLetivo[1].Item1.ToShortDateString();
            }

            var disciplinas = new ModuloService().DaCronogramaDisciplinas(turmaId, 1, anoLetivo,
                valueTempoLectivo, dataInicio, usaHoras, false);

            var list = new List<CronogramaDisciplinaModel>();

            // GroupBy keeps first-seen order, so disciplines stay in the order
            // DaCronogramaDisciplinas returned them within each offering.
            var grouped = disciplinas.GroupBy(d => d.FK_OfertaCurricular).ToList();
            foreach (var group in grouped)
            {
                // The turno counter restarts at 1 for each offering and numbers its disciplines by
                // position. For example, offering 7 with three disciplines gives turnos 1, 2 and
                // 3, and the lookups below use (7,1), (7,2) and (7,3).
                int turno = 1;
                foreach (var d in group)
                {
                    // Runs one lookup per discipline, so the cost grows with the number of
                    // disciplines.
                    var ofertaTurnoId = matriculaService.DaIdOfertaTurno(group.Key, turno);

                    // The discipline's remaining-after-end count is the largest count among the
                    // flagged modules. With flagged modules at 3 and 5 it is 5. DefaultIfEmpty(0)
                    // keeps Max from throwing when no module is flagged, and a null module list
                    // gives false, 0 and an empty Modulos list.
                    list.Add(new CronogramaDisciplinaModel
                    {
                        DisciplinaId = d.PK_Disiciplina,
                        Turno = turno,
                        GrupoOpcaoDisciplinarId = 0,
                        OfertaCurricularId = group.Key,
                        OfertaTurnoId = ofertaTurnoId,
                        Disciplina = d.Nome_Disciplina,
                        TemposCurriculares = d.Tempos_Curriculares,
                        TemposDados = d.Tempos_Dados,
                        TemposFalta = d.Tempos_Faltam,
                        DataInicio = ParseDate(d.Data_Inicio),
                        DataTermo = ParseDate(d.Data_Fim),
                        TemMaisTemposAposDataFim = d.Lista_Modulos != null &&
                            d.Lista_Modulos.Exists(m => m._TemMaisTemposAposDataFim),
                        TemposQueFaltamNoHorario = d.Lista_Modulos != null
                            ? d.Lista_Modulos.Where(m => m._TemMaisTemposAposDataFim)
                                .Select(m => m._QuantosTemposFaltamAposDataFim).DefaultIfEmpty(0).Max()
                            : 0,
                        Modulos = d.Lista_Modulos != null ? d.Lista_Modulos.Select(m => new CronogramaModuloModel
                        {
                            Ordem = m.Numero_Ordem,
                            Modulo = "(" + m.Codigo_Modulo + ") " + m.Nome_Modulo,
                            Codigo = m.Codigo_Modulo,
                            Docentes = m._Docentes != null ? string.Join(" ; ", m._Docentes) : "",
                            TemposCurriculares = m.Tempos_Curriculares,
                            TemposDados = m.Tempos_Leccionados,
                            TemposFalta = m.Tempos_Faltam,
                            DataInicio = ParseDate(m.Data_Inicio),
                            DataTermo = ParseDate(m.Data_Conclusao),
                            TemMaisTemposAposDataFim = m._TemMaisTemposAposDataFim,
                            TemposQueFaltamNoHorario = m._QuantosTemposFaltamAposDataFim
                        }).ToList() : new List<CronogramaModuloModel>()
                    });

                    // Must stay after Add so that the first discipline of each offering gets turno
                    // 1.
                    turno++;
                }
            }

            return Result<CronogramaDisciplinasResponse>.FromOk(new CronogramaDisciplinasResponse
            {
                UsaHoras = usaHoras,
                Disciplinas = list
            });
        }

        /// <summary>
        /// Basic source only, with no app switch. Docentes is always empty because this listing
        /// carries no teacher names.
        /// </summary>
        public static Result<List<CronogramaModuloModel>> GetModulosBasico(int turmaId, int disciplinaId, int grupoOpcaoDisciplinarId, int turno)
        {
            var escola = new Escola();
            var escolaLectiva = escola.Listar(1);
            var usaHoras = escolaLectiva.CalculaContagemPelasHoras;

            var service = new InovarServices.EnsinoBasico.Vocacional.CronogramaService();
            var modulos = service.ListarModulosDaDisciplina(disciplinaId, grupoOpcaoDisciplinarId, turno, turmaId, usaHoras);

            var result = modulos.Select(m => new CronogramaModuloModel
            {
                Ordem = m.Ordem,
                Modulo = m.Modulo,
                Codigo = m.Codigo,
                Docentes = "",
                TemposCurriculares = m.TemposCurriculares,
                TemposDados = m.TemposDados,
                TemposFalta = m.TemposFalta,
                DataInicio = m.DataInicio.Year > 1900 ? (DateTime?)m.DataInicio : null,
                DataTermo = m.DataTermo.Year > 1900 ? (DateTime?)m.DataTermo : null,
                TemMaisTemposAposDataFim = m.TemposQueFaltamNoHorario > 0,
                TemposQueFaltamNoHorario = m.TemposQueFaltamNoHorario
            }).ToList();

            return Result<List<CronogramaModuloModel>>.FromOk(result);
        }

        /// <summary>
        /// Always reads the professional source, whatever app the caller uses. Any exception during
        /// data loading or workbook building is turned into an error result instead of being
        /// thrown.
        /// </summary>
        public static Result<byte[]> GetExcelDisciplinas(int turmaId, int anoLetivo)
        {
            try
            {
                var configuracao = new InovarProfissionalDAL.DAL.Configuracao(
                    InovarProfissionalDAL.DAL.Configuracao.Columns.Fk_Escola, 1);

                var usaHoras = configuracao.SumariosPorHoraInicioFim;
                // The formula value goes only to DaCronogramaDisciplinas; the sheet itself does
                // not use it.
                var valueTempoLectivo = GetValorFormulaParaMinutosTempoLectivo(anoLetivo);

                var datasPeriosAnoLetivo = ProfissionalAnoLectivoService.DaDatasPeriodosAnoLectivo(anoLetivo);
                var dataInicio = "";
                if (datasPeriosAnoLetivo != null)
                {
                    dataInicio = datasPeriosAnoLetivo[1].Item1.ToShortDateString();
                }

                var disciplinas = new ModuloService().DaCronogramaDisciplinas(turmaId, 1, anoLetivo,
                    valueTempoLectivo, dataInicio, usaHoras, false);

                // Column order must match the order of the values in the object array added per
                // row, because DataRowCollection.Add assigns them by position.
                var dt = new DataTable();
                dt.Columns.Add("Disciplina", typeof(string));
                dt.Columns.Add("Professor", typeof(string));
                dt.Columns.Add("Tempos_Curriculares_Disciplina", typeof(double));
                dt.Columns.Add("Tempos_Dados_Disciplina", typeof(double));
                dt.Columns.Add("Tempos_Faltam_Disciplina", typeof(double));
                dt.Columns.Add("Data_Inicio_Disciplina", typeof(string));
                dt.Columns.Add("Data_Fim_Disciplina", typeof(string));
                dt.Columns.Add("Ordem_Modulo", typeof(string));
                dt.Columns.Add("Codigo_Modulo", typeof(string));
                dt.Columns.Add("Modulo", typeof(string));
                dt.Columns.Add("Tempos_Curriculares_Modulo", typeof(double));
                dt.Columns.Add("Tempos_Dados_Modulo", typeof(double));
                dt.Columns.Add("Tempos_Faltam_Modulo", typeof(double));
                dt.Columns.Add("Data_Inicio_Modulo", typeof(string));
                dt.Columns.Add("Data_Fim_Modulo", typeof(string));

                // A discipline whose module list is empty or missing adds no rows.
                foreach (var d in disciplinas)
                {
                    // Discipline values are repeated on every module row. Dates stay as the source
                    // strings, not parsed, and teacher names are joined with ";" rather than the "
                    // ; " used in the models.
                    foreach (var m in d.Lista_Modulos ?? new List<ModuloCronogramaProfissional>())
                    {
                        dt.Rows.Add(new object[]
                        {
                            d.Nome_Disciplina,
                            m._Docentes != null ? string.Join(";", m._Docentes) : "",
                            d.Tempos_Curriculares,
                            d.Tempos_Dados,
                            d.Tempos_Faltam,
                            d.Data_Inicio,
                            d.Data_Fim,
                            m.Numero_Ordem,
                            m.Codigo_Modulo,
                            m.Nome_Modulo,
                            m.Tempos_Curriculares,
                            m.Tempos_Leccionados,
                            m.Tempos_Faltam,
                            m.Data_Inicio,
                            m.Data_Conclusao
                        });
                    }
                }

                var xls = new PretyXLS2007();
                xls.AddShet(dt, 22, 64, "Cronograma", false);
                // The workbook is returned as bytes, so the caller decides the file name and
                // content type.
                return Result<byte[]>.FromOk(xls.AsByteArray());
            }
            catch (Exception)
            {
                return Result<byte[]>.FromError("Erro ao gerar o ficheiro excel");
            }
        }

        /// <summary>
        /// Each path ignores some arguments: the professional one drops grupoOpcaoDisciplinarId and
        /// turno, and the basic one drops anoLetivo.
        /// </summary>
        public static Result<List<CronogramaModuloModel>> GetSumariosModulos(int turmaId, int disciplinaId,
            int grupoOpcaoDisciplinarId, int turno, int ofertaTurnoId, int professorId, int anoLetivo, int app)
        {
            if (app == (int)AppItem.Profissional)
            {
                return GetSumariosModulosProfissional(turmaId, disciplinaId, ofertaTurnoId, professorId, anoLetivo);
            }
            else
            {
                return GetSumariosModulosBasico(turmaId, disciplinaId, grupoOpcaoDisciplinarId, turno, ofertaTurnoId, professorId);
            }
        }

        private static Result<List<CronogramaModuloModel>> GetSumariosModulosBasico(int turmaId, int disciplinaId, int grupoOpcaoDisciplinarId, int turno, int ofertaTurnoId, int professorId)
        {
            var escola = new Escola();
            var escolaLectiva = escola.Listar(1);
            var usaHoras = escolaLectiva.CalculaContagemPelasHoras;

            var service = new InovarServices.EnsinoBasico.Vocacional.CronogramaService();
            var modulos = service.ListarModulosDaDisciplina(disciplinaId, grupoOpcaoDisciplinarId, turno, turmaId, usaHoras);

            // A professorId of 0 or less disables filtering and keeps every module. Otherwise the
            // ids this service returns for that professor and ofertaTurnoId are excluded.
            var naoLecionados = professorId > 0
                ? new ModuloNaoLecionadoService().GetIdsModulosNaoLecionados(professorId, ofertaTurnoId)
                : new List<int>();

            // Filters on MatrizModuloId, so the ids from the not-taught service must be matrix
            // module ids. Surviving modules are mapped the same way as in GetModulosBasico.
            var result = modulos.Where(m => !naoLecionados.Contains(m.MatrizModuloId)).Select(m => new CronogramaModuloModel
            {
                Ordem = m.Ordem,
                Modulo = m.Modulo,
                Codigo = m.Codigo,
                Docentes = "",
                TemposCurriculares = m.TemposCurriculares,
                TemposDados = m.TemposDados,
                TemposFalta = m.TemposFalta,
                DataInicio = m.DataInicio.Year > 1900 ? (DateTime?)m.DataInicio : null,
                DataTermo = m.DataTermo.Year > 1900 ? (DateTime?)m.DataTermo : null,
                TemMaisTemposAposDataFim = m.TemposQueFaltamNoHorario > 0,
                TemposQueFaltamNoHorario = m.TemposQueFaltamNoHorario
            }).ToList();

            return Result<List<CronogramaModuloModel>>.FromOk(result);
        }
        
        private static Result<List<CronogramaModuloModel>> GetSumariosModulosProfissional(int turmaId, int disciplinaId,
            int ofertaTurnoId, int professorId, int anoLetivo)
        {
            var configuracao = new InovarProfissionalDAL.DAL.Configuracao(
                InovarProfissionalDAL.DAL.Configuracao.Columns.Fk_Escola, 1);

            var usaHoras = configuracao.SumariosPorHoraInicioFim;
            var datasPeriosAnoLetivo = ProfissionalAnoLectivoService.DaDatasPeriodosAnoLectivo(anoLetivo);
            var dataInicio = "";
            if (datasPeriosAnoLetivo != null)
            {
                dataInicio = datasPeriosAnoLetivo[1].Item1.ToShortDateString();
            }

            // The single professor id is wrapped in a list to match the signature. Unlike the
            // discipline path, no tempo-letivo formula value is computed here.
            var modulos = new ModuloService().DaCronogramaModulos(turmaId, 0, ofertaTurnoId, new List<int> { professorId },
                disciplinaId, dataInicio, usaHoras, true);

            // The label is built as "(code) name", the same format the professional discipline
            // path uses for its modules.
            var list = modulos.Select(m => new CronogramaModuloModel
            {
                Ordem = m.Numero_Ordem,
                Modulo = "(" + m.Codigo_Modulo + ") " + m.Nome_Modulo,
                Codigo = m.Codigo_Modulo,
                Docentes = m._Docentes != null ? string.Join(" ; ", m._Docentes) : "",
                TemposCurriculares = m.Tempos_Curriculares,
                TemposDados = m.Tempos_Leccionados,
                TemposFalta = m.Tempos_Faltam,
                DataInicio = ParseDate(m.Data_Inicio),
                DataTermo = ParseDate(m.Data_Conclusao),
                TemMaisTemposAposDataFim = m._TemMaisTemposAposDataFim,
                TemposQueFaltamNoHorario = m._QuantosTemposFaltamAposDataFim
            }).ToList();

            return Result<List<CronogramaModuloModel>>.FromOk(list);
        }

        /// <summary>
        /// A null or blank string gives null. Otherwise it parses with the day-month-year pattern
        /// separated by dashes, and a parsed year of 1900 or earlier is also treated as no date.
        /// </summary>
        private static DateTime? ParseDate(string value)
        {
            if (string.IsNullOrWhiteSpace(value)) return null;
            var date = value.ToDateAndTimeNullable("dd-MM-yyyy");
            return date.HasValue && date.Value.Year > 1900 ? date : (DateTime?)null;
        }

        /// <summary>
        /// Looks up the year in the dictionary built for school 1 and its MISI code. A missing year
        /// falls back by era: 2011 gives 0.75, while 2012 or later gives 50.
        /// </summary>
        private static double GetValorFormulaParaMinutosTempoLectivo(int anoLetivo)
        {
            var escolaService = new EscolaService();
            var codigoMISI = escolaService.DaCodigoEscolaMISI(1);

            var utilBD = new InovarProfissionalDAL.DAL.UtilService();
            var valorDict = utilBD.ConstroiValorFormulaParaMinutosTempoLectivo(1, codigoMISI.ToString());

            if (!valorDict.ContainsKey(anoLetivo))
            {
                if (anoLetivo < 2012)
                {
                    return 0.75;
                }
                return 50;
            }
            return valorDict[anoLetivo];
        }
    }
}
