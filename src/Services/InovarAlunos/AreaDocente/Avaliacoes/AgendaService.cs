/*
 * Builds a class calendar by merging agenda entries kept through the professor services with
 * activity dates from the annual activities plan read through CnnPAA, and returns every answer
 * wrapped in a Result. Month marks come from both sources as day strings, while a single day's
 * agenda maps stored entries to EventoAgenda and then appends plan activities flagged IsPAA.
 * Adding and removing entries pass straight to the professor services along with the user and IP.
 * Several methods catch any exception and return its message as an error Result, but
 * GetDisciplinasProfessor, VerificaSeDocenteTemDisciplina and GetEB188Meses let exceptions
 * propagate.
 */
using galnevex.API.Models.Avaliacoes;
using galnevex.API.Services.InovarPAA;
using galnevex.Services.Models;
using galnevex.Services.Responses;

using InovarMais.Core.Extensions;
using InovarServices.DALDTOs;
using InovarServices.EnsinoBasico;
using InovarServices.GLOBAL_;

using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Web;
using UtilService = InovarServices.EnsinoBasico.UtilService;

namespace galnevex.API.Services.InovarAlunos.AreaDocente.Avaliacoes
{
    public class AgendaService
    {
        /// <summary>
        /// Returns the days in a month that have something scheduled for the class. Stored agenda
        /// days are taken from the "Dia" column exactly as the table gives them. Plan dates are
        /// then formatted as dd-MM-yyyy (5 March 2024 becomes "05-03-2024") and added only if that
        /// exact string is not already in the list. Repeated values coming from the table itself
        /// are kept.
        /// </summary>
        public static Result<List<string>> GetMarcacoes(int idTurma, int ano, int mes)
        {
            try
            {
                DataTable table = new ProfessorService().DalistaDiasMesAgendaProfessor(ano, mes, idTurma);
                List<string> marcacoes = new List<string>();
                foreach (DataRow row in table.Rows)
                {
                    string dia = row["Dia"]?.ToString();
                    if (!string.IsNullOrEmpty(dia))
                    {
                        marcacoes.Add(dia);
                    }
                }

                CnnPAA paa = new CnnPAA(InovarMais.Core.Shared.AppItem.Estudantes, idTurma);

                // The plan is asked for the activity dates of the given month and year; an
                // activity with no date list is skipped.
                foreach (CnnPAA.StudentActivities item in paa.GetDatas(mes, ano))
                {
                    if(item.lDatas != null)
                    {
                        // Keeps only the dates in the requested month, so any other dates listed
                        // for an activity are ignored.
                        foreach (CnnPAA.StudentActivities.Data data in item.lDatas.Where(d => d.data.Year == ano && d.data.Month == mes))
                        {
                            string m = data.data.ToString("dd-MM-yyyy");
                            if (!marcacoes.Contains(m))
                            {
                                marcacoes.Add(m);
                            }
                        }
                    }
                }
                return Result<List<string>>.FromOk(marcacoes);
            }
            catch (Exception ex)
            {
                return Result<List<string>>.FromError(ex.Message);
            }
        }

        /// <summary>
        /// Builds one day's timetable entries. Start and end are the day's date plus the parsed
        /// hour strings, so an hour that fails to parse becomes midnight of that day. Id holds the
        /// shift offer key rather than an agenda key, and CreatedOn is set to DateTime.MinValue.
        /// </summary>
        public static Result<IList<EventoAgenda>> GetHorario(int idTurma, DateTime dia)
        {
            try
            {
                IList<EventoAgenda> eventos =
                    new HorariosService()
                        .Get_HorarioTurma(idTurma, dia, dia, InovarServices.ModalidadeDeEnsino.Basico)
                        .Select(x =>
                        new EventoAgenda()
                        {
                            Id = x.FK_OfertaTurno,
                            IdTurma = x.FK_Turma,
                            IdProfessor = x.FK_Professor,
                            IdDisciplina = x.FK_Disciplina,
                            Disciplina = x.DisciplinaExtenso,
                            Descricao = $"{x.DisciplinaExtenso} ({x.Sala})",
                            Inicio = dia.Date.Add(ParseHora(x.HoraInicio)),
                            Fim = dia.Date.Add(ParseHora(x.HoraTermo)),
                            CreatedOn = DateTime.MinValue
                        }).ToList();

                return Result<IList<EventoAgenda>>.FromOk(eventos);
            }
            catch (Exception ex)
            {
                return Result<IList<EventoAgenda>>.FromError(ex.Message);
            }
        }

