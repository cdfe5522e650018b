/*
 * Exposes one GET route that returns the start and end dates of a school year for a given year,
 * class and application number. The numeric app value is converted to AppItem, with a fallback for
 * values the enum does not define, before the GLOBAL_ service computes the dates.
 */
using Nancy;
using System;
using galnevex.API.Common;
using galnevex.API.Models;
using InovarMais.Core.Shared;
using InovarServices.EnsinoBasico;
using Nancy.Responses.Negotiation;
using galnevex.Services.Responses;
using galnevex.API.Extensions;

namespace galnevex.API.InovarAlunos.Modules
{
    public class AnoLetivoModule : SecuredModule
    {
        public AnoLetivoModule() : base(EndPointsManager.EntradaApiInovarAlunos)
        {
            Get["anoletivo/limites/{ano:int}/{idTurma:int}/{app:int}"] = (r) =>
            {
                return GetLimites(r.ano, r.idTurma, r.app); 
            };

        }

        Negotiator GetLimites(int ano, int idTurma, int app)
        {
            AppItem appLimites = InovarMais.Core.Shared.AppItem.IdentUnicoNacional;
            // Only values defined in AppItem are cast; any other number keeps the
            // IdentUnicoNacional default instead of producing an undefined enum value.
            if (Enum.IsDefined(typeof(AppItem), app))
                appLimites = (AppItem)app;

            AnoLectivoService.AnoLectivoComLimites result = InovarServices.GLOBAL_.AnoLetivoService.GetDatasAnoLectivo(ano, idTurma, appLimites);
            // Only the year, start and end are copied into the response model.
            AnoLectivoModel model = new AnoLectivoModel() { AnoLectivo = result.AnoLectivo, Inicio = result.Inicio, Termo = result.Termo};

            return this.Negotiate.SuccessWithModelAsJson(Result<AnoLectivoModel>.FromOk(model));
        }
    }
}
