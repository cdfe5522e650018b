using Dapper;
using galnevex.Services.AtividadesExtra.Models;
using galnevex.Services.Responses;
using InovarDal;
using System.Collections.Generic;
using System.Linq;

namespace galnevex.Services.AtividadesExtra.Services
{
    /// <summary>Copies activities and pathways of the previous school year into another year.</summary>
    public static class ImportacoesService
    {
        /// <summary>The pathways of the year before the given one.</summary>
        public static Result<List<AtividadeExtraPercursoSimples>> GetPercursosImportar(int anoLetivo)
        {
            using (var db = Connections.Open("InovarGlobal"))
            {
                return Result<List<AtividadeExtraPercursoSimples>>.FromOk(db.Query<AtividadeExtraPercursoSimples>(
                    "SELECT Id, AnoLetivo, Nome FROM AtividadeExtraPercurso WHERE AnoLetivo = @anterior ORDER BY Nome", new { anterior = anoLetivo - 1 }).ToList());
            }
        }

        /// <summary>
        /// Copies each activity, with its teachers and school years, into its year unless one of the
        /// same name is there already; returns how many were copied.
        /// </summary>
        public static Result<int> ImportarAtividadesAnoAnterior(List<AtividadeToImport> atividades, string userName, string ip)
        {
            if (atividades == null || !atividades.Any())
                return Result<int>.FromError("");

            var copiadas = 0;
            foreach (var item in atividades)
            {
                var atividade = AtividadeService.GetById(item.IdAtividade).Value;
                if (atividade == null || Existe("AtividadeExtra", atividade.Nome, item.AnoLetivo))
                    continue;
                atividade.Id = 0;
                atividade.AnoLetivo = item.AnoLetivo;
                if (AtividadeService.Save(atividade, userName, ip).Ok)
                    copiadas++;
            }
            return Result<int>.FromOk(copiadas);
        }

        /// <summary>Copies each pathway into its year unless one of the same name is there already; returns how many were copied.</summary>
        public static Result<int> ImportarPercursosAnoAnterior(List<PercursosToImport> percursos, string userName, string ip)
        {
            if (percursos == null || !percursos.Any())
                return Result<int>.FromError("");

            var copiados = 0;
            foreach (var item in percursos)
            {
                var percurso = PercursosService.GetById(item.IdPercurso).Value;
                if (percurso == null || Existe("AtividadeExtraPercurso", percurso.Nome, item.AnoLetivo))
                    continue;
                percurso.Id = 0;
                percurso.AnoLetivo = item.AnoLetivo;
                percurso.Periodos = null;
                using (var db = Connections.Open("InovarGlobal"))
                {
                    // Each activity becomes its copy (of the same name) in the destination year.
                    percurso.Atividades = db.Query<int>(@"SELECT n.Id FROM AtividadeExtra a JOIN AtividadeExtra n ON n.Nome = a.Nome AND n.AnoLetivo = @AnoLetivo
                        WHERE a.Id IN @Atividades", percurso).ToList();
                }
                if (PercursosService.Save(percurso, userName, ip).Ok)
                    copiados++;
            }
            return Result<int>.FromOk(copiados);
        }

        static bool Existe(string tabela, string nome, int anoLetivo)
        {
            using (var db = Connections.Open("InovarGlobal"))
            {
                return db.ExecuteScalar<int>($"SELECT COUNT(*) FROM {tabela} WHERE Nome = @nome AND AnoLetivo = @anoLetivo", new { nome, anoLetivo }) > 0;
            }
        }
    }
}
