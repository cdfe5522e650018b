/*
 * Exposes HTTP routes for extra-activity schedule events, rooms and activity configuration. Each
 * handler takes route values or binds the request body, forwards them to a static HorarioService
 * method, and wraps the result as JSON with Negotiate.SuccessWithModelAsJson. Routes are
 * registered in the constructor under the base path from EndPointsManager.AtividadesExtraHorario.
 * Write handlers cast the current user to InovarAlunosIdentity and pass its UserName and IP to the
 * service. Only save, generate and copy catch exceptions; exceptions from the other handlers reach
 * Nancy unhandled.
 */
using galnevex.API.Common;
using galnevex.API.Extensions;
using galnevex.API.InovarAlunos.Modules.AtividadesExtra;
using galnevex.API.InovarAlunos.Security;
using galnevex.Services;
using galnevex.Services.AtividadesExtra.Models;
using galnevex.Services.AtividadesExtra.Services;
using galnevex.Services.Extensions;
using Nancy;
using Nancy.ModelBinding;
using Nancy.Responses.Negotiation;
using System;

namespace galnevex.API.InovarAlunos.Modules.AtividadesExtra
{
    public class HorarioModule : SecuredModule
    {
        public HorarioModule() : base(EndPointsManager.AtividadesExtraHorario)
        {
            // The int constraint means a non-numeric segment does not match this route at all, so
            // GetEventoById never receives an unparsed value.
            Get["evento/{idHorario:int}/"] = r => GetEventoById((int)r.idHorario);

            Post["evento/save"] = r => SaveEvento();

            Post["evento/delete"] = r => DeleteEvento();

            Post["evento/delete/betweendates"] = r => DeleteHorarioEntreDatas();

            Get["salas/ativas"] = r => GetSalasAtivas();

            // Unlike the datetime routes below, inicio and fim carry no constraint and arrive as
            // raw strings. GetSalasDisponiveis parses them with the pattern yyyy-MM-ddTHH-mm,
            // which separates hour and minute with a hyphen, not a colon.
            Get["salas/disponiveis/{inicio}/{fim}/{ativas:bool}"] = r => GetSalasDisponiveis((string)r.inicio, (string)r.fim, (bool)r.ativas);

            Get["atividades/{anoLetivo:int}/"] = r => GetConfigAtividades((int)r.anoLetivo);

            Post["gerar"] = r => GerarHorario();

            Post["copiar"] = r => CopiarHorario();

            // Here Nancy's datetime constraint does the parsing, so these segments follow a
            // different format from the salas/disponiveis route.
            Get["atividade/{anoLetivo:int}/{idAtividade:int}/{inicio:datetime}/{fim:datetime}"] = r => GetHorarioAtividade((int)r.anoLetivo, (int)r.idAtividade, (DateTime)r.inicio, (DateTime)r.fim);

            // The docente route passes idProfessor to GetHorarioTecnico.
            Get["docente/{anoLetivo:int}/{idProfessor:int}/{inicio:datetime}/{fim:datetime}"] = r => GetHorarioTecnico((int)r.anoLetivo, (int)r.idProfessor, (DateTime)r.inicio, (DateTime)r.fim);
        }

        private Negotiator GetEventoById(int idHorario)
        {
            var result = HorarioService.GetById(idHorario);
            return Negotiate.SuccessWithModelAsJson(result);
        }

        private Negotiator SaveEvento()
        {
            try
            {
                // Binding sits inside the try, so a malformed body also ends as the fixed 500
                // message rather than an unhandled exception.
                var evento = this.Bind<AtividadeExtraHorario>();

                // The cast throws if CurrentUser is another identity type. A null user makes the
                // next line throw. Both are caught here, but DeleteEvento and
                // DeleteHorarioEntreDatas do the same cast with no try.
                var identity = (InovarAlunosIdentity)Context.CurrentUser;
                var result = HorarioService.Save(evento, identity.UserName, identity.IP);

                return Negotiate.SuccessWithModelAsJson(result);
            }
            catch (Exception)
            {
                // Failures come back as a 500 whose body is a fixed message, so callers of save,
                // generate and copy get an error model instead of Nancy's default error page.
                return Negotiate.WithStatusCode(HttpStatusCode.InternalServerError).WithContentType("application/json").WithModel("Não foi possível efetuar a operação");
            }
        }

