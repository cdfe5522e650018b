/*
 * Assembles a system prompt string from three parts built once in the static constructor: a base
 * template read from an embedded text resource, a schema block built from the shared schema
 * loader, and a domain block formatted from an embedded JSON resource. On each call, Construir
 * builds a session block describing one warehouse (year, counts, periods with grades, classes,
 * subjects, last year) and puts it and the schema block into placeholders in the template. Session
 * blocks are cached per warehouse instance, and a null warehouse gets a fresh block on every call.
 * Schema and domain failures fall back to fixed text or an empty section.
 */
using DW.Entities;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;

namespace galnevex.API.Services.InovarAlunos.DataWareHouse
{
    internal sealed class SystemPromptBuilder
    {
        /// <summary>
        /// Template text holding the {schemaBlock} and {sessionBlock} placeholders, or a one-line
        /// fallback when the resource is absent.
        /// </summary>
        private static readonly string _base;
        /// <summary>
        /// Glossary and scorecard recipe text appended after the template; empty when the domain
        /// resource is missing or unparsable.
        /// </summary>
        private static readonly string _domainSection;
        /// <summary>
        /// Schema description, fixed for the process because it is computed only in the static
        /// constructor.
        /// </summary>
        private static readonly string _schemaSection;
        // The session blocks of each warehouse, kept while that warehouse lives.
        private static readonly System.Runtime.CompilerServices.ConditionalWeakTable<DW.WareHouse, ConcurrentDictionary<string, string>> _sessionCache =
            new System.Runtime.CompilerServices.ConditionalWeakTable<DW.WareHouse, ConcurrentDictionary<string, string>>();

        /// <summary>
        /// Runs once before first use, so later edits to the embedded resources or the schema
        /// loader's data are not seen until the process restarts.
        /// </summary>
        static SystemPromptBuilder()
        {
            var asm = Assembly.GetExecutingAssembly();
            var ns = typeof(SystemPromptBuilder).Namespace;

            // Resource names are the namespace plus the file path with dots, so moving the Prompt
            // folder or renaming the namespace makes this return null. The fallback text has no
            // placeholders, so with it Construir drops the schema and session blocks and keeps
            // only the appended domain section.
            _base = LoadResource(asm, ns + ".Prompt.base.txt")
                    ?? "Responde em português de Portugal no formato JSON solicitado.";

            var domainJson = LoadResource(asm, ns + ".Prompt.domain.json");
            _domainSection = domainJson != null
                ? FormatDomain(domainJson)
                : "";

            _schemaSection = BuildSchemaSection();
        }

        /// <summary>
        /// Both warehouses may be null; the year and organisation from the caller then stand in for
        /// what the warehouse would supply.
        /// </summary>
        internal string Construir(DW.WareHouse wh, DW.WareHouse whAnterior,
                                  int anoLetivo, DW.TipoOrganizacao org)
        {
            var studentCount = wh?.Students?.Count ?? 0;
            // Blocks are cached per warehouse, so a reloaded warehouse never reuses the block of
            // another with other classes, subjects or grades; the key holds year, organisation,
            // the student count and what the block shows of last year's warehouse.
            var baseKey = $"{anoLetivo}|{org}|{(whAnterior != null ? "1" : "0")}|{studentCount}|{whAnterior?.Students?.Count ?? 0}|{whAnterior?.Turmas?.Count ?? 0}";
            // A null warehouse cannot be a ConditionalWeakTable key, so it bypasses the cache. For
            // a real warehouse, GetValue gives it its own dictionary, which is dropped when the
            // warehouse is collected, and GetOrAdd builds the block only when the key is new.
            var sessionBlock = wh == null
                ? BuildSession(wh, whAnterior, anoLetivo, org)
                : _sessionCache.GetValue(wh, _ => new ConcurrentDictionary<string, string>()).GetOrAdd(baseKey, _ => BuildSession(wh, whAnterior, anoLetivo, org));

            // The domain section is appended rather than substituted, so it is present even when
            // the template lacks placeholders.
            return _base
                .Replace("{schemaBlock}", _schemaSection)
                .Replace("{sessionBlock}", sessionBlock)
             + "\n\n" + _domainSection;
        }

