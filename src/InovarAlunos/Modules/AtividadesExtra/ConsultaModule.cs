/*
 * Nancy module that serves HTTP routes for looking up extracurricular activities and routes a
 * student can enrol in, reading enrolment history, and saving enrolments, all under a base path
 * from EndPointsManager. The constructor maps each route to a private handler. Four lookup
 * handlers first resolve an enrolment id and teaching type to a student record, then query
 * ConsultaService with that student's AlunoId and AnoId. The history, listing and next-year
 * handlers pass route values straight through. Every handler returns its result as JSON through
 * SuccessWithModelAsJson. Saving binds the request onto a model and records the caller's user name
 * and IP.
 */
using galnevex.API.Common;
using galnevex.API.Extensions;
using galnevex.API.InovarAlunos.Security;
using galnevex.Services.Responses;
using InovarServices.Consulta;
using Nancy;
using Nancy.ModelBinding;
using Nancy.Responses.Negotiation;
using galnevex.Services.AtividadesExtra.Models;



namespace galnevex.API.InovarAlunos.Modules.AtividadesExtra
{
    /// <summary>
    /// All routes are registered in the constructor, so each new endpoint needs both a mapping
    /// there and a private handler below.
    /// </summary>
    public class ConsultaModule : SecuredModule
    {
        public ConsultaModule() : base(EndPointsManager.AtividadesExtraConsulta)
        {
            // The :int constraints stop non-numeric segments from matching this route, which is
            // why the dynamic captures can be cast straight to int.
            Get["inscricoes/{anoLetivo:int}/{idMatricula:int}/{tipoEnsino:int}/"] = r =>
                GetAtividadesParaInscrever((int)r.anoLetivo, (int)r.idMatricula, (int)r.tipoEnsino);
            
            // The literal nextyear segment gives this route five segments against the previous
            // route's four, so the two patterns never match the same path.
            Get["inscricoes/nextyear/{anoLetivo:int}/{idMatricula:int}/{tipoEnsino:int}/"] = r =>
                GetAtividadesParaInscreverProximoAno((int)r.anoLetivo, (int)r.idMatricula, (int)r.tipoEnsino);
            
            Get["inscricoes/percursos/{anoLetivo:int}/{idMatricula:int}/{tipoEnsino:int}/"] = r =>
                GetPercursosParaInscrever((int)r.anoLetivo, (int)r.idMatricula, (int)r.tipoEnsino);

            Get["inscricoes/percursos/nextyear/{anoLetivo:int}/{idMatricula:int}/{tipoEnsino:int}/"] = r =>
                GetPercursosParaInscreverProximoAno((int) r.anoLetivo, (int) r.idMatricula, (int) r.tipoEnsino);

            // Unlike the inscricoes routes above, this route and the next take the student id
            // directly, so no enrolment lookup is done.
            Get["inscricoes/historico/{idAluno:int}/{anoLetivo:int}"] = r =>
                GetHistoricoInscricoes((int)r.idAluno, (int)r.anoLetivo);

            Get["inscricoes/all/{idAluno:int}/{anoLetivo:int}"] = r =>
                GetTodasInscricoesAluno((int)r.idAluno, (int)r.anoLetivo);

            Get["inscricoes/mostraproximoano/{anoLetivo:int}"] = r =>
                MostraProximoAnoLetivo((int)r.anoLetivo);
            
            // The POST carries no route parameters; the handler reads everything it needs from the
            // request and the signed-in identity.
            Post["inscricoes/save"] = r =>
                SaveInscricoes();
        }

        private Negotiator GetAtividadesParaInscrever(int anoLetivo, int idMatricula, int tipoEnsino)
        {
            // The raw route values are turned into the student's AlunoId and AnoId, and only those
            // two ids go to the service query, together with anoLetivo.
            var student = new MatriculaService().GetStudentDetails(idMatricula, (InovarServices.Enumeracoes.TiposEnsino)tipoEnsino);
            var result = galnevex.Services.AtividadesExtra.Services.ConsultaService.GetAtividadesParaInscrever(anoLetivo, student.AlunoId, student.AnoId);
            return Negotiate.SuccessWithModelAsJson(result);
        }