        /// <summary>
        /// Stored entries come first and plan activities are appended after them. If the plan
        /// lookup throws, the caller gets an error and none of the stored entries.
        /// </summary>
        public static Result<IList<EventoAgenda>> GetAgenda(int idTurma, DateTime dia)
        {
            try
            {
                List<EventoAgenda> eventos =
                    new ProfessorServiceNovoLayout()
                        .DaDadosAgendaDia(dia, idTurma)
                        .Select(x => MapToEvento(x))
                        .ToList();

                eventos.AddRange(GetEventosPAA(idTurma, dia));

                return Result<IList<EventoAgenda>>.FromOk(eventos);
            }
            catch (Exception ex)
            {
                return Result<IList<EventoAgenda>>.FromError(ex.Message);
            }
        }
        /// <summary>
        /// The entry is stored as Inicio's date plus two "HH:mm" strings, for example 10:30 and
        /// 11:20. Fim's date is not stored, so only its time of day survives.
        /// </summary>
        public static Result AdicionarMarcacao(EventoAgenda marcacao, string user, string ip)
        {
            try
            {
                var agenda = new DTOAgenda(marcacao.Id,
                           marcacao.IdTurma,
                           marcacao.IdProfessor,
                           marcacao.IdDisciplina,
                           marcacao.Descricao,
                           marcacao.Inicio.Date,
                           marcacao.Inicio.ToString("HH:mm"),
                           marcacao.Fim.ToString("HH:mm"),
                           marcacao.Disciplina,
                           marcacao.CreatedOn);

                new ProfessorServiceNovoLayout().GravaMarcacoesAgendaProfessor(agenda, user, ip);

                return Result.FromOk();
            }
            catch (Exception ex)
            {

                return Result.FromError(ex.Message);
            }
            
        }
        /// <summary>
        /// Rows are grouped by discipline key, so several rows for the same discipline collapse
        /// into one item named after the first row of its group. The items are then ordered by
        /// name. When there are no rows, an empty list is returned as success.
        /// </summary>
        public static Result<List<NamedItem<int>>> GetDisciplinasProfessor(int idProf, int idTurma)
        {
            List<NamedItem<int>> disciplinas = new List<NamedItem<int>>();
            List<DTODisciplina> linhas = new ProfessorService().DaListaDisciplinasProfessor(idProf, idTurma, false);
            if (!linhas.Any())
            {
                return Result<List<NamedItem<int>>>.FromOk(disciplinas);
            }
            disciplinas = linhas.GroupBy(x => x.Pk_Disciplina).Select(x => new NamedItem<int>(x.Key, x.First().NomeExtenso)).OrderBy(x => x.Name)
                .ToList();
            return Result<List<NamedItem<int>>>.FromOk(disciplinas);
        }

        public static Result RemoverMarcacao(int id, string user, string ip)
        {
            try
            {
                // Deletes by agenda key, passing the user and IP through to the service.
                new ProfessorService().ApagaMarcacaoAgendaProfessor(id, user, ip);
                return Result.FromOk();
            }
            catch (Exception ex)
            {
                return Result.FromError(ex.Message);
            }
        }
        public static Result RemoverMarcacaoHorario(EventoAgenda marcacao)
        {

            return Result.FromOk();
        }

        /// <summary>
        /// Negates the service's "can record" answer, so true means the service refused a recording
        /// for that teacher, class, day and start hour, which is read here as an entry already
        /// existing.
        /// </summary>
        public static Result<bool> VerificaMarcacaoExiste(int idProfAgenda, int idTurma, DateTime dia, string horaInicio)
        {
            try
            {
                return Result<bool>.FromOk(!new ProfessorService().VerificaPodeGravarAgendaProfessor(idProfAgenda, idTurma, dia, horaInicio, true));
            }
            catch (Exception ex)
            {
                return Result<bool>.FromError(ex.Message);
            }
        }

        /// <summary>
        /// Access is granted to admins, to the class director, or to a teacher who has the
        /// discipline in the class. The checks short-circuit in that order, so the later queries
        /// only run when the earlier ones fail.
        /// </summary>
        public static Result<bool> VerificaSeDocenteTemDisciplina(int idTurma, int idDisciplina, int idProf, bool isAdmin)
        {
            if (!isAdmin &&
                 !new TurmaServiceNovoLayout().VerificaDirectorTumaDaTurma(idTurma, idProf) &&
                 !new ProfessorService().VerificaProfTemDisciplina(idProf, idTurma, idDisciplina))
            {
                return Result<bool>.FromOk(false);
            }
            return Result<bool>.FromOk(true);
        }

