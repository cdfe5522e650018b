/*
 * Wraps PresencaService for the teacher-absence screens. It lists teachers and classes, loads one
 * day's schedule by teacher or by class, and toggles an absence on a single schedule slot together
 * with its associated slots. For date ranges, it checks which days already have written summaries
 * and marks every slot of every day as away. When an administrator asks for it, the collected
 * summaries are also deleted. Summary deletion is routed to a different service depending on the
 * summary's origin application and type, and each call builds its own service instances.
 */
using galnevex.API.Models;
using galnevex.Services.Models;
using galnevex.Services.Responses;
using InovarDal.Utils;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Web;
using InovarMais.Core.Extensions;

namespace galnevex.API.Services.InovarAlunos
{
    public class FaltasDocentesService
    {
        const int MAX_MIN_TO_MANAGE_ABSENCE = 5;
        public static List<NamedItem> GetDocentes()
        {
            // Each key/value pair from GetTeachers becomes a NamedItem, with the key as Id and the
            // value as Name.
            return new InovarServices.EnsinoBasico.Professor.PresencaService()
                .GetTeachers()
                .Select(x => { return new NamedItem() { Id = x.Key, Name = x.Value }; })
                .ToList();
        }

        public static List<FaltasDocenteTurma> GetTurmas(int anoEscolar)
        {
            return new InovarServices.EnsinoBasico.Professor.PresencaService()
                .GetClasses(anoEscolar)
                .Select(x => { return new FaltasDocenteTurma() { Id = x.Key.Item1, Name = x.Value, App = x.Key.Item2 }; })
                .ToList();
        }

        public static List<InovarServices.EnsinoBasico.Professor.PresencaService.Appointment> GetFaltas(int idProfessor, int idTurma, DateTime data, InovarMais.Core.Shared.AppItem app)
        {
            var ser = new InovarServices.EnsinoBasico.Professor.PresencaService();

            // A teacher id takes precedence, and the class id is used only when no teacher is
            // given. With neither, an empty list is returned.
            if (idProfessor > 0)
                return ser.GetScheduleFromTeacher(idProfessor, data).ToList();

            if (idTurma > 0)
                return ser.GetScheduleFromClass(idTurma, data, app).ToList();

            return new List<InovarServices.EnsinoBasico.Professor.PresencaService.Appointment>();
        }

        public static VerificarSumarioResult VerificarSumarios(int idProfessor, DateTime dataInicio, DateTime dataFim, int userId, string userName, string ip, bool isAdmin)
        {
            // When no teacher is selected, the method returns null rather than a result object.
            if (idProfessor == 0)
                return null;
            // This counts whole days between the dates, and the loop below runs dateRange+1 times.
            // So the 3rd to the 5th gives Days = 2 and checks the 3rd, 4th and 5th. An end date
            // before the start makes the count negative, and then no day is checked.
            int dateRange = (dataFim - dataInicio).Days;
            DateTime d;
            const string SingularMessage = "Há sumários escritos pelo(a) docente ";
            var sb = new List<string>();
            string name;
            name = new InovarDal.DALIDENT.Professor(idProfessor).Nome;

            // The list starts with a header line, so a count above one means at least one summary
            // was found.
            sb.Add(SingularMessage + name);
            for (d = dataInicio; dateRange >= 0; d = d.AddDays(1), --dateRange)
                sb.AddRange(GetSumariosEscritosDia(idProfessor, userId, userName, ip, d).Select(x => x.Descricao));

            if (sb.Count > 1)//tem sumarios
            {
                // Administrators get the full list of summaries and may proceed; anyone else is
                // blocked.
                if (isAdmin)
                    return new VerificarSumarioResult(temsumario: true, ok: true, message: string.Join(Environment.NewLine, sb));
                else
                    return new VerificarSumarioResult(temsumario: true, ok: false, message: "Não e possível marcar faltas no intervalo de datas pretendido porque já existem sumários escritos.");
            }
            else
                return new VerificarSumarioResult(temsumario: false, ok: true, "Marcar falta do dia " + dataInicio.ToString("dd-MM-yyyy") + " ao dia " + dataFim.ToString("dd-MM-yyyy") + " ?");
        }





