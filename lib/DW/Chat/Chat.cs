/*
 * Defines the shapes exchanged by the chat: a request carrying the question, the school year and
 * the earlier messages, and a response that has a type and text plus optional table, chart,
 * report, scorecard and export-file payloads, suggestions and warnings. Nested classes describe
 * each payload: table columns and rows, chart datasets, report sections that can hold their own
 * table or chart, and scorecard figures. DataWareHouseChatService fills only Tipo, TextoResposta,
 * Sugestoes and DadosTabela.
 */
using System;
using System.Collections.Generic;

namespace DW.Chat
{
    /// <summary>
    /// Each alias names the same value as its target, so either spelling parses to one member; .NET
    /// does not define which name ToString returns for such a value.
    /// </summary>
    public enum ChatResponseType
    {
        Texto,
        Tabela,
        Grafico,
        TextoComTabela,
        TextoComGrafico,
        Relatorio,
        Exportacao,
        Scorecard,
        Clarification,
        Erro,
        ERRO = Erro,
        RELATORIO = Relatorio,
        SCORECARD = Scorecard,
        ClarificationNeeded = Clarification
    }

    /// <summary>
    /// The Portuguese names are aliases sharing the values of the English ones, so Barras and Bar
    /// are the same chart type.
    /// </summary>
    public enum ChatGraficoTipo
    {
        Bar,
        HorizontalBar,
        Line,
        Pie,
        Doughnut,
        Area,
        Barras = Bar,
        BarrasHorizontais = HorizontalBar,
        Linhas = Line,
        Pizza = Pie,
        Donut = Doughnut
    }

    /// <summary>A question to the chat, with the conversation so far.</summary>
    public class ChatRequest
    {
        public string Mensagem { get; set; }
        public int AnoLetivo { get; set; }
        /// <summary>
        /// Starts empty, so a request without history needs no null check.
        /// </summary>
        public List<ChatMensagem> Historico { get; set; } = new List<ChatMensagem>();
    }

    public class ChatMensagem
    {
        /// <summary>utilizador or assistente.</summary>
        public string Papel { get; set; }
        public string Conteudo { get; set; }
    }

    public class ChatResponse
    {
        /// <summary>
        /// The warehouse chat sets Texto for its summary and TextoComTabela when it adds
        /// DadosTabela.
        /// </summary>
        public ChatResponseType Tipo { get; set; }
        public string TextoResposta { get; set; }
        public string Erro { get; set; }
        public ChatTabela DadosTabela { get; set; }
        public ChatGrafico DadosGrafico { get; set; }
        public ChatRelatorio DadosRelatorio { get; set; }
        public ChatScorecard DadosScorecard { get; set; }
        public ChatFicheiro FicheiroExportacao { get; set; }
        /// <summary>
        /// Both lists start empty; the warehouse chat fills Sugestoes only in its summary answer.
        /// </summary>
        public List<string> Sugestoes { get; set; } = new List<string>();
        public List<string> Avisos { get; set; } = new List<string>();
        public bool Truncado { get; set; }
        public int? TruncadoDesde { get; set; }
        public int TokensPrompt { get; set; }
        public int TokensResposta { get; set; }
        public int ChamadasModelo { get; set; }
    }

    public class ChatTabela
    {
        public string Titulo { get; set; }
        /// <summary>
        /// Each column's Chave is the key its value has in every Linhas row, as
        /// DataWareHouseChatService builds them.
        /// </summary>
        public List<ChatTabelaColuna> Colunas { get; set; } = new List<ChatTabelaColuna>();
        public List<ChatTabelaColuna> ColunasDisponiveis { get; set; } = new List<ChatTabelaColuna>();
        public List<string> ColunasOpcionais { get; set; } = new List<string>();
        /// <summary>
        /// One dictionary per row, mapping a column's Chave to the text shown in it.
        /// </summary>
        public List<Dictionary<string, string>> Linhas { get; set; } = new List<Dictionary<string, string>>();
        /// <summary>
        /// In the warehouse chat this equals the number of Linhas.
        /// </summary>
        public int TotalLinhas { get; set; }
    }

    public class ChatTabelaColuna
    {
        public string Chave { get; set; }
        public string Nome { get; set; }
        public string Alinhamento { get; set; }
    }

    public class ChatGrafico
    {
        public string Titulo { get; set; }
        public ChatGraficoTipo TipoGrafico { get; set; }
        public List<string> Labels { get; set; } = new List<string>();
        public List<ChatGraficoDataset> Datasets { get; set; } = new List<ChatGraficoDataset>();
        public bool Legenda { get; set; }
    }

    public class ChatGraficoDataset
    {
        public string Nome { get; set; }
        public List<double> Dados { get; set; } = new List<double>();
        public string Cor { get; set; }
    }

    public class ChatRelatorio
    {
        public string Titulo { get; set; }
        public string Descricao { get; set; }
        public string Periodo { get; set; }
        public DateTime GeradoEm { get; set; }
        /// <summary>
        /// Each section may carry text, a table, a chart or any mix of them.
        /// </summary>
        public List<ChatRelatorioSecao> Secoes { get; set; } = new List<ChatRelatorioSecao>();
    }

    public class ChatRelatorioSecao
    {
        public string Titulo { get; set; }
        public string Texto { get; set; }
        public ChatTabela Tabela { get; set; }
        public ChatGrafico Grafico { get; set; }
    }

    public class ChatScorecard
    {
        public string Titulo { get; set; }
        public List<ChatScorecardKpi> Kpis { get; set; } = new List<ChatScorecardKpi>();
    }

    public class ChatScorecardKpi
    {
        public string Label { get; set; }
        public string Valor { get; set; }
        public string Cor { get; set; }
        public string Icone { get; set; }
        public string Variacao { get; set; }
    }

    /// <summary>A file the answer offers (the CSV export).</summary>
    public class ChatFicheiro
    {
        public string NomeFicheiro { get; set; }
        public string Formato { get; set; }
        public string ContentType { get; set; }
        /// <summary>
        /// The file's bytes, described by NomeFicheiro, Formato and ContentType.
        /// </summary>
        public byte[] Conteudo { get; set; }
    }
}