        private Negotiator GetPercursosParaInscrever(int anoLetivo, int idMatricula, int tipoEnsino)
        {
            var student = new MatriculaService().GetStudentDetails(idMatricula, (InovarServices.Enumeracoes.TiposEnsino)tipoEnsino);
            var result = galnevex.Services.AtividadesExtra.Services.ConsultaService.GetPercursosParaInscrever(anoLetivo, student.AlunoId, student.AnoId);
            return Negotiate.SuccessWithModelAsJson(result);
        }

        /// <summary>
        /// Same lookup-then-query shape as GetAtividadesParaInscrever, but it calls the next-year
        /// service method with the same anoLetivo.
        /// </summary>
        private Negotiator GetAtividadesParaInscreverProximoAno(int anoLetivo, int idMatricula, int tipoEnsino)
        {
            var student = new MatriculaService().GetStudentDetails(idMatricula, (InovarServices.Enumeracoes.TiposEnsino)tipoEnsino);
            var result = galnevex.Services.AtividadesExtra.Services.ConsultaService.GetAtividadesParaInscreverProximoAno(anoLetivo, student.AlunoId, student.AnoId);
            return Negotiate.SuccessWithModelAsJson(result);
        }

        private Negotiator GetPercursosParaInscreverProximoAno(int anoLetivo, int idMatricula, int tipoEnsino)
        {
            var student = new MatriculaService().GetStudentDetails(idMatricula, (InovarServices.Enumeracoes.TiposEnsino)tipoEnsino);
            var result = galnevex.Services.AtividadesExtra.Services.ConsultaService.GetPercursosParaInscreverProximoAno(anoLetivo, student.AlunoId, student.AnoId);
            return Negotiate.SuccessWithModelAsJson(result);
        }

        /// <summary>
        /// idAluno comes straight from the route, so its meaning must match what the service
        /// expects, not a matricula id.
        /// </summary>
        private Negotiator GetHistoricoInscricoes(int idAluno, int anoLetivo)
        {
            var result = galnevex.Services.AtividadesExtra.Services.ConsultaService.GetHistoricoInscricoes(idAluno, anoLetivo);
            return Negotiate.SuccessWithModelAsJson(result);
        }

        private Negotiator GetTodasInscricoesAluno(int idAluno, int anoLetivo)
        {
            var result = galnevex.Services.AtividadesExtra.Services.ConsultaService.GetTodasInscricoesAluno(idAluno, anoLetivo);
            return Negotiate.SuccessWithModelAsJson(result);
        }

        /// <summary>
        /// Only the school year is passed; the service result is serialised as-is.
        /// </summary>
        private Negotiator MostraProximoAnoLetivo(int anoLetivo)
        {
            var result = galnevex.Services.AtividadesExtra.Services.ConsultaService.MostraProximoAnoLetivo(anoLetivo);
            return Negotiate.SuccessWithModelAsJson(result);
        }

        private Negotiator SaveInscricoes()
        {
            try
            {
                // Bind fills an AtividadeExtraInscreverAlunoObj from the incoming request data by
                // matching property names.
                var atividade = this.Bind<AtividadeExtraInscreverAlunoObj>();

                // If CurrentUser is not an InovarAlunosIdentity, this cast throws and the catch
                // below turns it into a 500 response.
                var identity = (InovarAlunosIdentity)Context.CurrentUser;

                var result = galnevex.Services.AtividadesExtra.Services.ConsultaService.SaveInscricoes(atividade, identity.UserName, identity.IP);

                return Negotiate.SuccessWithModelAsJson(result);
            }
            catch (System.Exception)
            {
                // Any exception from binding, the cast or the save ends here; the exception itself
                // is discarded and the client gets a 500 with a fixed message as the JSON model.
                return Negotiate
                    .WithStatusCode(HttpStatusCode.InternalServerError)
                    .WithContentType("application/json")
                    .WithModel("Não foi possível efetuar a operação");
            }
        }
    }
}