        /// <summary>
        /// Builds the per-session lines in a fixed order: year summary, period model, periods with
        /// grades, special moments, last year, classes, subjects, default filter.
        /// </summary>
        private static string BuildSession(DW.WareHouse wh, DW.WareHouse whAnterior,
                                           int anoLetivo, DW.TipoOrganizacao org)
        {
            // The warehouse's own year takes precedence over the argument; the label shows it as
            // e.g. 2024 giving "2024/25", the second part being (year + 1 - 2000) padded to two
            // digits.
            var anoLetivoActual = wh?.Year?.Year ?? anoLetivo;
            var totalAlunos = wh?.Students?.Count ?? 0;
            var turmas = wh?.Turmas?
                .OrderBy(t => t.Nome).Select(t => t.Nome).ToList() ?? new List<string>();
            var disciplinas = wh?.GetDisciplines()?
                .Where(d => !string.IsNullOrWhiteSpace(d))
                .OrderBy(d => d)
                .ToList() ?? new List<string>();

            // Any organisation other than Semestres is described as three periods.
            string periodModel, validPeriodsHint;
            if (org == DW.TipoOrganizacao.Semestres)
            {
                periodModel      = "SEMESTRES (2 semestres por ano)";
                validPeriodsHint = "1.º Semestre ou 2.º Semestre";
            }
            else
            {
                periodModel      = "PERÍODOS (3 períodos por ano)";
                validPeriodsHint = "1.º Período, 2.º Período ou 3.º Período";
            }

            // For each valid period, counts the students whose TenhoNotas returns true for it and
            // keeps only periods with a count above zero, e.g. "1.º Período (230 alunos
            // avaliados)". An empty result becomes "nenhum período com dados" below.
            var allPeriods = SchoolHelpers.PeriodosValidos(org);
            var periodCounts = string.Join(", ",
                allPeriods
                    .Select(p => new
                    {
                        nome = SchoolHelpers.NomePeriodo(p, org),
                        n    = wh?.Students?.Count(s => s.TenhoNotas(p)) ?? 0
                    })
                    .Where(x => x.n > 0)
                    .Select(x => $"{x.nome} ({x.n} alunos avaliados)"));

            // Same counting for the special moments; the line listing them is written only when at
            // least one has a student with grades.
            var momentosDisponiveis = string.Join(", ",
                SchoolHelpers.MomentosEspeciaisValidos()
                    .Select(p => new
                    {
                        nome = SchoolHelpers.NomePeriodo(p, org),
                        n    = wh?.Students?.Count(s => s.TenhoNotas(p)) ?? 0
                    })
                    .Where(x => x.n > 0)
                    .Select(x => $"{x.nome} ({x.n} alunos avaliados)"));

            var anoAnterior = anoLetivoActual - 1;
            var totalAnterior = whAnterior?.Students?.Count ?? 0;
            // The label always uses the current year minus one, whatever year the earlier
            // warehouse holds; a warehouse with zero students is reported as not available.
            var secaoAnterior = whAnterior != null && totalAnterior > 0
                ? $"Ano letivo anterior ({anoAnterior}/{anoAnterior + 1 - 2000:00}): {totalAnterior} alunos | {whAnterior.Turmas?.Count ?? 0} turmas — disponível para comparação."
                : $"Ano letivo anterior ({anoAnterior}/{anoAnterior + 1 - 2000:00}): dados não disponíveis.";

            var linhas = new StringBuilder();
            linhas.AppendLine($"Ano letivo: {anoLetivoActual}/{anoLetivoActual + 1 - 2000:00} | {totalAlunos} alunos | {turmas.Count} turmas");
            linhas.AppendLine($"Organização temporal: {periodModel}");
            linhas.AppendLine($"Valores regulares para 'momento_avaliacao': {validPeriodsHint}");
            linhas.AppendLine("O campo técnico 'periodo' usa códigos internos; para perguntas do utilizador prefere 'momento_avaliacao'.");
            linhas.AppendLine($"Dados disponíveis: {(string.IsNullOrWhiteSpace(periodCounts) ? "nenhum período com dados" : periodCounts)}");
            if (!string.IsNullOrWhiteSpace(momentosDisponiveis))
                linhas.AppendLine($"Momentos especiais disponíveis em 'avaliacoes' (usar campo momento_avaliacao): {momentosDisponiveis}");
            linhas.AppendLine(secaoAnterior);
            linhas.AppendLine($"Turmas (usa EXACTAMENTE estes nomes): {(turmas.Any() ? string.Join(", ", turmas) : "nenhuma")}");
            linhas.AppendLine($"Disciplinas disponíveis: {(disciplinas.Any() ? string.Join(", ", disciplinas) : "nenhuma")}");
            linhas.AppendLine("Filtros por omissão aplicados automaticamente: ano_letivo = ano letivo actual acima.");

            // TrimEnd removes the newline left by the last AppendLine.
            return linhas.ToString().TrimEnd();
        }

