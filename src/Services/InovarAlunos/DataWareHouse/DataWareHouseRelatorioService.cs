/*
 * Builds chat-ready statistical reports (ChatRelatorio) for a school grouping from the student and
 * class data held in a WareHouse. GerarRelatorio picks one of five builders from a type string.
 * Each builder reads wh.Students and wh.Turmas, treating null lists as empty, and appends sections
 * that carry text, a chart, a table or a mix of these. The negatives, averages and class builders
 * first call DeterminarPeriodoPrincipal to pick one period and compute class and subject figures
 * for that period only, while trend charts and the summary and subject builders loop over the
 * three periods in Periodos. Shared static helpers name periods, read year levels and list
 * subjects, and TiposDisponiveis publishes the accepted type keys with display names.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DW;
using DW.Chat;
using DW.Entities;

namespace galnevex.API.Services.InovarAlunos.DataWareHouse
{
    /// <summary>
    /// Serviço de DataWareHouse do InovarAlunos.
    /// Gera relatórios estatísticos do agrupamento com dados DataWareHouse:
    ///   - Resumo: total de alunos, turmas, distribuição de género, avaliações por período
    ///   - Negativas: análise de alunos com notas negativas por período e turma
    ///   - Médias: distribuição de médias por turma
    ///   - Turmas: comparação entre turmas
    ///   - Disciplinas: análise por disciplina
    /// </summary>
    public class DataWareHouseRelatorioService
    {
        #region Gerador principal

        /// <summary>
        /// Entry point that returns a fully built report for the requested type. The warehouse is
        /// only read here, and the class keeps no instance state between calls.
        /// </summary>
        public ChatRelatorio GerarRelatorio(WareHouse wh, string tipo)
        {
            // A null type becomes "resumo", and ToLowerInvariant makes the match case-insensitive,
            // so "Negativas" and "NEGATIVAS" both reach the negatives builder. Any text that
            // matches no case, including an empty string, falls through to the summary report. The
            // case labels are the same strings as the keys of TiposDisponiveis.
            switch ((tipo ?? "resumo").ToLowerInvariant())
            {
                case "negativas":
                    return BuildReportNegativas(wh);
                case "medias":
                    return BuildReportMedias(wh);
                case "turmas":
                    return BuildReportTurmas(wh);
                case "disciplinas":
                    return BuildReportDisciplinas(wh);
                default:
                    return BuildReportResumo(wh);
            }
        }

        #endregion

        #region Relatório Resumo

        /// <summary>
        /// Summary over all periods: a gender split, students per school-year level and, for each
        /// period, evaluated students against students with negatives. The level and period
        /// sections are omitted when their data is empty, so the report holds one to three
        /// sections.
        /// </summary>
        private ChatRelatorio BuildReportResumo(WareHouse wh)
        {
            var alunos = wh.Students ?? new List<Student>();
            var turmas = wh.Turmas ?? new List<Classe>();
            // A missing Year yields 0, so the title then reads "0/1". For Year 2024 it reads
            // "2024/2025".
            var anoLetivo = wh.Year?.Year ?? 0;

            // Students whose Sexo is neither Male nor Female are counted in alunos.Count for the
            // text, but they appear in neither doughnut slice.
            int rapazesGeral = alunos.Count(s => s.Sexo == GenderEnum.Male);
            int raparigasGeral = alunos.Count(s => s.Sexo == GenderEnum.Female);

            var rel = new ChatRelatorio
            {
                Titulo = $"Resumo Geral — Ano Letivo {anoLetivo}/{anoLetivo + 1}",
                Descricao = "Visão geral do agrupamento: alunos, turmas e avaliações por período.",
                Periodo = "Todos os períodos",
                GeradoEm = DateTime.Now,
            };

            // Gráfico: género dos alunos
            rel.Secoes.Add(new ChatRelatorioSecao
            {
                Titulo = "Indicadores Gerais",
                Texto = $"O agrupamento conta com {alunos.Count} alunos " +
                         $"({rapazesGeral} rapazes e {raparigasGeral} raparigas) distribuídos por {turmas.Count} turmas.",
                Grafico = new ChatGrafico
                {
                    Titulo = "Distribuição por Género",
                    TipoGrafico = ChatGraficoTipo.Doughnut,
                    Labels = new List<string> { "Masculino", "Feminino" },
                    Legenda = true,
                    Datasets = new List<ChatGraficoDataset>
                    {
                        new ChatGraficoDataset
                        {
                            Nome = "Alunos",
                            Dados = new List<double> { rapazesGeral, raparigasGeral },
                            Cor = "#3498DB",
                        }
                    }
                }
            });

            // Gráfico: alunos por ano de escolaridade
            var alunosPorAno = alunos
                .Where(s => s.Matricula != null)
                .GroupBy(s => GetNomeLongo(s))
                .OrderBy(g => GetLevelId(g.First()))
                .ToList();

            // Students without a Matricula are left out of this chart. The rest are grouped by
            // level long name, and the groups are ordered by the level ID of the first student in
            // each group. When a Level can't be read, GetNomeLongo and GetLevelId give "Outro" and
            // 9999, which puts that group after the real levels.
            if (alunosPorAno.Any())
            {
                // Each table row is a string dictionary whose keys match the Chave values of the
                // columns below. The chart labels and data come from the same ordered groups, so
                // row i and bar i describe the same level.
                var tabelaAnos = alunosPorAno.Select(g => new Dictionary<string, string>
                {
                    ["ano"] = g.Key,
                    ["total"] = g.Count().ToString(),
                }).ToList();

                rel.Secoes.Add(new ChatRelatorioSecao
                {
                    Titulo = "Alunos por Ano de Escolaridade",
                    Grafico = new ChatGrafico
                    {
                        Titulo = "Alunos por Ano de Escolaridade",
                        TipoGrafico = ChatGraficoTipo.Bar,
                        Labels = alunosPorAno.Select(g => g.Key).ToList(),
                        Legenda = false,
                        Datasets = new List<ChatGraficoDataset>
                        {
                            new ChatGraficoDataset
                            {
                                Nome = "Alunos",
                                Dados = alunosPorAno.Select(g => (double)g.Count()).ToList(),
                                Cor = "#2ECC71",
                            }
                        }
                    },
                    Tabela = new ChatTabela
                    {
                        Titulo = "Totais por Ano",
                        TotalLinhas = tabelaAnos.Count,
                        Colunas = new List<ChatTabelaColuna>
                        {
                            new ChatTabelaColuna { Nome = "Ano de Escolaridade", Chave = "ano" },
                            new ChatTabelaColuna { Nome = "Total Alunos", Chave = "total", Alinhamento = "center" },
                        },
                        Linhas = tabelaAnos
                    }
                });
            }

            // Gráfico: avaliações por período
            var periodoLabels = new List<string>();
            // The three period lists grow together. A period is appended to all of them or to
            // none, which keeps label i, evaluated count i and negative count i aligned for the
            // grouped bar chart.
            var avaliadosData = new List<double>();
            var negativosData = new List<double>();

            foreach (var periodo in Periodos)
            {
                int avaliados = alunos.Count(s => s.TenhoNotas(periodo));
                // Periods in which no student TenhoNotas are skipped so that no empty bar pair is
                // drawn. For example, with grades only in the first two periods, the chart has two
                // label groups.
                if (avaliados == 0) continue;
                periodoLabels.Add(NomePeriodo(periodo));
                avaliadosData.Add(avaliados);
                // ComNegativas is counted over all students, not only over those counted as
                // evaluated above.
                negativosData.Add(alunos.Count(s => s.ComNegativas(periodo)));
            }

            // The period section is added only when at least one period had evaluated students.
            if (periodoLabels.Any())
            {
                rel.Secoes.Add(new ChatRelatorioSecao
                {
                    Titulo = "Avaliações por Período",
                    Grafico = new ChatGrafico
                    {
                        Titulo = "Avaliados vs Com Negativas por Período",
                        TipoGrafico = ChatGraficoTipo.Bar,
                        Labels = periodoLabels,
                        Legenda = true,
                        Datasets = new List<ChatGraficoDataset>
                        {
                            new ChatGraficoDataset { Nome = "Avaliados", Dados = avaliadosData, Cor = "#3498DB" },
                            new ChatGraficoDataset { Nome = "Com Negativas", Dados = negativosData, Cor = "#E74C3C" },
                        }
                    }
                });
            }

            return rel;
        }

        #endregion

        #region Relatório Negativas

        /// <summary>
        /// Negative-grades report. It draws a line of the percentage of students with negatives for
        /// every period with data, then shows per-class and per-subject figures for the single
        /// period chosen by DeterminarPeriodoPrincipal. The title and Periodo name that chosen
        /// period, not every period drawn in the line.
        /// </summary>
        private ChatRelatorio BuildReportNegativas(WareHouse wh)
        {
            var alunos = wh.Students ?? new List<Student>();
            var turmas = wh.Turmas ?? new List<Classe>();
            var anoLetivo = wh.Year?.Year ?? 0;

            // The chosen period drives the class table and the subject ranking further down. It is
            // Periodo1 when no student has grades.
            var periodo = DeterminarPeriodoPrincipal(alunos);
            
            var rel = new ChatRelatorio
            {
                Titulo = $"Relatório de Negativas — {NomePeriodo(periodo)} ({anoLetivo}/{anoLetivo + 1})",
                Descricao = "Análise de alunos com avaliações negativas por período, turma e disciplina.",
                Periodo = NomePeriodo(periodo),
                GeradoEm = DateTime.Now,
            };

            // 1) Distribuição por período (% negativas)
            var periodosLabels = new List<string>();
            // The percentage per period is students with ComNegativas divided by students with
            // TenhoNotas, rounded to one decimal. For example, 7 of 28 gives 25.0 and 5 of 30
            // gives 16.7.
            var periodosPct = new List<double>();
            foreach (var p in Periodos)
            {
                int totalPeriodo = alunos.Count(s => s.TenhoNotas(p));
                // Skipping periods with no evaluated students keeps the division below off zero
                // and keeps labels aligned with values.
                if (totalPeriodo == 0) continue;
                int comNeg = alunos.Count(s => s.ComNegativas(p));
                periodosLabels.Add(NomePeriodo(p));
                periodosPct.Add(Math.Round(comNeg * 100.0 / totalPeriodo, 1));
            }

            if (periodosLabels.Any())
            {
                rel.Secoes.Add(new ChatRelatorioSecao
                {
                    Titulo = "Evolução das Negativas por Período",
                    Grafico = new ChatGrafico
                    {
                        Titulo = "% Alunos com Negativas por Período",
                        TipoGrafico = ChatGraficoTipo.Line,
                        Labels = periodosLabels,
                        Legenda = false,
                        Datasets = new List<ChatGraficoDataset>
                        {
                            new ChatGraficoDataset { Nome = "% Negativas", Dados = periodosPct, Cor = "#E74C3C" },
                        }
                    }
                });
            }

            // 2) Por turma (% negativas do período analisado)
            var stats = turmas
                .OrderBy(t => t.Nome)
                .Select(t => new
                {
                    t.Nome,
                    Total = alunos.Count(s => s.Matricula?.IDClasse == t.ID),
                    Avaliados = alunos.Count(s => s.Matricula?.IDClasse == t.ID && s.TenhoNotas(periodo)),
                    ComNeg = alunos.Count(s => s.Matricula?.IDClasse == t.ID && s.ComNegativas(periodo)),
                })
                .Where(x => x.Avaliados > 0)
                .ToList();

            // Class stats are ordered by class name. A student belongs to a class when
            // Matricula?.IDClasse equals the class ID, so students without a Matricula are in no
            // class. Classes with no evaluated student in the chosen period are dropped, which
            // guarantees Avaliados > 0 for the divisions that follow.
            if (stats.Any())
            {
                // The table percentage is the unrounded value formatted with "F1", while the chart
                // uses Math.Round to one decimal. For 2 of 3, both show 66.7. ToString follows the
                // current culture's decimal separator.
                var tabelaTurmas = stats.Select(s => new Dictionary<string, string>
                {
                    ["turma"] = s.Nome,
                    ["total"] = s.Total.ToString(),
                    ["avaliados"] = s.Avaliados.ToString(),
                    ["comNeg"] = s.ComNeg.ToString(),
                    ["pct"] = (s.ComNeg * 100.0 / s.Avaliados).ToString("F1") + "%",
                }).ToList();

                // The chart labels, the chart values and the table rows all come from stats, so
                // they keep the same class order.
                rel.Secoes.Add(new ChatRelatorioSecao
                {
                    Titulo = $"Negativas por Turma — {NomePeriodo(periodo)}",
                    Grafico = new ChatGrafico
                    {
                        Titulo = "% Alunos com Negativas por Turma",
                        TipoGrafico = ChatGraficoTipo.HorizontalBar,
                        Labels = stats.Select(s => s.Nome).ToList(),
                        Legenda = false,
                        Datasets = new List<ChatGraficoDataset>
                        {
                            new ChatGraficoDataset
                            {
                                Nome = "% Negativas",
                                Dados = stats.Select(s => Math.Round(s.ComNeg * 100.0 / s.Avaliados, 1)).ToList(),
                                Cor = "#E74C3C",
                            }
                        }
                    },
                    Tabela = new ChatTabela
                    {
                        Titulo = $"Negativas por Turma — {NomePeriodo(periodo)}",
                        TotalLinhas = tabelaTurmas.Count,
                        Colunas = new List<ChatTabelaColuna>
                        {
                            new ChatTabelaColuna { Nome = "Turma", Chave = "turma" },
                            new ChatTabelaColuna { Nome = "Total", Chave = "total", Alinhamento = "center" },
                            new ChatTabelaColuna { Nome = "Avaliados", Chave = "avaliados", Alinhamento = "center" },
                            new ChatTabelaColuna { Nome = "Com Neg.", Chave = "comNeg", Alinhamento = "center" },
                            new ChatTabelaColuna { Nome = "% Neg.", Chave = "pct", Alinhamento = "right" },
                        },
                        Linhas = tabelaTurmas
                    }
                });
            }

            // 3) Por disciplina — top 10 com mais alunos com negativas
            var disciplinas = GetDisciplinas(wh);
            // The subject ranking counts, for each subject, the evaluated students of the chosen
            // period for whom NegativeRate(subject, period) is true. Both the student list and the
            // subject list must be non-empty for this section to be tried.
            var alunosAvaliados = alunos.Where(s => s.TenhoNotas(periodo)).ToList();
            if (alunosAvaliados.Any() && disciplinas.Any())
            {
                // Subjects with zero such students are dropped, and the rest are sorted by count
                // descending and cut to 10. OrderByDescending is stable, so tied subjects keep the
                // alphabetical order that GetDisciplinas produced.
                var topDisciplinas = disciplinas
                    .Select(d => new
                    {
                        Nome = d,
                        Count = alunosAvaliados.Count(s => s.NegativeRate(d, periodo))
                    })
                    .Where(x => x.Count > 0)
                    .OrderByDescending(x => x.Count)
                    .Take(10)
                    .ToList();

                // When no subject has any student counted, the section is left out entirely.
                if (topDisciplinas.Any())
                {
                    rel.Secoes.Add(new ChatRelatorioSecao
                    {
                        Titulo = $"Top 10 Disciplinas com Mais Negativas — {NomePeriodo(periodo)}",
                        Grafico = new ChatGrafico
                        {
                            Titulo = "Alunos com Negativas por Disciplina",
                            TipoGrafico = ChatGraficoTipo.HorizontalBar,
                            Labels = topDisciplinas.Select(d => d.Nome).ToList(),
                            Legenda = false,
                            Datasets = new List<ChatGraficoDataset>
                            {
                                new ChatGraficoDataset
                                {
                                    Nome = "Alunos",
                                    Dados = topDisciplinas.Select(d => (double)d.Count).ToList(),
                                    Cor = "#E67E22",
                                }
                            }
                        }
                    });
                }
            }

            // When no period has evaluated students, this report can hold no sections, because
            // this builder adds no placeholder.
            return rel;
        }

        #endregion

        #region Relatório Médias

        /// <summary>
        /// Averages report for the chosen period. It shows the mean MediaAluno per class and a
        /// five-band distribution over all students with quantitative grades, plus a trend line
        /// across the periods.
        /// </summary>
        private ChatRelatorio BuildReportMedias(WareHouse wh)
        {
            var alunos = wh.Students ?? new List<Student>();
            var turmas = wh.Turmas ?? new List<Classe>();
            var anoLetivo = wh.Year?.Year ?? 0;
            var periodo = DeterminarPeriodoPrincipal(alunos);

            var rel = new ChatRelatorio
            {
                Titulo = $"Relatório de Médias — {NomePeriodo(periodo)} ({anoLetivo}/{anoLetivo + 1})",
                Descricao = "Distribuição de médias e comparação entre turmas.",
                Periodo = NomePeriodo(periodo),
                GeradoEm = DateTime.Now,
            };

            // Média por turma
            var mediasPorTurma = turmas
                .OrderBy(t => t.Nome)
                .Select(t => new
                {
                    t.Nome,
                    Escola = t.Escola ?? "",
                    Avaliados = alunos
                        .Where(s => s.Matricula?.IDClasse == t.ID && s.TenhoNotasQuantitativas(periodo))
                        .ToList()
                })
                .Where(t => t.Avaliados.Any())
                .ToList();

            // A class is kept only if at least one of its students TenhoNotasQuantitativas in the
            // period, so Average below never runs on an empty list, which would throw
            // InvalidOperationException. A null Escola becomes an empty string.
            if (mediasPorTurma.Any())
            {
                // Each class average is rounded to two decimals. For example, student averages of
                // 12, 13 and 14.5 give 39.5 / 3 = 13.1666…, which is shown as 13.17.
                var medias = mediasPorTurma
                    .Select(t => Math.Round(t.Avaliados.Average(s => s.MediaAluno(periodo)), 2))
                    .ToList();

                // Zip pairs each class with its average by position. This holds because both
                // sequences come from mediasPorTurma in the same order.
                var tabelaMedias = mediasPorTurma.Zip(medias, (t, m) => new Dictionary<string, string>
                {
                    ["turma"] = t.Nome,
                    ["escola"] = t.Escola,
                    ["avaliados"] = t.Avaliados.Count.ToString(),
                    ["media"] = m.ToString("F2"),
                }).ToList();

                rel.Secoes.Add(new ChatRelatorioSecao
                {
                    Titulo = $"Média por Turma — {NomePeriodo(periodo)}",
                    Grafico = new ChatGrafico
                    {
                        Titulo = "Média por Turma",
                        TipoGrafico = ChatGraficoTipo.Bar,
                        Labels = mediasPorTurma.Select(t => t.Nome).ToList(),
                        Legenda = false,
                        Datasets = new List<ChatGraficoDataset>
                        {
                            new ChatGraficoDataset { Nome = "Média", Dados = medias, Cor = "#27AE60" },
                        }
                    },
                    Tabela = new ChatTabela
                    {
                        Titulo = "Médias por Turma",
                        TotalLinhas = tabelaMedias.Count,
                        Colunas = new List<ChatTabelaColuna>
                        {
                            new ChatTabelaColuna { Nome = "Turma", Chave = "turma" },
                            new ChatTabelaColuna { Nome = "Escola", Chave = "escola" },
                            new ChatTabelaColuna { Nome = "Avaliados", Chave = "avaliados", Alinhamento = "center" },
                            new ChatTabelaColuna { Nome = "Média", Chave = "media", Alinhamento = "right" },
                        },
                        Linhas = tabelaMedias
                    }
                });
            }

            // Distribuição de médias global
            var alunosQuant = alunos.Where(s => s.TenhoNotasQuantitativas(periodo)).ToList();
            // The distribution uses only students with quantitative grades in the chosen period,
            // and the section is skipped when there are none.
            if (alunosQuant.Any())
            {
                // The bands meet without gaps and are closed on the left and open on the right:
                // below 10, [10, 12), [12, 14), [14, 17), then 17 and above. An average of 11.9
                // counts in "10 – 11" and 16.99 counts in "14 – 16", even though the labels show
                // whole numbers.
                var faixas = new[] { "< 10", "10 – 11", "12 – 13", "14 – 16", "≥ 17" };
                // The five counts follow the order of faixas, so label i matches value i.
                var valores = new List<double>
                {
                    alunosQuant.Count(s => s.MediaAluno(periodo) < 10),
                    alunosQuant.Count(s => s.MediaAluno(periodo) >= 10 && s.MediaAluno(periodo) < 12),
                    alunosQuant.Count(s => s.MediaAluno(periodo) >= 12 && s.MediaAluno(periodo) < 14),
                    alunosQuant.Count(s => s.MediaAluno(periodo) >= 14 && s.MediaAluno(periodo) < 17),
                    alunosQuant.Count(s => s.MediaAluno(periodo) >= 17),
                };

                rel.Secoes.Add(new ChatRelatorioSecao
                {
                    Titulo = $"Distribuição de Médias",
                    Grafico = new ChatGrafico
                    {
                        Titulo = $"Distribuição de Médias — {NomePeriodo(periodo)}",
                        TipoGrafico = ChatGraficoTipo.Bar,
                        Labels = faixas.ToList(),
                        Legenda = false,
                        Datasets = new List<ChatGraficoDataset>
                        {
                            new ChatGraficoDataset { Nome = "Nº Alunos", Dados = valores, Cor = "#8E44AD" }
                        }
                    }
                });
            }

            // Evolução da média global por período (linha)
            var mediaLabels = new List<string>();
            // For each period with at least one student with quantitative grades, the trend takes
            // the plain mean of MediaAluno over those students, rounded to two decimals. This is a
            // mean over students, not a mean of the class averages, so large classes weigh more.
            var mediaValues = new List<double>();
            foreach (var periodoMedia in Periodos)
            {
                var alunosPeriodo = alunos.Where(s => s.TenhoNotasQuantitativas(periodoMedia)).ToList();
                if (!alunosPeriodo.Any()) continue;
                mediaLabels.Add(NomePeriodo(periodoMedia));
                mediaValues.Add(Math.Round(alunosPeriodo.Average(s => s.MediaAluno(periodoMedia)), 2));
            }

            // A line needs two points, so this section appears only when at least two periods have
            // data.
            if (mediaLabels.Count >= 2)
            {
                rel.Secoes.Add(new ChatRelatorioSecao
                {
                    Titulo = "Evolução da Média Global por Período",
                    Texto = "Tendência da média geral do agrupamento ao longo dos períodos avaliados.",
                    Grafico = new ChatGrafico
                    {
                        Titulo = "Média Global por Período",
                        TipoGrafico = ChatGraficoTipo.Line,
                        Labels = mediaLabels,
                        Legenda = false,
                        Datasets = new List<ChatGraficoDataset>
                        {
                            new ChatGraficoDataset { Nome = "Média", Dados = mediaValues, Cor = "#2980B9" },
                        }
                    }
                });
            }

            return rel;
        }

        #endregion

        #region Relatório Turmas

        /// <summary>
        /// Class comparison for the chosen period. It adds one table row for every class, including
        /// classes with no students or no evaluations, then a bar chart limited to classes that had
        /// evaluations.
        /// </summary>
        private ChatRelatorio BuildReportTurmas(WareHouse wh)
        {
            var alunos = wh.Students ?? new List<Student>();
            var turmas = wh.Turmas ?? new List<Classe>();
            var anoLetivo = wh.Year?.Year ?? 0;
            var periodo = DeterminarPeriodoPrincipal(alunos);

            var rel = new ChatRelatorio
            {
                Titulo = $"Análise por Turma — {NomePeriodo(periodo)} ({anoLetivo}/{anoLetivo + 1})",
                Descricao = "Comparação completa de indicadores entre turmas.",
                Periodo = NomePeriodo(periodo),
                GeradoEm = DateTime.Now,
            };

            // Classes are taken in name order. For each one, its students are gathered once, then
            // counted for TenhoNotas and ComNegativas, and averaged over those with quantitative
            // grades.
            var turmaStats = turmas
                .OrderBy(t => t.Nome)
                .Select(t =>
                {
                    var alunosTurma = alunos.Where(s => s.Matricula?.IDClasse == t.ID).ToList();
                    int avaliados = alunosTurma.Count(s => s.TenhoNotas(periodo));
                    int comNeg = alunosTurma.Count(s => s.ComNegativas(periodo));
                    var quant = alunosTurma.Where(s => s.TenhoNotasQuantitativas(periodo)).ToList();
                    // With no quantitative grades in the class, the average is 0, which the table
                    // later shows as a dash.
                    double media = quant.Any() ? quant.Average(s => s.MediaAluno(periodo)) : 0;
                    // PctNeg is 0 when no student was evaluated, which avoids a division by zero.
                    // For example, 4 students with negatives out of 22 evaluated gives 18.2.
                    return new
                    {
                        t.Nome,
                        Escola = t.Escola ?? "",
                        Total = alunosTurma.Count,
                        Avl = avaliados,
                        Neg = comNeg,
                        PctNeg = avaliados > 0 ? Math.Round(comNeg * 100.0 / avaliados, 1) : 0,
                        Media = Math.Round(media, 2),
                    };
                })
                .ToList();

            // Any Media that is not above zero prints "—". All other numbers become text through
            // ToString, so their formats follow the current culture.
            var tabelaTurmas = turmaStats.Select(t => new Dictionary<string, string>
            {
                ["turma"] = t.Nome,
                ["escola"] = t.Escola,
                ["total"] = t.Total.ToString(),
                ["avaliados"] = t.Avl.ToString(),
                ["comNeg"] = t.Neg.ToString(),
                ["pctNeg"] = t.PctNeg.ToString("F1") + "%",
                ["media"] = t.Media > 0 ? t.Media.ToString("F2") : "—",
            }).ToList();

            // This table section is always added. When there are no classes, it has zero rows.
            rel.Secoes.Add(new ChatRelatorioSecao
            {
                Titulo = "Indicadores por Turma",
                Tabela = new ChatTabela
                {
                    Titulo = "Comparação de Turmas",
                    TotalLinhas = tabelaTurmas.Count,
                    Colunas = new List<ChatTabelaColuna>
                    {
                        new ChatTabelaColuna { Nome = "Turma", Chave = "turma" },
                        new ChatTabelaColuna { Nome = "Escola", Chave = "escola" },
                        new ChatTabelaColuna { Nome = "Total", Chave = "total", Alinhamento = "center" },
                        new ChatTabelaColuna { Nome = "Avaliados", Chave = "avaliados", Alinhamento = "center" },
                        new ChatTabelaColuna { Nome = "Com Neg.", Chave = "comNeg", Alinhamento = "center" },
                        new ChatTabelaColuna { Nome = "% Neg.", Chave = "pctNeg", Alinhamento = "right" },
                        new ChatTabelaColuna { Nome = "Média", Chave = "media", Alinhamento = "right" },
                    },
                    Linhas = tabelaTurmas
                }
            });

            // Gráfico horizontal: % negativas por turma (apenas turmas com avaliações)
            var comAvaliacoes = turmaStats.Where(t => t.Avl > 0).ToList();
            // The chart uses only classes with Avl > 0. A class with no evaluations appears in the
            // table with 0.0% but not as a bar.
            if (comAvaliacoes.Any())
            {
                rel.Secoes.Add(new ChatRelatorioSecao
                {
                    Titulo = "Comparação Visual — % Negativas",
                    Grafico = new ChatGrafico
                    {
                        Titulo = "% Negativas por Turma",
                        TipoGrafico = ChatGraficoTipo.HorizontalBar,
                        Labels = comAvaliacoes.Select(t => t.Nome).ToList(),
                        Legenda = false,
                        Datasets = new List<ChatGraficoDataset>
                        {
                            new ChatGraficoDataset
                            {
                                Nome = "% Negativas",
                                Dados = comAvaliacoes.Select(t => t.PctNeg).ToList(),
                                Cor = "#E74C3C",
                            }
                        }
                    }
                });
            }

            return rel;
        }

        #endregion

        #region Relatório Disciplinas

        /// <summary>
        /// Subject report. For each period with evaluated students, it adds a section that ranks up
        /// to 15 subjects by the number of evaluated students for whom NegativeRate is true.
        /// </summary>
        private ChatRelatorio BuildReportDisciplinas(WareHouse wh)
        {
            var alunos = wh.Students ?? new List<Student>();
            var anoLetivo = wh.Year?.Year ?? 0;
            // The subject list is read once and reused for every period.
            var disciplinas = GetDisciplinas(wh);

            var rel = new ChatRelatorio
            {
                Titulo = $"Análise de Disciplinas — Ano Letivo {anoLetivo}/{anoLetivo + 1}",
                Descricao = "Top 15 disciplinas com mais alunos com negativas, por período.",
                Periodo = "Todos os períodos",
                GeradoEm = DateTime.Now,
            };

            foreach (var periodo in Periodos)
            {
                var alunosAvaliados = alunos.Where(s => s.TenhoNotas(periodo)).ToList();
                // Periods without evaluated students add no section. This also keeps the
                // percentage division below off zero.
                if (!alunosAvaliados.Any()) continue;

                // The ranking works the same way as in the negatives report but keeps 15 subjects.
                // Tied subjects stay in alphabetical order.
                var topDisciplinas = disciplinas
                    .Select(d => new
                    {
                        Nome = d,
                        Count = alunosAvaliados.Count(s => s.NegativeRate(d, periodo))
                    })
                    .Where(x => x.Count > 0)
                    .OrderByDescending(x => x.Count)
                    .Take(15)
                    .ToList();

                if (!topDisciplinas.Any()) continue;

                // The position is the 1-based index in the sorted list. The percentage is taken
                // over the evaluated students of that period, so 6 of 40 gives "15.0%".
                var tabeDisc = topDisciplinas.Select((d, i) => new Dictionary<string, string>
                {
                    ["pos"] = (i + 1).ToString(),
                    ["disciplina"] = d.Nome,
                    ["alunos"] = d.Count.ToString(),
                    ["pct"] = (d.Count * 100.0 / alunosAvaliados.Count).ToString("F1") + "%",
                }).ToList();

                rel.Secoes.Add(new ChatRelatorioSecao
                {
                    Titulo = $"Top 15 Disciplinas — {NomePeriodo(periodo)}",
                    Grafico = new ChatGrafico
                    {
                        Titulo = $"Alunos com Negativas ({NomePeriodo(periodo)})",
                        TipoGrafico = ChatGraficoTipo.HorizontalBar,
                        Labels = topDisciplinas.Select(d => d.Nome).ToList(),
                        Legenda = false,
                        Datasets = new List<ChatGraficoDataset>
                        {
                            new ChatGraficoDataset
                            {
                                Nome = "Alunos",
                                Dados = topDisciplinas.Select(d => (double)d.Count).ToList(),
                                Cor = "#E67E22",
                            }
                        }
                    },
                    Tabela = new ChatTabela
                    {
                        Titulo = $"Top 15 — {NomePeriodo(periodo)}",
                        TotalLinhas = tabeDisc.Count,
                        Colunas = new List<ChatTabelaColuna>
                        {
                            new ChatTabelaColuna { Nome = "#", Chave = "pos", Alinhamento = "center" },
                            new ChatTabelaColuna { Nome = "Disciplina", Chave = "disciplina" },
                            new ChatTabelaColuna { Nome = "Alunos", Chave = "alunos", Alinhamento = "center" },
                            new ChatTabelaColuna { Nome = "% Avaliados", Chave = "pct", Alinhamento = "right" },
                        },
                        Linhas = tabeDisc
                    }
                });
            }

            // When no period produced a section, one text-only "Sem dados" section is added, so
            // this report always has at least one section.
            if (!rel.Secoes.Any())
            {
                rel.Secoes.Add(new ChatRelatorioSecao
                {
                    Titulo = "Sem dados",
                    Texto = "Ainda não existem avaliações disponíveis para este ano letivo."
                });
            }

            return rel;
        }

        #endregion

        #region Helpers privados

        /// <summary>
        /// Fixed period order used by every loop in this class. It sets the order of chart labels
        /// and the tie-break in DeterminarPeriodoPrincipal, and a period added here appears in all
        /// of those loops.
        /// </summary>
        private static readonly PeriodsEnum[] Periodos = new[]
        {
            PeriodsEnum.Periodo1, PeriodsEnum.Periodo2, PeriodsEnum.Periodo3
        };

        /// <summary>
        /// Any value outside the three listed periods is shown by its enum name.
        /// </summary>
        private static string NomePeriodo(PeriodsEnum p)
        {
            switch (p)
            {
                case PeriodsEnum.Periodo1: return "1.º Período";
                case PeriodsEnum.Periodo2: return "2.º Período";
                case PeriodsEnum.Periodo3: return "3.º Período";
                default: return p.ToString();
            }
        }

        /// <summary>
        /// Determina o período com mais alunos avaliados na WareHouse.
        /// Em caso de empate, mantém o período mais antigo; sem dados, devolve o 1.º período.
        /// </summary>
        private static PeriodsEnum DeterminarPeriodoPrincipal(List<Student> alunos)
        {
            // The search starts at Periodo1 with a count of 0 and replaces the period only on a
            // strictly higher count. For example, counts of 30, 45 and 45 choose Periodo2.
            var periodoMaisDados = PeriodsEnum.Periodo1;
            var maisRobustos = 0;
            foreach (var p in Periodos)
            {
                var robustos = alunos.Count(s => s.TenhoNotas(p));
                if (robustos > maisRobustos)
                {
                    maisRobustos = robustos;
                    periodoMaisDados = p;
                }
            }
            return periodoMaisDados;
        }

        private static string GetNomeLongo(Student s)
        {
            // Catching every exception turns an unreadable Matricula or Level into the group name
            // "Outro" instead of stopping the report.
            try { return s.Matricula.Level.NomeLongo; }
            catch { return "Outro"; }
        }

        private static int GetLevelId(Student s)
        {
            // 9999 sorts the group of students without a readable level after the real levels, as
            // long as real level IDs stay below it.
            try { return s.Matricula.Level.ID; }
            catch { return 9999; }
        }

        /// <summary>
        /// Obtém lista ordenada de disciplinas da WareHouse usando a API pública.
        /// </summary>
        private static List<string> GetDisciplinas(WareHouse wh)
        {
            // A null result from GetDisciplines becomes an empty list, and blank names are
            // removed. The rest are sorted with the default string comparer, and this order is
            // what breaks ties in both subject rankings.
            var diss = wh.GetDisciplines();
            return (diss ?? Enumerable.Empty<string>()).Where(d => !string.IsNullOrWhiteSpace(d)).OrderBy(d => d).ToList();
        }

        #endregion

        #region Tipos disponíveis e metadados

        /// <summary>
        /// Keys are compared with OrdinalIgnoreCase and match the switch cases in GerarRelatorio,
        /// so a lookup by "Medias" succeeds. The values are the display titles for each report
        /// type.
        /// </summary>
        public static readonly IReadOnlyDictionary<string, string> TiposDisponiveis =
            new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
            {
                ["resumo"] = "Resumo Geral",
                ["negativas"] = "Relatório de Negativas",
                ["medias"] = "Relatório de Médias",
                ["turmas"] = "Análise por Turma",
                ["disciplinas"] = "Análise de Disciplinas",
            };

        #endregion
    }
}
