/*
 * Exposes an HTTP API for staff managing pre-enrolment applications (candidaturas) and the forms
 * (formulários) applicants fill in, under the base path from
 * EndPointsManager.EntradaCandidaturasGestao. The module derives from SecuredModule, and its
 * handlers cast Context.CurrentUser to InovarAlunosIdentity. Each handler reads route values or
 * binds the request body, then calls a static service. Changing handlers pass the caller's user
 * name, IP and, in most cases, user id. Most results go back through
 * Negotiate.SuccessWithModelAsJson, while file and Excel downloads go through MyResponses. The
 * module keeps no state, so handlers are independent and need no call order.
 */
using Nancy;
using Nancy.ModelBinding;
using Nancy.Responses.Negotiation;
using System;
using galnevex.API.Common;
using galnevex.API.Common.Binding;
using galnevex.API.InovarAlunos.Security;
using galnevex.Services.Candidaturas.Models;
using galnevex.Services.Candidaturas.Services;
using galnevex.Services.Responses;
using galnevex.API.Extensions;
using System.Collections.Generic;
using Newtonsoft.Json;
using InovarDal.QuestionariosCommonObjects;

namespace galnevex.API.InovarAlunos.Modules.Candidaturas
{
    public class CandidaturasGestaoModule : SecuredModule
    {
        /// <summary>
        /// Registers every route. Typed constraints keep similar patterns apart: "anosletivos" can
        /// never satisfy {anoletivo:int}, so "anosletivos/{ativas:bool}" and
        /// "{anoletivo:int}/{ativas:bool}" cannot both match one path.
        /// </summary>
        public CandidaturasGestaoModule() : base(EndPointsManager.EntradaCandidaturasGestao)
        {
            // Route values arrive as dynamic, so each handler argument is cast explicitly to the
            // type its constraint guarantees, for example "anosletivos/true" gives ativas = true.
            Get["anosletivos/{ativas:bool}"] = r => GetAnosLetivos((bool)r.ativas);
            Get["{anoletivo:int}/{ativas:bool}"] = r => GetCandidaturas((int)r.anoletivo, (bool)r.ativas);
            Get["porpagar"] = r => GetCandidaturasPorPagar();
            Post["faturar"] = r => FaturarPreInscricao();
            Post["alterarestado"] = r => AlterarEstado();
            Post["alterardata"] = r => AlterarDataPreInscricao();
            Post["criarident"] = r => CriarIdent();

            Get["observacoes/{idCandidatura:int}"] = r => GetObservacoes((int)r.idCandidatura);
            Post["updateObs"] = r => UpdateObs();

            Post["updateNota"] = r => UpdateNota();
            Post["updateValidacao"] = r => UpdateValidacao();

            Post["delete"] = r => Delete();

            Post["editar"] = r => EditarRespostas();

            Get["excel/{anoletivo:int}"] = r => GetExcel((int)r.anoletivo);

            // The "simples" route has one more segment than "respostascandidatura/{id:int}", so a
            // request path matches only one of the two.
            Get["respostascandidatura/simples/{id:int}"] = r => GetRespostasSimples((int)r.id);
            Get["respostascandidatura/{id:int}"] = r => GetRespostas((int)r.id);
            Get["respostafile/{idCandidatura:int}/{idFile:int}"] = r => GetFile((int)r.idCandidatura, (int)r.idFile);

            Get["historico/{id:int}"] = r => GetHistorico((int)r.id);
            Get["irmaospreinscritos/{idCandidatura:int}"] = r => GetIrmaosPreInscritos((int)r.idCandidatura);


            Get["formularios/preinscricao"] = r => GetQuestionarioPreInscricao();
            Get["formularios/perguntassistema"] = r => GetPerguntasDeSistema();

            Post["formularios/save"] = r => QuestionarioSave();

            Get["formularios/sub/all"] = r => GetListaSubFormularios();
            Post["formularios/sub/delete"] = r => DeleteSubFormulario();

            // The int constraint stops the literal routes "formularios/preinscricao" and
            // "formularios/perguntassistema" from being taken as ids.
            Get["formularios/{id:int}"] = r => GetQuestionarioById((int)r.id);

            // Neither segment has a constraint: idFormulario is converted to int by the cast,
            // while idPergunta stays a string, since question ids are passed to the service as
            // text.
            Get["formularios/temrespostas/{idFormulario}/{idPergunta}"] = r => QuestionarioTemRespostas((int)r.idFormulario, (string)r.idPergunta);
            Get["formularios/perguntas/{idFormulario:int}"] = r => GetPerguntasByFormulario((int)r.idFormulario);
        }



