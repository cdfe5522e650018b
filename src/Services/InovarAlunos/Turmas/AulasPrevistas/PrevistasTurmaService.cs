/*
 * Sends each class to one of two services, depending on whether TurmaUsaSemestres reports that it
 * uses semesters, and holds the two mode checks that the period-based service calls back into.
 * GetPrevistas, Save and Calcular apply the same id guard and the same routing test, so a class
 * reaches the same service for reading, saving and recalculating. CalcularEmMassa runs Calcular in
 * bulk mode over a list of classes and collects the ones that fail.
 */
using galnevex.API.Models.Turmas.AulasPrevistas;
using galnevex.Services.Responses;
using System.Web;
using InovarMais.Core.Shared;

namespace galnevex.API.Services.InovarAlunos.Turmas.AulasPrevistas
{
    public class PrevistasTurmaService
    {
        /// <summary>
        /// A zero id is rejected here with an empty message, before any routing call is made.
        /// </summary>
        public static Result<PrevistasTurmaResult> GetPrevistas(int idTurma)
        {

            if (idTurma == 0)
            {
                return Result<PrevistasTurmaResult>.FromError("");
            }

            if (!TurmasService.TurmaUsaSemestres(idTurma, (int)AppItem.Regular)) //PERIODOS NI
            {
                return PrevistasPeriodosService.GetPrevistas(idTurma);
            }
            else //SEMESTRES (2)
            {
                return PrevistasSemestraisService.GetPrevistas(idTurma);
            }
        }

        public static Result Save(PrevistasTurmaToSave model, string user, string ip)
        {
            if (model == null || model.IdTurma == 0)
            {
                return Result.FromError("");
            }
            if (!TurmasService.TurmaUsaSemestres(model.IdTurma, (int)AppItem.Regular)) //PERIODOS NI
            {
                return PrevistasPeriodosService.Save(model, user, ip);
            }
            else //SEMESTRES (2)
            {
                return PrevistasSemestraisService.Save(model, user, ip);
            }
        }

        public static Result<PrevistasTurmaResult> Calcular(PrevistasTurmaParaCalculo model, string user, string ip, bool emMassa = false)
        {
            if (model == null || model.IdTurma == 0)
            {
                return Result<PrevistasTurmaResult>.FromError("");
            }
            if (!TurmasService.TurmaUsaSemestres(model.IdTurma, (int)AppItem.Regular)) //PERIODOS NI
            {
                return PrevistasPeriodosService.Calcular(model, user, ip, emMassa);
            }
            else //SEMESTRES (2)
            {
                return PrevistasSemestraisService.Calcular(model, user, ip, emMassa);
            }
        }

        /// <summary>
        /// Every class is recalculated and saved with the same moments and lock choice. A class
        /// whose calculation fails does not stop the others, and the result names it.
        /// </summary>
        public static Result CalcularEmMassa(PrevistasTurmaCalcularEmMassa model, string user, string ip)
        {
            // A null or empty class list fails before any work is done. IdsMomentos is passed as
            // it is to every class.
            if (model == null || model.IdsTurmas == null || model.IdsTurmas.Count == 0)
            {
                return Result.FromError("");
            }

            var turmasComErro = new System.Collections.Generic.List<int>();
            foreach (var idTurma in model.IdsTurmas)
            {
                // Each call runs with emMassa true, so the routed service does its own saving.
                // Only the Ok flag is kept, and the class's own error message is dropped. The loop
                // continues after a failure, and nothing here undoes classes already processed.
                if (!Calcular(new PrevistasTurmaParaCalculo
                {
                    IdTurma = idTurma,
                    IdsMomentos = model.IdsMomentos,
                    BloquearTodos = model.BloquearMomentos
                }, user, ip, true).Ok)
                    turmasComErro.Add(idTurma);
            }
            // Example: if classes 12 and 15 fail, the message lists "12, 15" in loop order.
            return turmasComErro.Count > 0 ? Result.FromError("Não foi possível calcular as turmas " + string.Join(", ", turmasComErro) + ".") : Result.FromOk();
        }

        /// <summary>
        /// True for a first-cycle class when the school configuration does not set
        /// PDAsPriCicloPorDisciplina, or for any second-cycle class. Because &amp;&amp; binds
        /// before ||, the configuration flag affects only the first-cycle test.
        /// </summary>
        public static bool IsPrevistasGlobais(int idTurma)
        {
            var jsonPreencheDataFim = new InovarServices.EnsinoBasico.TurmaServiceNovoLayout().VerificaAnoTurmaPelaTurma(idTurma);            
            var instituicao = new InovarDal.DALENSINOBASICO.Configuracao(InovarDal.DALENSINOBASICO.Configuracao.Columns.Fk_Escola, 1);
            return (jsonPreencheDataFim[InovarServices.EnsinoBasico.NivelEnsino.PrimeiroCiclo]) && !instituicao.PDAsPriCicloPorDisciplina || //1CICLO
                    (jsonPreencheDataFim[InovarServices.EnsinoBasico.NivelEnsino.SegundoCiclo]);
        }

        public static bool IsPrevistasBloqueadas(int idTurma)
        {
            var prevDados = ((InovarServices.IDadosExtraTurmaService)new InovarServices.DadosExtraTurmaService())
                .Get<InovarDal.DataStructRegular.ConfigTurmaPrevistas>(idTurma);
            // A class with no ConfigTurmaPrevistas record counts as not locked.
            return prevDados != null && prevDados.PrevistasBloqueadas;
        }
    }
}
