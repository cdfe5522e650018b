/*
 * Records data-protection access logs that name both the acting user and the people whose data was
 * viewed, then hands each entry to RGPD_Helper for storage. Each public save method first rejects
 * missing input. It then builds the acting user's entity through GetEntidadeUtilizador, attaches
 * the viewed entities and detail strings, and saves. Any exception raised while building or saving
 * is caught and returned as an error Result with an empty message instead of being thrown.
 */
using galnevex.API.InovarAlunos.Security;
using galnevex.API.Models;
using galnevex.Services.Responses;
using InovarMais.Core;
using InovarServices;
using InovarServices.EnsinoBasico;
using InovarServices.GLOBAL_;
using Microsoft.Web.Http;
using MembershipRolesProfiles.RGPD;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web.Http;
using static InovarServices.RGPD_Helper;
using DALDTOs = InovarServices.DALDTOs;

namespace galnevex.API.Services.InovarAlunos
{
    public class RGPDService
    {
        public static Result SaveLog(Models.RGPDLogHelper model, InovarAlunosIdentity user)
        {
            if (model == null || model.Detalhes == null || !model.Detalhes.Any())
            {
                return Result.FromError("");
            }
            try
            {
                // Resolves the one viewed entity from its type, id and app. The model's detail
                // lines are set on the token after BuildLog, before saving.
                var entidade = GetEntidadeByTipo(model.TipoEntidade, model.IdEntidade, model.App);
                var token = BuildLog(user.IP, model.Modulo, model.Vista, GetEntidadeUtilizador(user), entidade);
                token.Detalhes = model.Detalhes;
                InovarServices.RGPD_Helper.SaveRGPDLog(token);
                return Result.FromOk();
            }
            catch
            {
                return Result.FromError("");
            }
        }

        public static Result SaveLogAlunos(List<int> idsAlunos, List<string> detalhes, string modulo, string vista, InovarAlunosIdentity user)
        {
            // An empty student list or a missing user is rejected here. A null list passes this
            // check, but the Distinct call below then throws inside the try, so it also ends as an
            // error Result.
            if ((idsAlunos != null && !idsAlunos.Any()) || user == null)
            {
                return Result.FromError("");
            }
            try
            {
                // Duplicate student ids are removed so each student is resolved and logged once.
                var entidades = GetEntidadeFromAlunos(idsAlunos.Distinct().ToList());
                InovarServices.RGPD_Helper.SaveRGPDLog(BuildLog(user.IP, modulo, vista, GetEntidadeUtilizador(user), entidades, detalhes));
                return Result.FromOk();
            }
            catch
            {
                return Result.FromError("");
            }
        }

        /// <summary>
        /// Copies each request id group into the service-layer type field by field. Null or empty
        /// input gives an empty list, never null.
        /// </summary>
        private static List<InovarServices.IdsAlunoMatricula> ConvertIdsAlunoMatricula(List<Models.IdsAlunoMatricula> idsAlunoMatricula)
        {
            // converter ids
            if (idsAlunoMatricula == null || !idsAlunoMatricula.Any())
            {
                return new List<InovarServices.IdsAlunoMatricula>();
            }
            return idsAlunoMatricula.Select(x => new InovarServices.IdsAlunoMatricula(x.IdAluno, x.IdMatricula, x.IdEncEdu, x.IsEncEduProprio, x.IdAplicacao)).ToList();
        }