        public static FaltasDocenteResult MarcarFalta(InovarServices.EnsinoBasico.Professor.PresencaService.Appointment falta, int idProfessor, int anoLetivo, bool removerSumarios, int userId, string userName, string ip, bool isAdmin, string authType)
        {
            if (falta == null)
                return new FaltasDocenteResult(null, false, "Erro ao obter falta.");

            InovarServices.EnsinoBasico.Professor.PresencaService serv = new InovarServices.EnsinoBasico.Professor.PresencaService();
            // An absence id of 0 means none is recorded yet, so the call marks the absence;
            // otherwise it removes the existing one. This makes the call a toggle.
            if (falta.Absence.Id == 0) //new
            {
                if (removerSumarios && isAdmin)
                {
                    // Only an administrator who asked for it has the slot's summary deleted, with
                    // today as both date bounds, before the absence is saved.
                    serv.ApagarSumario(falta, anoLetivo, falta.SummaryId, idProfessor, DateTime.Today, DateTime.Today, userId, ip, userName, authType);
                }

                return TrySaveAbsence(falta, idProfessor, userId, userName, ip);
            }
            else
            {
                return TryRemoveAbsence(falta, idProfessor, userId, userName, ip, isAdmin);
            }
        }

        public static FaltasDocenteResult MarcarFaltas(int idProfessor, DateTime dataInicio, DateTime dataFim, bool removerSumarios, int userId, string userName, string ip, bool isAdmin, string perfil)
        {
            if (idProfessor == 0)
                return null;

            int dateRange = (dataFim - dataInicio).Days;
            DateTime d;

            // The range is logged before any change is made, and the same text is returned as the
            // result message.
            var log = new InovarServices.EnsinoBasico.LogService(userName, ip);

            //Criar history log
            var logMessage = $"O utilizador {userName} marcou falta ao professor com id {idProfessor} do dia {dataInicio:dd/MM/yyyy} ao dia {dataFim:dd/MM/yyyy}";
            // The first argument is a fixed key passed unchanged to SetLog.
            log.SetLog("19804C16-27A7-4A4B-AE66-135B4E79D2DC", logMessage);

            string name;
            name = new InovarDal.DALIDENT.Professor(idProfessor).Nome;

            // Summaries are only deleted for admins who asked for it, as for a single absence.
            if (!(removerSumarios && isAdmin))
            {
                const string SingularMessage = "Há sumários escritos pelo(a) docente ";
                var sb = new List<string>();
                sb.Add(SingularMessage + name);
                // For each day, every slot in the teacher's schedule is marked away, and the
                // summaries are left in place.
                for (d = dataInicio; dateRange >= 0; d = d.AddDays(1), --dateRange)
                    sb.AddRange(SetTeacherStatusToAwayAllDay(idProfessor, userId, userName, ip, d));
            }
            else
            {
                var itensSumarios = new List<SumarioEscrito>();

                // Each day is marked away first and then has its summaries collected. The
                // collected summaries are deleted only after the whole range has been marked.
                for (d = dataInicio; dateRange >= 0; d = d.AddDays(1), --dateRange)
                {
                    SetTeacherStatusToAwayAllDay(idProfessor, userId, userName, ip, d);
                    itensSumarios.AddRange(GetSumariosEscritosDia(idProfessor, userId, userName, ip, d));
                }

                var serv = new InovarServices.EnsinoBasico.ProfessorService();
                var serv2 = new InovarServices.EnsinoBasico.ProfessorServiceNovoLayout();
                var webserv = new InovarProfissionalDAL.DAL.ProfessorWebServise();
                var apoiosService = new InovarProfissionalDAL.DAL.ApoiosService();

                foreach (var item in itensSumarios)
                {
                    // Summaries from AppProfissional go to the professional-course services, and
                    // the rest go to ProfessorService. A type with no matching branch is not
                    // deleted.
                    if (item.AplicacaoOrigem == InovarMais.Core.Shared.AppItem.AppProfissional)
                    {
                        if (item.Tipo == InovarServices.EnsinoBasico.Professor.PresencaService.TipoSumario.SumarioLectivo)
                        {
                            // Lesson summaries in AppProfissional are deleted within the start and
                            // end dates of the active school year for that application.
                            var limites = InovarServices.GLOBAL_.AnoLetivoService.GetDatasAnoLectivoAtivo(0, InovarMais.Core.Shared.AppItem.AppProfissional);
                            webserv.ApagaSumarioWeb(item.IDSumario, limites.Inicio, limites.Termo, userId, perfil, ip);
                        }
                        else if (item.Tipo == InovarServices.EnsinoBasico.Professor.PresencaService.TipoSumario.ApoioIndividualizado)
                        {
                            apoiosService.ApagaSumarioApoioIndividual(item.IDSumario, userName, ip);
                        }
                    }
                    else if (item.Tipo == InovarServices.EnsinoBasico.Professor.PresencaService.TipoSumario.ApoioIndividualizado)
                    {
                        serv.ApagaSumarioApoioIndividual(item.IDSumario, userName, ip);
                    }
                    else if (item.Tipo == InovarServices.EnsinoBasico.Professor.PresencaService.TipoSumario.ActividadeNaoLectiva)
                    {
                        serv.ApagarSumarioActividadeNaoLectiva(item.IDSumario, userName, ip);
                    }
                    else if (item.Tipo == InovarServices.EnsinoBasico.Professor.PresencaService.TipoSumario.SumarioLectivo)
                    {
                        serv.ApagaSumario(item.IDSumario, userName, ip);
                        // A lesson summary outside AppProfissional also has its signatures removed
                        // through the new-layout service.
                        serv2.ApagaAssinaturasDoSumario(item.IDSumario);
                    }
                }
            }
            return new FaltasDocenteResult(null, true, logMessage);
        }