        /// <summary>
        /// Fills a month picker. A null table gives an error with an empty message. Otherwise entry
        /// 0 is a placeholder for choosing a date range, and it is followed by one item per row
        /// keyed by "Pk_Mes". That cast throws if the column is not an int.
        /// </summary>
        public static Result<List<NamedItem<int>>> GetEB188Meses()
        {
            DataTable table = new UtilService().DaTabelaMesesLectivos();
            if (table == null)
            {
                return Result<List<NamedItem<int>>>.FromError("");
            }
            List<NamedItem<int>> meses = new List<NamedItem<int>>();
            meses.Add(new NamedItem<int>(0, "<Escolher entre datas>"));
            foreach (DataRow row in table.Rows)
            {
                meses.Add(new NamedItem<int>((int)row["Pk_Mes"], row["Mes"].ToString()));
            }
            return Result<List<NamedItem<int>>>.FromOk(meses);
        }


        #region PRIVATE
        /// <summary>
        /// Builds one event per plan activity that has a date on the given day. The Any test uses
        /// exact DateTime equality, so a day that carries a time of day matches no date. Each event
        /// has Id, professor and discipline set to zero, is flagged IsPAA, and gets today's date as
        /// CreatedOn.
        /// </summary>
        private static List<EventoAgenda> GetEventosPAA(int idTurma, DateTime dia)
        {
            List<EventoAgenda> eventos = new List<EventoAgenda>();

            CnnPAA paa = new CnnPAA(InovarMais.Core.Shared.AppItem.Estudantes, idTurma);

            foreach (CnnPAA.StudentActivities item in paa.GetDatas(dia.Month, dia.Year))
            {
                if (item.lDatas != null)
                {
                    if (item.lDatas.Any(x => x.data == dia))
                    {
                        // An exactly equal date also has the same formatted text, so Find returns
                        // the entry whose inicio and termo hours give the event's times.
                        var infoDia = item.lDatas.Find(x => x.data.To_ddmmyyyy_ZeroPadded() == dia.To_ddmmyyyy_ZeroPadded());
                        eventos.Add(new EventoAgenda()
                        {
                            Id = 0,
                            IdTurma = idTurma,
                            IdProfessor = 0,
                            IdDisciplina = 0,
                            Disciplina = string.Empty,
                            Descricao = $"{item.NomeAtividade} (Plano anual de atividades)",
                            Inicio = dia.Date.Add(ParseHora(infoDia.inicio)),
                            Fim = dia.Date.Add(ParseHora(infoDia.termo)),
                            CreatedOn = DateTime.Now.Date,
                            IsPAA = true
                        });
                    }
                }
            }

            return eventos;
        }

        /// <summary>
        /// Maps a stored entry field by field, with start and end coming from the DTO's DataInicio
        /// and DataTermo.
        /// </summary>
        private static EventoAgenda MapToEvento(DTOAgenda x)
        {
            return new EventoAgenda()
            {
                Id = x.Pk_ProfessorAgenda,
                IdTurma = x.Fk_Turma,
                IdProfessor = x.Fk_Professor,
                IdDisciplina = x.Fk_Disciplina,
                Disciplina = x.Disciplina,
                Descricao = x.Descricao,
                Inicio = x.DataInicio(),
                Fim = x.DataTermo(),
                CreatedOn = x.CreatedOn,
                IsPAA = false
            };
        }
        /// <summary>
        /// TryParse leaves res at TimeSpan.Zero on failure, so null or unreadable text becomes
        /// 00:00, while "14:05" gives 14 hours 5 minutes.
        /// </summary>
        private static TimeSpan ParseHora(string hora)
        {
            TimeSpan res;
            TimeSpan.TryParse(hora, out res);
            return res;
        }

        private class PAAAtividade
        {
            public string processo { get; set; }
            public int anoLetivo { get; set; }
            public string NomeAtividade { get; set; }
            public int IDAtividade { get; set; }
            public List<PAAData> lDatas { get; set; }
        }
        private class PAAData
        {
            public DateTime data { get; set; }
            public string inicio { get; set; }
            public string termo { get; set; }
        }
        #endregion
    }
}
