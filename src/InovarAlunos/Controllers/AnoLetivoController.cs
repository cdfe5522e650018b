/*
 * Web API endpoints that report school-year data. One gives the start and end dates of a year for
 * a class and app, one lists the years of a school, and one checks whether a given day is a
 * teaching day. Each action calls a service directly and returns its result wrapped in
 * Result<T>.FromOk inside an HTTP 200.
 */
using galnevex.API.Models;
using InovarDal.DALIDENT;
using InovarDal.GLOBAL_;
using InovarMais.Core.Extensions;
using InovarMais.Core.Shared;
using galnevex.Services.Models;
using galnevex.Services.Responses;
using InovarServices.EnsinoBasico;
using InovarServices.EnsinoBasico.AnoLectivo.TempoLectivo;
using InovarServices.GLOBAL_;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web.Http;

namespace galnevex.API.InovarAlunos.Controllers
{
    [RoutePrefix("api/inovaralunos/anoletivo")]
    public class AnoLetivoController : BaseApiController
    {
        [HttpGet, Route("anoletivo/limites/{ano:int}/{idTurma:int}/{app:int}")]
        public IHttpActionResult Limites(int ano, int idTurma, int app)
        {
            // The app number from the route is cast straight to AppItem, and the service picks the
            // dates for that year, class and app.
            var anoletivo = AnoLetivoService.GetDatasAnoLectivo(ano, idTurma, (AppItem)app);

            var dto = new AnoLectivoModel()
            {
                AnoLectivo = anoletivo.AnoLectivo,
                Inicio = anoletivo.Inicio,
                Termo = anoletivo.Termo,
            };
            return Ok(Result<AnoLectivoModel>.FromOk(dto));
        }

        [HttpGet, Route("porescola/{pkEscola:int}")]
        public IHttpActionResult PorEscola(int pkEscola)
        {
            // Each year becomes a NamedItem whose value is Ano and whose label is AnoLectivoX.
            var dto = new AnoLectivoService().DaListaAnosLectivos(pkEscola).Select(a => new NamedItem<int>(a.Ano, a.AnoLectivoX)).ToList();
            return Ok(Result<List<NamedItem<int>>>.FromOk(dto));
        }


        [HttpGet, Route("limites/validadia/{anoLetivo:int}/{dia:datetime}/{app:int}")]
        public IHttpActionResult DataDentroDosLimites(int anoLetivo, DateTime dia, int app)
        {
            List<DateTime> datasLectivas;

            // Only AppItem.Profissional uses the professional calendar. Every other app value
            // falls through to the basic-education calendar.
            if ((AppItem)app == AppItem.Profissional)
            {
                datasLectivas = new InovarServices.GLOBAL_.Profissional.AnoLectivo.TempoLectivo.Dias.Service(anoLetivo).DatasLectivas;
            }
            else
            {
                datasLectivas = new InovarServices.EnsinoBasico.AnoLectivo.TempoLectivo.Dias.Service(anoLetivo).DatasLectivas;
            }

            // Contains uses exact DateTime equality, so the route's dia must match a stored date
            // including its time part to return true.
            return Ok(Result<bool>.FromOk(datasLectivas.Contains(dia)));
        }
    }
}
