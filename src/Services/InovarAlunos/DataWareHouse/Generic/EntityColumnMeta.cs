using System;
using System.Collections.Generic;
using System.Linq;
using DW.Chat;

namespace galnevex.API.Services.InovarAlunos.DataWareHouse.Generic
{
    /// <summary>
    /// Metadados de cada campo (label + alinhamento) para renderizar tabelas
    /// com nomes legíveis no chat. As chaves são comparadas via OrdinalIgnoreCase.
    /// </summary>
    internal static class EntityColumnMeta
    {
        /// <summary>
        /// A key must be present here to appear as a column at all, because ToColuna returns null
        /// without a label.
        /// </summary>
        private static readonly System.Collections.Generic.Dictionary<string, string> _nomes
            = new System.Collections.Generic.Dictionary<string, string>(System.StringComparer.OrdinalIgnoreCase)
        {
            // ── comuns ──
            { "nome",               "Nome" },
            { "nome_aluno",         "Nome" },
            { "numero",             "Nº" },
            { "turma",              "Turma" },
            { "ano_escolar",        "Ano" },
            { "ciclo",              "Ciclo" },
            { "ano_letivo",         "Ano Letivo" },
            { "genero",             "Género" },
            { "nee",                "NEE" },
            { "escalao",            "Escalão" },
            { "nacionalidade",      "Nacionalidade" },
            { "habilitacoes_ee",    "Hab. EE" },
            { "data_nascimento",    "Data Nasc." },
            { "ano_nascimento",     "Ano Nasc." },
            { "estado",             "Estado" },
            { "email_pessoal",      "Email Pessoal" },
            { "email_institucional","Email Inst." },
            { "email_ee",           "Email EE" },
            { "nif",                "NIF" },
            { "telefone",           "Telefone" },

            // ── avaliações ──
            { "disciplina",         "Disciplina" },
            { "nota",               "Nota" },
            { "nota_positiva",      "Positiva" },
            { "periodo",            "Período" },
            { "momento_avaliacao",  "Momento" },

            // ── faltas ──
            { "justificadas",       "Faltas Just." },
            { "injustificadas",     "Faltas Injust." },

            // ── ocorrências ──
            { "tipo",               "Tipo" },
            { "data",               "Data" },

            // ── agregados ──
            { "chave",              "Valor" },
            { "chave1",             "Valor 1" },
            { "chave2",             "Valor 2" },
            { "total_alunos",       "Alunos" },
            { "total_avaliacoes",   "Avaliações" },
            { "taxa_sucesso",       "% Sucesso" },
            { "taxa_negativas",     "% Negativas" },
            { "total_negativas",    "Negativas" },
            { "media_notas",        "Média" },
            { "media_faltas_just",  "F. Just." },
            { "media_faltas_injust","F. Injust." },
        };

        /// <summary>
        /// Only right and center are listed. Every other labelled key renders left-aligned.
        /// </summary>
        private static readonly System.Collections.Generic.Dictionary<string, string> _alinhamentos
            = new System.Collections.Generic.Dictionary<string, string>(System.StringComparer.OrdinalIgnoreCase)
        {
            // ── comuns ──
            { "numero",              "right" },
            { "nota",                "right" },
            { "justificadas",        "right" },
            { "injustificadas",      "right" },
            { "ano_escolar",         "center" },
            { "ciclo",               "center" },
            { "ano_letivo",          "center" },
            { "genero",              "center" },
            { "nee",                 "center" },
            { "escalao",             "center" },
            { "data_nascimento",     "center" },
            { "ano_nascimento",      "center" },
            { "estado",              "center" },
            { "nif",                 "center" },
            { "telefone",            "center" },

            // ── avaliações ──
            { "nota_positiva",       "center" },
            { "periodo",             "center" },

            // ── ocorrências ──
            { "data",                "center" },

            // ── agregados ──
            { "total_alunos",        "right" },
            { "total_avaliacoes",    "right" },
            { "taxa_sucesso",        "right" },
            { "taxa_negativas",      "right" },
            { "total_negativas",     "right" },
            { "media_notas",         "right" },
            { "media_faltas_just",   "right" },
            { "media_faltas_injust", "right" },
        };

        /// <summary>
        /// Campos internos que não devem aparecer como coluna de output.
        /// </summary>
        private static readonly System.Collections.Generic.HashSet<string> _camposInternos
            = new System.Collections.Generic.HashSet<string>(System.StringComparer.OrdinalIgnoreCase)
            {
                "aluno_id",
                "categoria_momento",
                "dimensao",
                "ano_letivo",
            };

        /// <summary>
        /// Colunas essenciais por entity — em modo compacto mostramos só estas.
        /// </summary>
        private static readonly System.Collections.Generic.Dictionary<string, string[]> _essenciais
            = new System.Collections.Generic.Dictionary<string, string[]>(System.StringComparer.OrdinalIgnoreCase)
        {
            { "alunos",      new[] { "nome", "numero", "turma" } },
            { "avaliacoes",  new[] { "nome_aluno", "turma", "disciplina", "nota", "nota_positiva" } },
            { "faltas",      new[] { "nome_aluno", "turma", "disciplina", "justificadas", "injustificadas" } },
            { "ocorrencias", new[] { "nome_aluno", "turma", "tipo", "data" } },
        };

