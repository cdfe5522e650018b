using Dapper;
using InovarMais.Core.Shared;
using InovarServices;
using InovarServices.Semestres;
using System;
using System.Collections.Generic;
using System.Linq;

namespace InovarDal.IdentOrmModel
{
    /// <summary>
    /// The assessment moments of a class: the semesters of its organization when it is assessed
    /// by semesters (HasConfig), else the periods of its year's base organization.
    /// </summary>
    public class MomentosDeAvaliacaoHelper
    {
        public class Momento
        {
            public List<OrganizacaoPeriodo> momentos { get; set; }
        }

        readonly List<OrganizacaoPeriodo> periodos;

        public bool HasConfig { get; }

        public MomentosDeAvaliacaoHelper(int idTurma) : this(idTurma, AppItem.IDENSINO, false)
        {
        }

        public MomentosDeAvaliacaoHelper(int idTurma, AppItem app, bool comIntercalares)
        {
            var config = ((IDadosExtraTurmaService)new DadosExtraTurmaService()).Get<ConfigTurmaAvaliacaoSemestres>(idTurma);
            using (var db = Connections.Open("InovarGlobal"))
            {
                var anoLetivo = db.ExecuteScalar<int>("SELECT AnoLectivo FROM Turma WHERE Pk_Turma = @idTurma", new { idTurma });
                HasConfig = config.UsaSemestres || MomentosAvaliacaoHelper.VerificaConfiguracaoUsaSemestres(anoLetivo);
                var organizacao = HasConfig && config.IdOrganizacao > 0
                    ? "o.Id = @IdOrganizacao"
                    : HasConfig ? "o.AnoLetivo = @anoLetivo AND o.Tipo = 1" : "o.AnoLetivo = @anoLetivo AND o.Base = 1";
                periodos = db.Query<OrganizacaoPeriodo>(
                    "SELECT p.* FROM OrganizacaoPeriodo p JOIN Organizacao o ON o.Id = p.IdOrganizacao WHERE " + organizacao + " ORDER BY p.Inicio, p.Fim",
                    new { config.IdOrganizacao, anoLetivo }).ToList();
            }
            if (!HasConfig)
            {
                // Without a configuration the moments are the year's periods numbered from 1 in
                // order, the interim ones after them, each still pointing at its period.
                var numeros = periodos.OrderBy(p => p.Intercalar).Select((p, i) => new { p.Id, Numero = i + 1 }).ToDictionary(n => n.Id, n => n.Numero);
                foreach (var p in periodos)
                {
                    p.IdOrganizacaoPeriodoBase = numeros.TryGetValue(p.IdOrganizacaoPeriodoBase, out var numero) ? numero : 0;
                    p.Id = numeros[p.Id];
                }
            }
        }

        /// <summary>The moments, interim ones left out.</summary>
        public Momento GetAllMomentosParaMenu()
        {
            return new Momento { momentos = periodos.Where(p => !p.Intercalar).ToList() };
        }

        public Momento GetAllMomentosEIntercalaresParaMenu()
        {
            return new Momento { momentos = periodos.ToList() };
        }

        /// <summary>The moment that holds today; else the last one begun; else the first.</summary>
        public OrganizacaoPeriodo GetMomentoAtivo()
        {
            var momentos = GetAllMomentosParaMenu().momentos;
            var hoje = DateTime.Today;
            return momentos.FirstOrDefault(p => p.Inicio <= hoje && hoje <= p.Fim)
                ?? momentos.LastOrDefault(p => p.Inicio <= hoje)
                ?? momentos.FirstOrDefault();
        }
    }
}
