/*
 * Reads the timetable grids for a school year and maps them to API models, and copies a named grid
 * to a school-grouping/level pair for a year. When copying, the year and the school-grouping/level
 * are first resolved to primary keys, the grid is copied, and then lesson periods are saved for
 * any supplied classes. Classes are grouped by teaching modality: professional classes go through
 * a separate service that uses its own year id, and the others reuse the keys resolved earlier.
 */
using galnevex.API.Models;
using galnevex.Services.Responses;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using InovarDal.DALMISI;
using InovarServices.EnsinoBasico;
using InovarDal.DALPRM;
using InovarServices;
using InovarServices.GLOBAL_;
using ServiceStack.Common;
using InovarServices.EnsinoBasico.AnoLectivo.TempoLectivo.Grelha;
using InovarServices.GLOBAL_.Profissional;
using InovarServices.DALDTOs;

namespace galnevex.API.Services.InovarAlunos
{
    public class GrelhaLetivaService
    {
        public static Result<List<Grelha>> GetGrelhas(int anoLetivo)
        {
            // Non-positive years are rejected before any lookup is made.
            if (anoLetivo <= 0) return Result<List<Grelha>>.FromError();

            var grelhas = new InovarServices.EnsinoBasico.AnoLectivo.TempoLectivo.Grelha.Service().GetGrids(anoLetivo);
            // A null or empty result from the grid service becomes an error rather than an empty
            // Ok list.
            if (grelhas == null || !grelhas.Any()) return Result<List<Grelha>>.FromError();

            var grelhasToReturn = new List<Grelha>();
            foreach (var grelha in grelhas)
            {
                // Only year, designation, automation flag and minutes per period are carried over
                // to the API model.
                grelhasToReturn .Add(new Grelha
                {
                    AnoLetivo = grelha.AnoLectivo,
                    Designacao = grelha.Grelha,
                    AutomatismoAtivado = grelha.AutomatismoActivado,
                    MinutosPorTempo = grelha.MinutosPorTempo
                });
            }

            return Result<List<Grelha>>.FromOk(grelhasToReturn);
        }

        public static Result CopiaGrelha(GrelhaToCopy dados, string userName)
        {
            if (dados == null) return Result.FromError();
            var pkAnoLEtivo = new AnoLectivoService().DaPKAnoLectivoAno(1, dados.AnoLetivo);
            var pkEscolaAgrupamentoNivel = new EscolaService().DaPKEscolaAgrupamentoNivelEnsino(dados.IdEscolaAgrupamento, dados.IdNivel);
            // The grid is copied before any class periods are saved, and the copy happens even
            // when no classes are supplied.
            new Service().CopiaGrelhaParaEscolaAgrupamentoNivelEnsino(pkEscolaAgrupamentoNivel, dados.Grelha, pkAnoLEtivo, userName);

            if (dados.Turmas != null && dados.Turmas.Any())
            {
                // For example, two professional classes and one other class form two groups, so
                // each branch below runs once.
                foreach (var group in dados.Turmas.GroupBy(x => x.ModalidadeEnsino))
                {
                    if (group.Key == ModalidadeDeEnsino.Profissional)
                    {
                        // The professional branch passes its own year id, the year number and the
                        // grid name, while the other branch passes the keys resolved above and no
                        // grid name.
                        var anoLetivo = ProfissionalAnoLectivoService.GetIdAnoLetivo(dados.AnoLetivo);
                        var lstTurmas = group.Select(x => new DTOTurmas(x.IdTurma)).ToList();
                        new ProfissionalAnoLectivoService().GuardaTemposLectivosParaTurmas(anoLetivo, dados.AnoLetivo, dados.Grelha, userName, lstTurmas);
                    }
                    else
                    {
                        var lstTurmas = group.Select(x => new DTOTurmas(x.IdTurma)).ToList();
                        new TurmaServiceNovoLayout().GuardaTemposLectivosParaTodasTurmasDaMesmaEscolaNivel(pkEscolaAgrupamentoNivel, pkAnoLEtivo, userName, lstTurmas);
                    }
                }    
            }

            // Once dados is non-null, success is reported without inspecting the outcome of the
            // service calls.
            return Result.FromOk();
        }
        
    }
}
