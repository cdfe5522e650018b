/*
 * Serves EFA/CET assessment data to the client and saves what the client sends back. Read actions
 * resolve a class or module from the route id through EFAFactory or EFACursoFactory. They map the
 * rows into simple ID/description models or service DTOs and wrap them in Result. The two save
 * actions share a C# name but have separate routes and DTO types. Each writes its list item by
 * item through EFAFactory.
 */
using galnevex.API.Models.EFA;
using galnevex.Services.Responses;
using InovarDal.DataAcessFactorys;
using InovarDal.EFAOrmModel;
using InovarServices;
using InovarServices.EducacaoFormacaoAdultos;
using System.Collections.Generic;
using System.Linq;
using System.Web.Http;
using Turma = InovarDal.EFAOrmModel.Turma;

namespace galnevex.API.InovarAlunos.Controllers.EFA
{
    [RoutePrefix("api/inovaralunos/efa/avaliacao")]
    public class AvaliacaoCETController : BaseApiController
    {
        [HttpGet]
        [Route("areas/{idTurma:int}/{idProfessor:int}")]
        public IHttpActionResult GetAreas(int idTurma, int idProfessor)
        {
            // Each row is a tuple: Item3 becomes the area ID and Item1 its description. The class
            // is loaded first because the factory takes the entity, not the id.
            var result = Result<List<Area>>.FromOk(EFAFactory.GetAreasDaTurmaEProfessor(EFAFactory.GetTurmaById(idTurma), idProfessor)
                .Select(x => new Area { ID = x.Item3, Descricao = x.Item1 })
                .ToList());
            return Ok(result);
        }

        [HttpGet]
        [Route("avaliacoes/{idUnidade:int}")]
        public IHttpActionResult GetAvaliacoes(int idUnidade)
        {
            // The module row supplies the class id, because the service call needs both the module
            // and its class.
            var modulo = EFAFactory.GetModulosTurmaById(idUnidade);
            var dtos = new EFAService().DaAvaliacao(idUnidade, modulo.IdTurma);

            return Ok(Result<List<InovarServices.DALDTOs.DTOAvaliacaoPorModulo>>.FromOk(
                dtos
            ));
        }

        [HttpGet]
        [Route("avaliacoesglobais/{idTurma:int}")]
        public IHttpActionResult GetAvaliacoesGlobais(int idTurma)
        {
            var dtos = EFAService.DaAvaliacaoGlobalCET(idTurma);

            return Ok(Result<List<InovarServices.DALDTOs.DTOAvaliacaoGlobal>>.FromOk(
                dtos
            ));
        }

        [HttpGet]
        [Route("unidades/{idArea:int}/{idTurma:int}")]
        public IHttpActionResult GetUnidades(int idArea, int idTurma)
        {
            Turma t = EFAFactory.GetTurmaById(idTurma);
            // Uses the class's own Id and IdCursoProprio. Each entry pairs the class module with
            // its course module, so code "M1" and description "Intro" become "M1 - Intro".
            var result = Result<List<Unidade>>.FromOk(EFACursoFactory.GetModulosAreaTurma(t.Id, t.IdCursoProprio, idArea)
                .Select(x => new Unidade { ID = x.Item1.Id, Descricao = string.Format("{0} - {1}", x.Item2.Codigo, x.Item2.Descricao) })
                .ToList());
            return Ok(result);
        }

        [HttpPost]
        [Route("save")]
        public IHttpActionResult SaveDatas(List<InovarServices.DALDTOs.DTOAvaliacaoPorModulo> avals)
        {
            // Items are saved one at a time. An empty list saves nothing and still returns OK, and
            // a null list makes the loop throw.
            foreach (var aval in avals)
            {
                EFAFactory.SaveDadosCertificacao(aval.Pk_LinhaMatricula, aval.Data, aval.AvaliacaoDescritiva, false);
            }
            return Ok(Result.FromOk());
        }

        [HttpPost]
        [Route("datasfinais/save")]
        public IHttpActionResult SaveDatas(List<InovarServices.DALDTOs.DTOAvaliacaoGlobal> avals)
        {
            // Only the final course date is written, keyed by each item's IdMatricula.
            foreach (var aval in avals)
            {
                EFAFactory.UpdateDataFinal(aval.IdMatricula, aval.dataFinalizacaoCurso);
            }
            return Ok(Result.FromOk());
        }
    }
}
