using Dapper;
using galnevex.Services.AtividadesExtra.Models;
using galnevex.Services.Responses;
using InovarDal;
using System;
using System.Collections.Generic;
using System.Linq;

namespace galnevex.Services.AtividadesExtra.Services
{
    /// <summary>The billing of the activities that have prices.</summary>
    public static class FaturacaoService
    {
        /// <summary>
        /// The year's activities with prices, each month from its first to its last session: the
        /// students enrolled in the month and the sessions held; each enrolment pays the month and
        /// the sessions within its own dates.
        /// </summary>
        public static Result<List<PlanoFaturacao>> GetPlanosFaturacao(int anoLetivo)
        {
            using (var db = Connections.Open("InovarGlobal"))
            {
                var planos = db.Query<PlanoFaturacao>(@"SELECT a.Id AS IdAtividade, a.Nome, p.PrecoMensal, p.PrecoSessao FROM AtividadeExtraPlanoFaturacao p
                    JOIN AtividadeExtra a ON a.Id = p.IdAtividade WHERE a.AnoLetivo = @anoLetivo ORDER BY a.Nome", new { anoLetivo }).ToList();
                foreach (var plano in planos)
                {
                    var sessoes = db.Query<DateTime>("SELECT Inicio FROM AtividadeExtraHorario WHERE IdAtividade = @IdAtividade", plano).ToList();
                    var matriculas = db.Query<(DateTime? Inicio, DateTime? Fim)>("SELECT DataInicio, DataFim FROM AtividadeExtraMatricula WHERE IdAtividade = @IdAtividade", plano).ToList();
                    foreach (var mes in sessoes.Select(s => new DateTime(s.Year, s.Month, 1)).Distinct().OrderBy(m => m))
                    {
                        var fimMes = mes.AddMonths(1).AddDays(-1);
                        var inscritas = matriculas.Where(m => (m.Inicio == null || m.Inicio.Value.Date <= fimMes) && (m.Fim == null || m.Fim.Value.Date >= mes)).ToList();
                        var doMes = sessoes.Where(s => s.Year == mes.Year && s.Month == mes.Month).ToList();
                        plano.Meses.Add(new MesFaturacao { Ano = mes.Year, Mes = mes.Month, Alunos = inscritas.Count, Sessoes = doMes.Count,
                            Valor = inscritas.Sum(m => plano.PrecoMensal + plano.PrecoSessao
                                * doMes.Count(s => (m.Inicio == null || m.Inicio.Value.Date <= s.Date) && (m.Fim == null || m.Fim.Value.Date >= s.Date))) });
                    }
                }
                return Result<List<PlanoFaturacao>>.FromOk(planos);
            }
        }

        /// <summary>True when some activity of the year is billed.</summary>
        public static Result<bool> EstaLigadoFaturacao(int anoLetivo)
        {
            using (var db = Connections.Open("InovarGlobal"))
            {
                return Result<bool>.FromOk(db.ExecuteScalar<int>(@"SELECT COUNT(*) FROM AtividadeExtraPlanoFaturacao p JOIN AtividadeExtra a ON a.Id = p.IdAtividade
                    WHERE a.AnoLetivo = @anoLetivo", new { anoLetivo }) > 0);
            }
        }
    }
}