        private Negotiator DeleteEvento()
        {
            var evento = this.Bind<AtividadeExtraHorario>();

            var identity = (InovarAlunosIdentity)Context.CurrentUser;
            var result = HorarioService.DeleteEvento(evento, identity.UserName, identity.IP);

            return Negotiate.SuccessWithModelAsJson(result);
        }

        private Negotiator DeleteHorarioEntreDatas()
        {
            // The range delete binds its own EventoToDelete model, not the AtividadeExtraHorario
            // used by single-event delete.
            var evento = this.Bind<EventoToDelete>();

            var identity = (InovarAlunosIdentity)Context.CurrentUser;
            var result = HorarioService.DeleteHorarioEntreDatas(evento, identity.UserName, identity.IP);

            return Negotiate.SuccessWithModelAsJson(result);
        }

        private Negotiator GetConfigAtividades(int anoLetivo)
        {
            var result = HorarioService.GetConfigAtividades(anoLetivo);
            return Negotiate.SuccessWithModelAsJson(result);
        }

        private Negotiator GerarHorario()
        {
            try
            {
                // Generation input is an AtividadeExtraGerarHorario, separate from the
                // single-event model used by save.
                var evento = this.Bind<AtividadeExtraGerarHorario>();

                var identity = (InovarAlunosIdentity)Context.CurrentUser;
                var result = HorarioService.GerarHorario(evento, identity.UserName, identity.IP);

                return Negotiate.SuccessWithModelAsJson(result);
            }
            catch (Exception)
            {
                return Negotiate.WithStatusCode(HttpStatusCode.InternalServerError).WithContentType("application/json").WithModel("Não foi possível efetuar a operação");
            }
        }

        private Negotiator CopiarHorario()
        {
            try
            {
                // Copy takes an EventosToCopy model, and its errors map to the same 500 response
                // as save and generate.
                var model = this.Bind<EventosToCopy>();

                var identity = (InovarAlunosIdentity)Context.CurrentUser;
                var result = HorarioService.CopiarHorario(model, identity.UserName, identity.IP);

                return Negotiate.SuccessWithModelAsJson(result);
            }
            catch (Exception)
            {
                return Negotiate.WithStatusCode(HttpStatusCode.InternalServerError).WithContentType("application/json").WithModel("Não foi possível efetuar a operação");
            }
        }

        private Negotiator GetHorarioAtividade(int anoLetivo, int idAtividade, DateTime inicio, DateTime fim)
        {
            var result = HorarioService.GetHorarioAtividade(anoLetivo, idAtividade, inicio, fim);
            return Negotiate.SuccessWithModelAsJson(result);
        }

        private Negotiator GetHorarioTecnico(int anoLetivo, int idProfessor, DateTime inicio, DateTime fim)
        {
            var result = HorarioService.GetHorarioTecnico(anoLetivo, idProfessor, inicio, fim);
            return Negotiate.SuccessWithModelAsJson(result);
        }


        private Negotiator GetSalasAtivas()
        {
            var result = HorarioService.GetSalasAtivas();
            return Negotiate.SuccessWithModelAsJson(result);
        }

        private Negotiator GetSalasDisponiveis(string inicio, string fim, bool ativas)
        {
            // Both strings must match the hyphenated pattern exactly. Any parse failure or service
            // exception escapes, because this handler has no try/catch.
            var result = HorarioService.GetSalasDisponiveis(inicio.ToDateAndTime("yyyy-MM-ddTHH-mm"), fim.ToDateAndTime("yyyy-MM-ddTHH-mm"), ativas);
            return Negotiate.SuccessWithModelAsJson(result);
        }

    }
}
