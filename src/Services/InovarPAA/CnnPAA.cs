/*
 * Talks to the PAA service over REST with RestSharp. One call posts report options and returns the
 * generated file bytes, and two others fetch activity lists for a class or for a user and school
 * year. An instance fetches a class's activities once in its constructor and keeps them in a list,
 * which GetDatas and GetData filter by date without further requests. The endpoint address comes
 * from ApiEndPoint; an empty address makes the list calls return empty lists and the report call
 * return null.
 */
using galnevex.endpoint.api;
using galnevex.Services.Responses;
using InovarMais.Core;
using InovarMais.Core.Extensions;
using InovarMais.Core.Shared;
using Newtonsoft.Json;
using RestSharp;
using System;
using System.Collections.Generic;
using System.Linq;

using System.Net.Http;

namespace galnevex.API.Services.InovarPAA
{
    public class CnnPAA
    {
        /// <summary>
        /// Filled by the constructor and never null, because GetPAARequest_Turma returns an empty
        /// list on every failure path.
        /// </summary>
        private List<StudentActivities> lista;

        /// <summary>
        /// Sent as the JSON body of the report request, so renaming a property changes the payload
        /// the PAA service receives.
        /// </summary>
        public class OpcoesRelatorio
        {
            #region Enums
            public enum OrganizacaoRelatorioPAA
            {
                AlturaRealizacao,
                EstruturaArea,
                CategoriaModalidade,
            }
            public enum TipoDadosRelatorioPAA
            {
                Total,
                PropostasAprovadas,
                PropostasSubmetidas,
            }
            public enum TipoDoc
            {
                PDF,
                Word,
                Excel
            }

            #endregion

            public int idTurma { get; set; }
            public AppItem app { get; set; }
            public int anoLetivo { get; set; }
            public TipoDadosRelatorioPAA proposta { get; set; }
            public OrganizacaoRelatorioPAA organizacao { get; set; }
            public TipoDoc tipo { get; set; }
            public int periodo { get; set; }
            public string periodoStr { get; set; }
            public bool incluirNotas { get; set; }
        }
        /// <summary>
        /// Filled from the PAA list responses by RestSharp's deserializer, which matches on
        /// property names.
        /// </summary>
        public class StudentActivities
        {
            public string processo { get; set; }
            public int anoLetivo { get; set; }
            public string NomeAtividade { get; set; }
            public int IDAtividade { get; set; }
            public List<Data> lDatas { get; set; }
            public class Data
            {
                public System.DateTime data { get; set; }
                public string inicio { get; set; }
                public string termo { get; set; }

            }
        }
        public CnnPAA(AppItem app, int idTurma)
        {
            lista = PAARequest(app, idTurma);
        }

        public static byte[] GetPAA(OpcoesRelatorio op)
        {
            string endpoint = new ApiEndPoint().Get(AppItem.PAA);
            if (endpoint == "") return null;

            RestClient client = new RestClient(endpoint);
            RestRequest request = new RestRequest("api/report", Method.POST);
            // The null-conditional yields a null header value when no PAA key is stored.
            request.AddHeader("apikey", global::galnevex.Services.CredentialManager.Service.GetApiKey(global::galnevex.Services.CredentialManager.ApiKeyKeys.PAA_API.Id)?.Key);
            request.AddHeader("RequestAppKey", LigacoesAutoService.GetMyKeyToSend(AppItem.Alunos, AppItem.PAA));

            request.AddJsonBody(op);

            // This method has no try/catch, unlike the list methods, so exceptions from the
            // request reach the caller. A null body is turned into an exception as well.
            byte[] response = client.DownloadData(request);
            if (response == null)
            {
                throw new Exception("Empty content");
            }

            return response;
        }

        public static List<StudentActivities> GetPAARequest_Turma(AppItem app, int idTurma)
        {
            try
            {
                string endpoint = new ApiEndPoint().Get(AppItem.PAA);
                if (endpoint == "") return new List<StudentActivities>();

                RestClient client = new RestClient(endpoint);
                // The placeholders are filled by AddUrlSegment below; programa takes the
                // description text of the app enum value.
                RestRequest request = new RestRequest("api/classactivities/{programa}/{classId}", Method.GET);

                request.AddUrlSegment("programa", app.GetDescription());
                request.AddUrlSegment("classId", idTurma.ToString());
                request.AddHeader("RequestAppKey", LigacoesAutoService.GetMyKeyToSend(AppItem.Alunos, AppItem.PAA));

                var response = client.Execute<List<StudentActivities>>(request);
                var result = response.Data;
                if (result == null) return new List<StudentActivities>();
                return result;
            }
            catch (Exception)
            {
                return new List<StudentActivities>();
            }
        }
        public static List<StudentActivities> GetPAARequest_Professor(int idUtilizador, int anoLetivo)
        {
            try
            {
                string endpoint = new ApiEndPoint().Get(AppItem.PAA);
                if (endpoint == "") return new List<StudentActivities>();

                RestClient client = new RestClient(endpoint);
                RestRequest request = new RestRequest("api/performedActivitiesList/{anoletivo}/{iduser}", Method.GET);

                // Same pattern as the class request: school year and user id fill the URL
                // placeholders, and every failure yields an empty list.
                request.AddUrlSegment("anoletivo", anoLetivo.ToString());
                request.AddUrlSegment("iduser", idUtilizador.ToString());
                request.AddHeader("RequestAppKey", LigacoesAutoService.GetMyKeyToSend(AppItem.Alunos, AppItem.PAA));

                var response = client.Execute<List<StudentActivities>>(request);
                var result = response.Data;
                if (result == null) return new List<StudentActivities>();
                return result;
            }
            catch (Exception)
            {
                return new List<StudentActivities>();
            }
        }


        private List<StudentActivities> PAARequest(AppItem app, int idTurma)
        {
            return GetPAARequest_Turma(app, idTurma);
        }

        public List<StudentActivities> GetDatas(int mes, int ano)
        {
            // Keeps an activity if at least one of its dates has the given month (1–12) and year.
            // Activities whose date list is null are skipped.
            return lista.Where(x => x.lDatas != null && x.lDatas.Any(d => d.data.Year == ano && d.data.Month == mes)).ToList();
        }

        public List<StudentActivities> GetData(DateTime d)
        {
            // Contains uses DateTime equality, which compares the full tick value. A stored date
            // with a non-midnight time therefore does not match a date-only d.
            return lista.Where(x => x.lDatas != null && x.lDatas.Select(f=>f.data).Contains(d)).ToList();
        }

    }
}