        private Negotiator GetAnosLetivos(bool ativas)
        {
            var res = GestaoService.GetAnosLetivosDestino(ativas);
            return Negotiate.SuccessWithModelAsJson(res);
        }
        private Negotiator GetCandidaturas(int anoLetivo, bool ativas)
        {
            var res = GestaoService.GetCandidaturas(anoLetivo, ativas);
            return Negotiate.SuccessWithModelAsJson(res);
        }

        private Negotiator GetCandidaturasPorPagar()
        {
            var res = GestaoService.GetCandidaturasPorPagar();
            return Negotiate.SuccessWithModelAsJson(res);
        }

        /// <summary>
        /// Returns a raw Response rather than a Negotiator, so the body is the file bytes, not a
        /// JSON wrapper.
        /// </summary>
        private Response GetFile(int idCandidatura, int idFile)
        {
            var res = CandidaturaService.GetFileResposta(idCandidatura, idFile);

            // When the service has no file, res.Value is null, so the client gets No Content instead
            // of a download.
            return MyResponses.FileOrNoContent(res.Value, "application/octet-stream");
        }
        private Negotiator GetRespostas(int idCandidatura)
        {
            var res = CandidaturaService.GetQuestionariosComRespostas(idCandidatura);
            return Negotiate.SuccessWithModelAsJson(res);
        }
        private Negotiator GetRespostasSimples(int idCandidatura)
        {
            var res = CandidaturaService.GetQuestionariosComRespostasSimples(idCandidatura);
            return Negotiate.SuccessWithModelAsJson(res);
        }
        /// <summary>
        /// The request body is bound straight to an int, so the client posts the bare pre-enrolment
        /// id. This call passes the user name and IP but no user id.
        /// </summary>
        private Negotiator FaturarPreInscricao()
        {
            var idPreInscricao = this.Bind<int>();
            var identity = (InovarAlunosIdentity)this.Context.CurrentUser;
            var res = CandidaturasFaturacaoService.FaturarPreInscricao(idPreInscricao, identity.UserName, identity.IP);
            return Negotiate.SuccessWithModelAsJson(res);
        }
        /// <summary>
        /// Like the other state-changing handlers, it binds a model from the body and forwards it
        /// with the caller's name, IP and user id, so the service can act on behalf of that user.
        /// </summary>
        private Negotiator AlterarEstado()
        {
            var model = this.Bind<AlterarEstadoModel>();
            var identity = (InovarAlunosIdentity)this.Context.CurrentUser;
            var res = CandidaturaService.AlterarEstado(model, identity.UserName, identity.IP, identity.UserId);
            return Negotiate.SuccessWithModelAsJson(res);
        }
        private Negotiator AlterarDataPreInscricao()
        {
            var model = this.Bind<AlterarDataPreInscricaoModel>();
            var identity = (InovarAlunosIdentity)this.Context.CurrentUser;
            var res = CandidaturaService.UpdateDataPreInscricao(model, identity.UserName, identity.IP, identity.UserId);
            return Negotiate.SuccessWithModelAsJson(res);
        }
        /// <summary>
        /// Handles a multipart post: a Json field holds the serialized RespostasCandidatura, and
        /// the uploaded files come separately. SetFicheiros must run before
        /// EditarRespostasCandidatura, because it attaches requestModel.Files to the deserialized
        /// answers that the service then saves. Only the user name and IP are forwarded here.
        /// </summary>
        private Negotiator EditarRespostas()
        {
            MultipartRequest requestModel = this.Bind<MultipartRequest>();
            var res = JsonConvert.DeserializeObject<RespostasCandidatura>(requestModel.Json);
            var identity = (InovarAlunosIdentity)this.Context.CurrentUser;
            CandidaturasModule.SetFicheiros(res, requestModel.Files);
            var result = CandidaturaService.EditarRespostasCandidatura(res, identity.UserName, identity.IP);
            return Negotiate.SuccessWithModelAsJson(result);
        }