        /// <summary>
        /// Writes one heading per schema entity with its grain and required filters, then its
        /// description, fields, computed fields and, for resumo, usage rules. Any exception yields
        /// a fixed placeholder section instead.
        /// </summary>
        private static string BuildSchemaSection()
        {
            try
            {
                var schema = Generic.SchemaLoader.Schema;
                var sb = new StringBuilder();
                sb.AppendLine("## SCHEMA DE DADOS");

                // Computed fields with no entity are grouped under the empty key, so they appear
                // only under an entity named with the empty string.
                var byEntity = schema.ComputedFields.Values
                    .GroupBy(cf => cf.Entity ?? "")
                    .ToDictionary(g => g.Key, g => g.ToList());

                foreach (var entityPair in schema.Entities)
                {
                    var entityName = entityPair.Key;
                    var entity = entityPair.Value;

                    // E.g. filters ano_letivo and turma give " — requer filtro ano_letivo, turma".
                    var reqFilters = entity.RequiredFilters.Any()
                        ? " — requer filtro " + string.Join(", ", entity.RequiredFilters)
                        : " — sem filtros obrigatórios";

                    var grainLabel = !string.IsNullOrWhiteSpace(entity.Grain)
                        ? $" (grain: {entity.Grain})"
                        : "";

                    sb.AppendLine();
                    sb.AppendLine($"### {entityName}{grainLabel}{reqFilters}");

                    if (!string.IsNullOrWhiteSpace(entity.Description))
                        sb.AppendLine(entity.Description);

                    var fieldLines = new List<string>();
                    foreach (var fieldPair in entity.Fields)
                    {
                        var fieldName = fieldPair.Key;
                        var field = fieldPair.Value;

                        var line = fieldName;
                        if (!string.IsNullOrWhiteSpace(field.Description))
                            line += $" ({field.Description}";
                        else
                            line += " (";

                        // Enum values are listed only when there are between 1 and 12 of them.
                        if (field.Enum != null && field.Enum.Count > 0 && field.Enum.Count <= 12)
                            line += $"; valores: {string.Join("|", field.Enum)}";

                        if (field.AllowedAggregations != null && field.AllowedAggregations.Any())
                            line += $"; agg: {string.Join("/", field.AllowedAggregations)}";

                        // Removes a dangling "(" and closes any open one: "nome (" becomes "nome",
                        // "nome (desc" becomes "nome (desc)", and "nome (; valores: a|b" becomes
                        // "nome (; valores: a|b)".
                        var semParentesesVazio = line.TrimEnd('(', ' ');
                        line = semParentesesVazio + (semParentesesVazio.Contains('(') ? ")" : "");
                        // A field with neither description, enum nor aggregations is left as the
                        // bare name above; an empty "()" is stripped all the same.
                        if (line.EndsWith("()")) line = line.Substring(0, line.Length - 2);

                        fieldLines.Add(line);
                    }

                    sb.AppendLine("Campos: " + string.Join(", ", fieldLines));

                    // The list keeps the order of the schema's computed fields, with a unit in
                    // brackets when one is set.
                    if (byEntity.TryGetValue(entityName, out var computed) && computed.Any())
                    {
                        var cfList = computed.Select(cf =>
                        {
                            var label = cf.Name;
                            if (!string.IsNullOrWhiteSpace(cf.Unit)) label += $" ({cf.Unit})";
                            return label;
                        });
                        sb.AppendLine("Computed fields: " + string.Join(", ", cfList) + ". Usa estes computed fields apenas quando o pedido não estiver coberto pela entidade pré-agregada `resumo`.");
                    }

                    // The media_notas line is written for resumo even when dimensao has no enum.
                    if (entityName == "resumo")
                    {
                        var dimFf = entity.Fields.ContainsKey("dimensao") ? entity.Fields["dimensao"] : null;
                        if (dimFf?.Enum != null)
                        {
                            sb.AppendLine("⚡ USAR POR PREFERÊNCIA quando a fatia pedida já existe como `dimensao` suportada e o utilizador quer métricas canónicas já pré-agregadas. NÃO usar `resumo` para rankings nominais de alunos, totais absolutos de faltas, filtros row-level ou condições por disciplina no mesmo aluno.");
                            sb.AppendLine("Dimensões disponíveis (filtrar por dimensao): " + string.Join(", ",
                                dimFf.Enum.Select(e => e.ToString())));
                        }
                        sb.AppendLine("`media_notas` só é válida em `ano_escolar`, `turma`, `ano_escolar+disciplina`, `turma+disciplina` e `turma+periodo`; nas restantes dimensões vem nula por desenho.");
                    }
                }

                return sb.ToString().TrimEnd();
            }
            catch
            {
                return "## SCHEMA DE DADOS\n(Schema não disponível — verificar schema.json embebido)";
            }
        }

