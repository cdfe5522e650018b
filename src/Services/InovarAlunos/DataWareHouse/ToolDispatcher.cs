/*
 * Runs the tool that a model call names and returns its text, kept in the caller's dictionary
 * under the tool name plus the compact JSON of the arguments. An unknown name or an exception
 * inside the tool becomes a JSON object with one error field, and that text is cached like any
 * other result.
 */
using DW;
using galnevex.API.Services.InovarAlunos.DataWareHouse.Tools;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;

namespace galnevex.API.Services.InovarAlunos.DataWareHouse
{
    /// <summary>The tools the model may call, and their runs (the same call once per answer).</summary>
    internal sealed class ToolDispatcher
    {
        static readonly List<DwTool> Tools = new List<DwTool> { new QueryDataTool(), new SearchEntityTool() };

        internal static JArray ToolDefinitions => new JArray(Tools.Select(t => t.GetDefinition()));

        internal string ExecuteWithCache(WareHouse wh, WareHouse whAnterior, string nome, JObject args, string mensagem, ConcurrentDictionary<string, string> cache)
        {
            // The key keeps the order of the argument properties, so {"a":1,"b":2} and
            // {"b":2,"a":1} are cached apart; under concurrent calls GetOrAdd may run the factory
            // more than once and keep one result.
            return cache.GetOrAdd(nome + ":" + args.ToString(Formatting.None), _ =>
            {
                var tool = Tools.FirstOrDefault(t => t.Name == nome);
                if (tool == null) return JsonConvert.SerializeObject(new { error = "Ferramenta desconhecida: " + nome });
                try
                {
                    return tool.Execute(wh, whAnterior, args, SchoolHelpers.DetectarOrganizacao(wh));
                }
                catch (Exception ex)
                {
                    return JsonConvert.SerializeObject(new { error = ex.Message });
                }
            });
        }
    }
}
