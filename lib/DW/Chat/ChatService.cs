/*
 * Answers chat questions straight from one year's warehouse by matching words. A class name found
 * in the question, or the stem "negativ", leads to a filtered student table; otherwise a one-line
 * summary comes back. The organisation type is detected once in the constructor and drives which
 * periods count and how they are named, both in ObterContexto and in the answers.
 */
using DW.Entities;
using galnevex.API.Services.InovarAlunos.DataWareHouse;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace DW.Chat
{
    /// <summary>What the year's warehouse holds.</summary>
    public class ChatContexto
    {
        public int AnoLetivo { get; set; }
        public int TotalAlunos { get; set; }
        public int TotalTurmas { get; set; }
        public List<string> Disciplinas { get; set; }
        public List<string> Turmas { get; set; }
        /// <summary>
        /// Names of the moments, not their codes.
        /// </summary>
        public List<string> PeriodosDisponiveis { get; set; }
    }

    /// <summary>The chat without the AI: answers from the warehouse by the words of the question (a class named, negatives, or a summary).</summary>
    public class DataWareHouseChatService
    {
        readonly WareHouse wh;
        readonly ChatRequest request;
        readonly TipoOrganizacao org;

        public DataWareHouseChatService(WareHouse wh, ChatRequest request)
        {
            this.wh = wh;
            this.request = request;
            // Detected once, so every later period choice and name uses the same organisation.
            org = SchoolHelpers.DetectarOrganizacao(wh);
        }

        public ChatContexto ObterContexto()
        {
            return new ChatContexto
            {
                AnoLetivo = wh.Year?.Year ?? request.AnoLetivo,
                TotalAlunos = wh.Students.Count,
                TotalTurmas = wh.Turmas.Count,
                Disciplinas = wh.GetDisciplines().Where(d => !string.IsNullOrWhiteSpace(d)).OrderBy(d => d).ToList(),
                Turmas = wh.Turmas.Select(t => t.Nome).OrderBy(t => t).ToList(),
                PeriodosDisponiveis = SchoolHelpers.PeriodosValidos(org).Where(p => wh.Students.Any(s => s.TenhoNotas(p))).Select(p => SchoolHelpers.NomePeriodo(p, org)).ToList()
            };
        }

        public ChatResponse ProcessarPergunta()
        {
            var mensagem = request.Mensagem ?? "";
            // Every count and column of the answer uses this single main period, whatever moment
            // the question mentions.
            var periodo = SchoolHelpers.DeterminarPeriodoPrincipal(wh.Students, org);
            // The first class, in warehouse order, whose name occurs anywhere in the question,
            // ignoring case, is taken; when several names occur, list order decides.
            var turma = wh.Turmas.FirstOrDefault(t => !string.IsNullOrWhiteSpace(t.Nome)
                && CultureInfo.InvariantCulture.CompareInfo.IndexOf(mensagem, t.Nome, CompareOptions.IgnoreCase) >= 0);
            // Matches any word with the stem, such as negativa, negativas or negativos.
            var negativas = mensagem.IndexOf("negativ", StringComparison.OrdinalIgnoreCase) >= 0;
            // With no class and no negatives asked for, returns a summary counting all students,
            // all classes and those with negatives, plus suggestions for up to two classes and one
            // for negatives.
            if (turma == null && !negativas)
                return new ChatResponse
                {
                    Tipo = ChatResponseType.Texto,
                    TextoResposta = $"Ano letivo {wh.Year?.Year}: {wh.Students.Count} alunos em {wh.Turmas.Count} turmas; {wh.Students.Count(s => s.ComNegativas(periodo))} com negativas no {SchoolHelpers.NomePeriodo(periodo, org)}.",
                    Sugestoes = wh.Turmas.Take(2).Select(t => "Alunos da turma " + t.Nome).Concat(new[] { "Alunos com negativas" }).ToList()
                };

            // A named class keeps only students enrolled in it, so a student without enrolment is
            // left out; the negatives flag further keeps only students with a negative in the
            // period.
            var alunos = wh.Students.Where(s => (turma == null || s.Matricula?.IDClasse == turma.ID) && (!negativas || s.ComNegativas(periodo))).ToList();
            // Row keys match the Chave of the columns built below.
            var linhas = alunos.Select(s => new Dictionary<string, string>
            {
                ["numero"] = s.Number,
                ["nome"] = s.Nome,
                ["turma"] = wh.Turmas.FirstOrDefault(t => t.ID == s.Matricula?.IDClasse)?.Nome,
                ["media"] = s.TenhoNotasQuantitativas(periodo) ? s.MediaAluno(periodo).ToString("0.0", CultureInfo.InvariantCulture) : "",
                ["negativas"] = s.ContaNegativasAluno(periodo).ToString()
            }).ToList();
            return new ChatResponse
            {
                Tipo = ChatResponseType.TextoComTabela,
                TextoResposta = $"{alunos.Count} alunos{(turma == null ? "" : " da turma " + turma.Nome)}{(negativas ? " com negativas" : "")} no {SchoolHelpers.NomePeriodo(periodo, org)}.",
                DadosTabela = new ChatTabela
                {
                    Titulo = turma?.Nome ?? "Alunos com negativas",
                    Colunas = new[] { "numero:Nº", "nome:Nome", "turma:Turma", "media:Média", "negativas:Negativas" }
                        .Select(c => new ChatTabelaColuna { Chave = c.Split(':')[0], Nome = c.Split(':')[1] }).ToList(),
                    Linhas = linhas,
                    TotalLinhas = linhas.Count
                }
            };
        }
    }
}