        public static void SetTeacherStatusToAway(int teacherID, int scheduleID, List<int> associatedSchedulesID, InovarMais.Core.Shared.AppItem type, int userId, string user, string ip)
        {
            // The dictionary is keyed by schedule id, so a main slot that also appears among its
            // associated ids is sent once. Every slot gets the same application type.
            var schedules = new Dictionary<int, InovarMais.Core.Shared.AppItem>();
            schedules[scheduleID] = type;
            foreach (var item in associatedSchedulesID)
                schedules[item] = type;

            var serv = new InovarServices.EnsinoBasico.Professor.PresencaService();
            serv.SetTeacherStatusToAway(teacherID, schedules, userId, user, ip);
        }

        private static FaltasDocenteResult TrySaveAbsence(InovarServices.EnsinoBasico.Professor.PresencaService.Appointment item, int? idProf, int userId, string userName, string ip)
        {
            var serv = new InovarServices.EnsinoBasico.Professor.PresencaService();
            // idProf is dereferenced with Value, so callers must pass a value; MarcarFalta passes
            // its int argument.
            SetTeacherStatusToAway(idProf.Value, item.Id, item.AssociatedIds, item.AplicacaoOrigem, userId, userName, ip);

            // The absence is read back after saving so the returned item carries the stored
            // record. A teacher id of 0 or less is sent as null.
            item.Absence = serv.GetTeacherAbsence(item.Id, item.AplicacaoOrigem, idProf > 0 ? idProf : null);
            return new FaltasDocenteResult(item, true, "");
        }

        private static FaltasDocenteResult TryRemoveAbsence(InovarServices.EnsinoBasico.Professor.PresencaService.Appointment item, int? idProf, int userId, string userName, string ip, bool isAdmin)
        {

            // Without admin rights, a user can remove only an absence they recorded themselves.
            if (!isAdmin && item.Absence.UserId != userId)
                return new FaltasDocenteResult(item, false, "Só o supervisor pode remover esta falta.");

            // A slot id of 0 is refused with an empty message. A negative id is deleted by its
            // absence id, and a positive one is cleared through every linked slot.
            if (item.Id == 0) //por marcar
                return new FaltasDocenteResult(item, false, "");
            else if (item.Id < 0) //Individualizado
            {
                var serv = new InovarServices.EnsinoBasico.Professor.PresencaService();
                serv.DeleteTeacherAbsence(item.Absence.Id, userName, ip);
            }
            else
            {
                // A teacher id of 0 or less is passed as null, as in TrySaveAbsence.
                DeleteTeacherAbsenceFromSchedule(item.Id, item.AssociatedIds, item.AplicacaoOrigem, (idProf > 0 ? idProf : null), userName, ip);
            }

            item.Absence.Remove();
            return new FaltasDocenteResult(item, true, "");
        }