        /// <summary>
        /// Expects scorecard_recipes as an array of objects with pattern, tools, kpis (label,
        /// source, cor, icone) and also, and glossary as an object of term to text. Missing keys
        /// render as empty text.
        /// </summary>
        private static string FormatDomain(string domainJson)
        {
            try
            {
                var domain = JObject.Parse(domainJson);
                var sb = new StringBuilder();

                // The recipes heading is written even when no recipes array exists.
                sb.AppendLine("## RECEITAS DE SCORECARD");
                var recipes = domain["scorecard_recipes"] as JArray;
                if (recipes != null)
                {
                    foreach (var recipe in recipes)
                    {
                        // The leading \n plus AppendLine leaves a blank line before each recipe.
                        sb.AppendLine($"\n**{recipe["pattern"]}**");
                        sb.AppendLine($"  Tools: {string.Join(", ", recipe["tools"]?.Select(t => t.ToString()) ?? new string[0])}");
                        var kpis = recipe["kpis"] as JArray;
                        if (kpis != null)
                            foreach (var kpi in kpis)
                                sb.AppendLine($"  KPI: {kpi["label"]} ← {kpi["source"]} cor={kpi["cor"]} icone={kpi["icone"]}");
                        if (recipe["also"] != null)
                            sb.AppendLine($"  Também: {recipe["also"]}");
                    }
                }

                sb.AppendLine("\n## GLOSSÁRIO");
                if (domain["glossary"] is JObject glossary)
                    foreach (var entry in glossary)
                        sb.AppendLine($"- **{entry.Key}**: {entry.Value}");

                return sb.ToString();
            }
            catch
            {
                // A parse error or a non-object recipe entry drops the whole domain section, not
                // just the bad part.
                return "";
            }
        }

        /// <summary>
        /// Returns null only when the assembly has no resource with that exact name; the stream and
        /// reader are disposed either way.
        /// </summary>
        private static string LoadResource(Assembly asm, string name)
        {
            using (var stream = asm.GetManifestResourceStream(name))
            {
                if (stream == null) return null;
                using (var reader = new StreamReader(stream))
                {
                    return reader.ReadToEnd();
                }
            }
        }
    }
}