        internal static System.Collections.Generic.List<ChatTabelaColuna> GetEssentialColunas(string entity)
        {
            // A null entity becomes "" because Dictionary.TryGetValue throws on a null key. A null
            // or unknown entity yields an empty list, never null.
            if (!_essenciais.TryGetValue(entity ?? "", out var keys))
            {
                return new System.Collections.Generic.List<ChatTabelaColuna>();
            }
            // Keeps the order of the _essenciais array, e.g. alunos gives Nome, Nº, Turma.
            // Essential keys with no label in _nomes are dropped rather than returned as null.
            return keys
                .Where(k => _nomes.ContainsKey(k))
                .Select(k => ToColuna(k))
                .ToList();
        }

        internal static ChatTabelaColuna ToColuna(string chave)
        {
            if (string.IsNullOrWhiteSpace(chave)) return null;
            // The internal check runs before the label lookup. A key that is both labelled and
            // internal, such as ano_letivo, therefore never becomes a column.
            if (_camposInternos.Contains(chave)) return null; // skip internal
            if (!_nomes.TryGetValue(chave, out var nome)) return null;
            // A key absent from _alinhamentos gets "left", e.g. nome, turma and disciplina.
            if (!_alinhamentos.TryGetValue(chave, out var alinhamento)) alinhamento = "left";
            return new ChatTabelaColuna { Chave = chave, Nome = nome, Alinhamento = alinhamento };
        }

        internal static bool EhCampoInterno(string chave)
        {
            // Null is treated as "", so it returns false.
            return _camposInternos.Contains(chave ?? "");
        }

        internal static bool EhCampoPerformance(string chave)
        {
            // _camposPerformance is declared further down. That is harmless, since it is read only
            // from a method after the static initialisers have all run.
            return _camposPerformance.Contains(chave ?? "");
        }

        /// <summary>
        /// Dimensões cujo resumo NUNCA deve incluir campos de performance (médias,
        /// taxas, etc.) a menos que o utilizador peça explicitamente via orderBy.
        /// Performance é uma análise separada (nota, notas positivas, negativas).
        /// </summary>
        private static readonly System.Collections.Generic.HashSet<string> _dimensoesSemPerformance
            = new System.Collections.Generic.HashSet<string>(System.StringComparer.OrdinalIgnoreCase)
        {
            "genero",
            "nacionalidade",
            "nee",
            "escalao",
            "habilitacoes_ee",
            "ciclo",
            "ano_escolar",
            "turma",
            "global",
        };

        /// <summary>
        /// total_alunos is deliberately absent. It counts students rather than measuring
        /// performance, so the no-performance preset may still show it.
        /// </summary>
        private static readonly System.Collections.Generic.HashSet<string> _camposPerformance
            = new System.Collections.Generic.HashSet<string>(System.StringComparer.OrdinalIgnoreCase)
        {
            "taxa_sucesso",
            "taxa_negativas",
            "total_negativas",
            "media_notas",
            "media_faltas_just",
            "media_faltas_injust",
            "total_avaliacoes",
        };

        /// <summary>
        /// Devolve um preset de colunas EXPLÍCITO para o resumo de uma dimensão
        /// que NUNCA deve incluir campos de performance. Quando o retorno é
        /// diferente de null, o caller deve usar esta lista em vez da heurística
        /// genérica PrepareChatTabelaColunas.
        ///
        /// Exemplos:
        /// - dimensao=genero → [Valor, Alunos] (sem taxa_sucesso, media_notas)
        /// - dimensao=turma (resumo global) → [Valor, Alunos] (sem campos performance)
        ///
        /// Se hasPerformanceOrderBy=true (utilizador pediu explicitamente),
        /// retorna null e deixa a heurística decidir.
        /// </summary>
        internal static System.Collections.Generic.List<ChatTabelaColuna> GetResumoColunasPreset(
            string dimensao, bool hasPerformanceOrderBy, ChatTabelaColuna modelChaveColuna)
        {
            if (string.IsNullOrWhiteSpace(dimensao)) return null;

            // Se o utilizador pediu explicitamente campos de performance no orderBy,
            // deixamos a heurística (PrepareChatTabelaColunas) decidir.
            if (hasPerformanceOrderBy) return null;

            // Null from any of these checks means the caller falls back to
            // PrepareChatTabelaColunas. A preset is only built for listed dimensions when no
            // performance orderBy was requested.
            if (!_dimensoesSemPerformance.Contains(dimensao)) return null;

            // Dimensão comum + Total Alunos. A coluna de chave é injetada no
            // primeiro slot quando o caller não tem um modelo (reaproveita o
            // próprio modelChaveColuna se fornecido).
            var chave = modelChaveColuna ?? new ChatTabelaColuna
            {
                Chave = "chave",
                Nome = "Valor",
                Alinhamento = "left",
            };
            // The caller's modelChaveColuna instance itself goes in the first slot. total_alunos
            // is kept because it is not in _camposPerformance.
            return new System.Collections.Generic.List<ChatTabelaColuna>
            {
                chave,
                new ChatTabelaColuna { Chave = "total_alunos", Nome = "Alunos", Alinhamento = "right" },
            };
        }
    }
}