        internal static void DeleteTeacherAbsenceFromSchedule(int scheduleID, List<int> associatedSchedulesID, InovarMais.Core.Shared.AppItem type, int? pkProfessor, string user, string ip)
        {
            var schedules = new List<int>() { scheduleID };
            schedules.AddRange(associatedSchedulesID);

            var serv = new InovarServices.EnsinoBasico.Professor.PresencaService();

            foreach (var item in schedules)
            {
                var absence = serv.GetTeacherAbsence(item, type, pkProfessor);
                // An absence id of 0 means nothing is recorded on that slot, so it is skipped.
                if (absence.Id != 0)
                {
                    serv.DeleteTeacherAbsence(absence.Id, user, ip);
                }
            }
        }

        public static List<string> SetTeacherStatusToAwayAllDay(int pkProfessor, int userID, string user, string ip, DateTime data)
        {
            var serv1 = new InovarServices.EnsinoBasico.Professor.PresencaService();
            var result = new List<string>();
            // Every slot in the teacher's schedule for that day is marked away, together with its
            // associated slots, through SetTeacherStatusToAway.
            foreach (var item in serv1.GetScheduleFromTeacher(pkProfessor, data))
            {
                SetTeacherStatusToAway(pkProfessor, item.Id, item.AssociatedIds, item.AplicacaoOrigem, userID, user, ip);
            }
            return result;
        }

        public static List<SumarioEscrito> GetSumariosEscritosDia(int pkProfessor, int userID, string user, string ip, DateTime data)
        {
            var serv1 = new InovarServices.EnsinoBasico.Professor.PresencaService();
            var result = new List<SumarioEscrito>();
            foreach (var item in serv1.GetScheduleFromTeacher(pkProfessor, data))
            {
                // AlreadyBusy marks a slot whose summary is already written, and only those slots
                // are reported.
                if (item.AlreadyBusy)//Tem sumario
                {
                    // Minutes are padded to two digits but hours are not, so 9:05 to 10:30 gives
                    // "das 9:05 às 10:30".
                    var min1 = item.Begining.Minute >= 10 ? item.Begining.Minute.ToString() : "0" + item.Begining.Minute;
                    var min2 = item.Ending.Minute >= 10 ? item.Ending.Minute.ToString() : "0" + item.Ending.Minute;
                    string hour = $"das {item.Begining.Hour}:{min1} às {item.Ending.Hour}:{min2}";
                    // The time text is appended to the subject only when the subject does not
                    // already contain it. Each description starts with " - " and the day's date.
                    result.Add(new SumarioEscrito()
                    {
                        Tipo = item.TipoSumario,
                        IDSumario = (int)item.SummaryId,
                        Descricao = item.Subject.Contains(hour) ? " - " + data.To_ddmmyyyy_ZeroPadded() + " " + item.Subject : " - " + data.To_ddmmyyyy_ZeroPadded() + " " + item.Subject + hour,
                        AplicacaoOrigem = item.AplicacaoOrigem
                    });

                }
            }
            return result;
        }

        public static string DevolveNomeRelatorioComCertificacao(string nomeMenu, string buttontext)
        {
            // A certified name configured for the menu replaces the button text; a null or empty
            // one keeps the button text.
            var certified = new InovarServices.EnsinoBasico.BotaoImpressaoService().Get_ButtonCertified(nomeMenu);
            return string.IsNullOrEmpty(certified) ? buttontext : certified;
        }
    }

}
