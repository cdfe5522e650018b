/*
 * Plain data shapes for a request sent to a Blazor endpoint: a path, an optional list of named
 * parameters, a token, a profile and a user with profiles. Parameters are added one at a time
 * through AddParameter, which records each value with the string form of its type.
 */
using galnevex.API.InovarAlunos.Security;
using System;
using System.Collections.Generic;

namespace galnevex.API.InovarAlunos.BlazorRequests
{
    public class BlazorScopes
    {
        /// <summary>
        /// Each scope constant equals its own identifier through nameof, so renaming a constant
        /// also changes its string value.
        /// </summary>
        public const string InovarAlunos = nameof(InovarAlunos);
        public const string InovarConsulta = nameof(InovarConsulta);
        public const string CandidaturasResponder = nameof(CandidaturasResponder);
        public const string InovarPessoal = nameof(InovarPessoal);
    }

    public class BlazorNegotiate
    {
        public string Url { get; set; }
        public string Token { get; set; }
    }

    public class BlazorRequestData
    {
        public InovarAlunosIdentityManager.Token Token { get; set; }
        public string Path { get; set; }
        public List<BlazorRequestParameter> Parameters { get; set; }
        public string Perfil { get; set; }
        public BlazorUser User { get; set; }

        public BlazorRequestData(string path)
        {
            this.Path = path;
        }

        public void AddParameter(string name, object value, Type type)
        {
            // Parameters stays null until the first call, so a request with no parameters carries
            // a null list rather than an empty one.
            if (Parameters == null)
                Parameters = new List<BlazorRequestParameter>();

            // The type is stored as type.ToString(), its full name as text; passing a null type
            // throws here.
            Parameters.Add(new BlazorRequestParameter { Name = name, Value = value, Type = type.ToString() });
        }
    }

    public class BlazorUser
    {
        public List<string> Perfis { get; set; }
    }

    public class BlazorRequestParameter
    {
        public string Name { get; set; }
        public object Value { get; set; }
        public string Type { get; set; }
    }
}