        private Negotiator CriarIdent()
        {
            var model = this.Bind<CriarIdentModel>();
            var identity = (InovarAlunosIdentity)this.Context.CurrentUser;
            var res = CandidaturaService.ConverterParaIdent(model, identity.UserName, identity.IP, identity.UserId);
            return Negotiate.SuccessWithModelAsJson(res);
        }
        /// <summary>
        /// A read-only call, yet it still passes the caller's user name to the service together
        /// with the application id.
        /// </summary>
        private Negotiator GetObservacoes(int idCandidatura)
        {
            var identity = (InovarAlunosIdentity)this.Context.CurrentUser;
            var res = CandidaturaService.GetObservacoes(idCandidatura, identity.UserName);
            return Negotiate.SuccessWithModelAsJson(res);
        }
        private Negotiator UpdateObs()
        {
            var model = this.Bind<CandidaturaObsModel>();
            var identity = (InovarAlunosIdentity)this.Context.CurrentUser;
            var res = CandidaturaService.UpdateObs(model, identity.UserName, identity.IP, identity.UserId);
            return Negotiate.SuccessWithModelAsJson(res);
        }

        private Negotiator UpdateNota()
        {
            var model = this.Bind<CandidaturaNotaModel>();
            var identity = (InovarAlunosIdentity)this.Context.CurrentUser;
            var res = CandidaturaService.UpdateNota(model, identity.UserName, identity.IP, identity.UserId);
            return Negotiate.SuccessWithModelAsJson(res);
        }
        private Negotiator UpdateValidacao()
        {
            var model = this.Bind<AlterarValidacaoModel>();
            var identity = (InovarAlunosIdentity)this.Context.CurrentUser;
            var res = CandidaturaService.UpdateValidacao(model, identity.UserName, identity.IP, identity.UserId);
            return Negotiate.SuccessWithModelAsJson(res);
        }
        /// <summary>
        /// As in FaturarPreInscricao, the body is a bare int, here the id of the application to
        /// delete.
        /// </summary>
        private Negotiator Delete()
        {
            var id = this.Bind<int>();
            var identity = (InovarAlunosIdentity)this.Context.CurrentUser;
            var res = CandidaturaService.DeleteCandidatura(id, identity.UserName, identity.IP, identity.UserId);
            return Negotiate.SuccessWithModelAsJson(res);
        }
        /// <summary>
        /// Two cases give No Content: a result that is not Ok, and an Ok result whose Value is null
        /// (through FileOrNoContent). A client therefore cannot tell a failed export from an empty
        /// one by status alone.
        /// </summary>
        private Response GetExcel(int anoLetivo)
        {
            var result = CandidaturaService.GetExcel(anoLetivo);
            if(result.Ok) return MyResponses.FileOrNoContent(result.Value, "application/octet-stream");
            
            return MyResponses.NoContent();
        }
        /// <summary>
        /// History comes from a separate service, CandidaturasHistoricoService, not from
        /// CandidaturaService.
        /// </summary>
        private Negotiator GetHistorico(int idCandidatura)
        {
            var res = CandidaturasHistoricoService.Get(idCandidatura);
            return Negotiate.SuccessWithModelAsJson(res);
        }
        private Negotiator GetIrmaosPreInscritos(int idCandidatura)
        {
            var res = CandidaturaService.GetIrmaosPreInscritos(idCandidatura);
            return Negotiate.SuccessWithModelAsJson(res);
        }