        /// <summary>
        /// método para gravar log do RGPD
        /// </summary>
        /// <param name="model"></param>
        /// <returns></returns>
        public static Result SaveLogAlunosMatriculas(Models.RGPDObjAlunos model, InovarAlunosIdentity user)
        {
            // A missing or empty student list is an error result.
            if (model == null || model.Alunos == null || !model.Alunos.Any())
            {
                return Result.FromError("");
            }
            // The conversion runs before the try, so an exception here propagates instead of
            // becoming an error Result.
            var idsAlunoMatricula = ConvertIdsAlunoMatricula(model.Alunos);
            try
            {
                var detalhes = model.Detalhes.Select(x => x.Value).ToList();

                // If every entry carries the same set of details, one shared list is sent;
                // otherwise the whole per-entry Detalhes goes to the helper. Example: two entries
                // both ["Nome","Morada"] send one list, while ["Nome"] and ["Morada"] send
                // Detalhes.
                if (AllSame(detalhes))
                {
                    InovarServices.RGPD_Helper.SaveRGPDLogAlunosMatriculas(
                    idsAlunoMatricula,
                    model.AddAlunos, model.AddMatrics, model.AddPais, model.AddMaes, model.AddEEs, model.AddEEsProprio,
                    user.IP, model.Modulo, model.Vista, GetEntidadeUtilizador(user), detalhes.FirstOrDefault());
                }
                else
                {
                    InovarServices.RGPD_Helper.SaveRGPDLogAlunosMatriculas(
                    idsAlunoMatricula,
                    model.AddAlunos, model.AddMatrics, model.AddPais, model.AddMaes, model.AddEEs, model.AddEEsProprio,
                    user.IP, model.Modulo, model.Vista, GetEntidadeUtilizador(user), model.Detalhes);
                }

                return Result.FromOk();
            }
            catch
            {
                return Result.FromError("");
            }
        }

        /// <summary>
        /// Compares each list with the one before it, walking from the end and stopping at the
        /// first mismatch. With a count of 3 it compares indices 2 and 1, then 1 and 0. A count of
        /// 0 or 1 returns true, so an empty Detalhes takes the shared branch with a null first
        /// element.
        /// </summary>
        private static bool AllSame(List<List<string>> t)
        {
            var c = t.Count;
            if (c == 1)
            {
                return true;
            }
            while (c-- > 0)
            {
                if (c <= 0)
                {
                    break;
                }
                if (!Same(t[c], t[c - 1]))
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// The comparison ignores order but counts duplicates: ["b","a"] equals ["a","b"], but
        /// ["a","a"] differs from ["a"].
        /// </summary>
        private static bool Same(List<string> l1, List<string> l2)
        {
            return l1.OrderBy(x => x).SequenceEqual(l2.OrderBy(x => x));
        }

        public static MembershipRolesProfiles.RGPD.RGPD_LOG_Entidade GetEntidadeUtilizador(InovarAlunosIdentity user)
        {
            return GetEntidadeUtilizador(user.Name, user.UserName, user.UserId, user.IDProfessorInicioSessao);
        }

        /// <summary>
        /// The login name is replaced by the real user name when the id is positive and a non-blank
        /// name is found. Tax and identity numbers come from the professor who started the session.
        /// They stay empty strings when that id is not positive or no professor is found.
        /// </summary>
        public static MembershipRolesProfiles.RGPD.RGPD_LOG_Entidade GetEntidadeUtilizador(string nome, string userName, int id, int idProfIniSessao)
        {
            string nomeUt = nome;
            // obter o nome real de quem está a fazer a operação -> substituir o nome que aparece no login se existir
            if (id > 0)
            {
                var nomeNovo = new UtilizadorService().GetRealUserName(id);
                if (!string.IsNullOrWhiteSpace(nomeNovo))
                {
                    nomeUt = nomeNovo;
                }
            }
            // Obter numero de contribuinte/identidade do nome do utilizador
            string nC = "";
            string identidade = "";
            if (idProfIniSessao > 0)
            {
                DALDTOs.DTOProfessores professor = ProfessorService.GetProfessor(idProfIniSessao);
                if (professor != null)
                {
                    nC = professor.NumeroContribuinte;
                    identidade = professor.NumID;
                }
            }
            MembershipRolesProfiles.RGPD.RGPD_LOG_Entidade entidade = new MembershipRolesProfiles.RGPD.RGPD_LOG_Entidade(nomeUt, nC, identidade, "", "", "", id, userName, "", 12);
            return entidade;
        }
    }
}