        #region Admin Formularios

        /// <summary>
        /// The two boolean arguments to GetPreInscricao are fixed here, so this route always
        /// fetches the form with the same options.
        /// </summary>
        private Negotiator GetQuestionarioPreInscricao()
        {
            Result<Questionario> questionario = FormulariosService.GetPreInscricao(true, false);
            return Negotiate.SuccessWithModelAsJson(questionario);
        }
        /// <summary>
        /// Returns the questions the service marks as system questions, wrapped in a Result like
        /// the other form lookups.
        /// </summary>
        private Negotiator GetPerguntasDeSistema()
        {
            Result<List<QPergunta>> res = FormulariosService.GetPerguntasSistema();
            return Negotiate.SuccessWithModelAsJson(res);
        }
        private Negotiator GetQuestionarioById(int id)
        {
            Result<Questionario> questionario = FormulariosService.GetById(id);
            return Negotiate.SuccessWithModelAsJson(questionario);
        }

        /// <summary>
        /// The service returns a plain List, not a Result, so the JSON body is the list itself with
        /// no Result envelope.
        /// </summary>
        private Negotiator GetListaSubFormularios()
        {
            List<QuestionarioSimples> list = FormulariosService.GetAllSubFormulariosSimples();

            return Negotiate.SuccessWithModelAsJson(list);
        }
        /// <summary>
        /// This handler and QuestionarioSave catch every exception and return a 500 status whose
        /// body is a fixed message, without the exception's details. The JSON content type is
        /// set, but the body is a plain string.
        /// </summary>
        private Negotiator DeleteSubFormulario()
        {
            try
            {
                var id = this.Bind<int>();
                Result result = FormulariosService.TryDelete(id);
                return Negotiate.SuccessWithModelAsJson(result);
            }
            catch (Exception)
            {
                return Negotiate
                .WithStatusCode(HttpStatusCode.InternalServerError)
                .WithContentType("application/json")
                .WithModel("Não foi possível efetuar a operação");
            }
        }
        /// <summary>
        /// Binds the whole Questionario from the request body and hands it to TrySave. The Result
        /// returned contains the questionnaire as the service gives it back.
        /// </summary>
        private Negotiator QuestionarioSave()
        {
            try
            {
                var questionario = this.Bind<Questionario>();
                InovarAlunosIdentity identity = (InovarAlunosIdentity)this.Context.CurrentUser;
                Result<Questionario> result = FormulariosService.TrySave(questionario);

                return Negotiate.SuccessWithModelAsJson(result);
            }
            catch (Exception)
            {
                return Negotiate
                .WithStatusCode(HttpStatusCode.InternalServerError)
                .WithContentType("application/json")
                .WithModel("Não foi possível efetuar a operação");
            }
        }

        /// <summary>
        /// Answers whether any responses already exist for the given question in the given form, as
        /// a Result&lt;bool&gt;.
        /// </summary>
        private Negotiator QuestionarioTemRespostas(int idFormulario, string idPergunta)
        {
            Result<bool> result = FormulariosService.PerguntaTemRespostas(idFormulario, idPergunta);
            return Negotiate.SuccessWithModelAsJson(result);
        }

        /// <summary>
        /// Lists the questions of one form by its id, wrapped in a Result like the other form
        /// lookups.
        /// </summary>
        private Negotiator GetPerguntasByFormulario(int idFormulario)
        {
            Result<List<QPergunta>> res = FormulariosService.GetPerguntasByFormulario(idFormulario);
            return Negotiate.SuccessWithModelAsJson(res);
        }
        #endregion
    }
}
