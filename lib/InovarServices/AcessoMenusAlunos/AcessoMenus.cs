using Dapper;
using InovarDal;
using InovarMais.Core.Extensions;
using System;
using System.Collections.Generic;
using System.Linq;

namespace InovarServices.AcessoMenusAlunos
{
    /// <summary>One menu's rights for one profile, as stored in the "ConfigMenuAlunos" model.</summary>
    public class ConfiguracaoDeAcesso : galnevex.API.Models.ConfiguracaoDeAcesso
    {
        public ConfiguracaoDeAcesso(string descSubMenu, string descMenuPai, string nomePerfil, bool pCriar, bool pEditar, bool pApagar, bool soLeitura)
        {
            DescSubMenu = descSubMenu;
            DescMenuPai = descMenuPai;
            NomePerfil = nomePerfil;
            PCriar = pCriar;
            PEditar = pEditar;
            PApagar = pApagar;
            SoLeitura = soLeitura;
        }
    }

    public class AcessoMenus
    {
        /// <summary>
        /// Every profile by number: the official ones (Perfis) first, then the ones created by
        /// the school, by name.
        /// </summary>
        public Dictionary<int, string> ConstroiDCPerfis()
        {
            return Enum.GetValues(typeof(Perfis)).Cast<Perfis>().Select(p => p.GetDescription())
                .Concat(new AcessoMenusViewModel().GetListaPerfisManuais())
                .Select((nome, i) => new { nome, i }).ToDictionary(x => x.i, x => x.nome);
        }
    }

    /// <summary>
    /// The profiles created by the school (user types of the program), each with its rows in the
    /// "ConfigMenuAlunos" model.
    /// </summary>
    public class AcessoMenusViewModel
    {
        /// <summary>Stores the model as the change leaves it, and the access rights read from it.</summary>
        static void AlteraModelo(Func<List<ConfiguracaoDeAcesso>, IEnumerable<ConfiguracaoDeAcesso>> alteracao)
        {
            var modelo = alteracao(NewModelPersistence.DeSerializeModel<List<ConfiguracaoDeAcesso>>("ConfigMenuAlunos") ?? new List<ConfiguracaoDeAcesso>()).ToList();
            NewModelPersistence.SerializeModel(modelo, "ConfigMenuAlunos");
            galnevex.API.Services.InovarAlunos.ConfigureAccessService.Refresh(modelo);
        }

        static bool DoPerfil(ConfiguracaoDeAcesso linha, string nome) => string.Equals(linha.NomePerfil, nome, StringComparison.OrdinalIgnoreCase);

        public List<string> GetListaPerfisManuais()
        {
            using (var db = Connections.Open("InovarGlobal"))
            {
                return db.Query<string>("SELECT Nome FROM TipoUtilizadorPrograma ORDER BY Nome").ToList();
            }
        }

        public void CriaTipoUtilizadorPrograma(string nome)
        {
            using (var db = Connections.Open("InovarGlobal"))
            {
                db.Execute("INSERT INTO TipoUtilizadorPrograma (Nome) VALUES (@nome)", new { nome });
            }
            // One row per menu of the model, all rights off.
            AlteraModelo(modelo => modelo.Concat(modelo.GroupBy(x => new { x.DescMenuPai, x.DescSubMenu })
                .Select(menu => new ConfiguracaoDeAcesso(menu.Key.DescSubMenu, menu.Key.DescMenuPai, nome, false, false, false, false)).ToList()));
        }

        /// <summary>Renames the profile; its users and menu rows keep it under the new name.</summary>
        public void AlteraTipoUtilizadorPrograma(string nomeAntigo, string nome)
        {
            using (var db = Connections.Open("InovarGlobal"))
            using (var transaction = db.BeginTransaction())
            {
                db.Execute("UPDATE TipoUtilizadorPrograma SET Nome = @nome WHERE Nome = @nomeAntigo", new { nomeAntigo, nome }, transaction);
                db.Execute("UPDATE UtilizadorPerfil SET Perfil = @nome WHERE Perfil = @nomeAntigo", new { nomeAntigo, nome }, transaction);
                transaction.Commit();
            }
            AlteraModelo(modelo =>
            {
                modelo.Where(x => DoPerfil(x, nomeAntigo)).ToList().ForEach(x => x.NomePerfil = nome);
                return modelo;
            });
        }

        public void ApagaTipoUtilizadorPrograma(string nome)
        {
            using (var db = Connections.Open("InovarGlobal"))
            {
                db.Execute("DELETE FROM TipoUtilizadorPrograma WHERE Nome = @nome", new { nome });
            }
            AlteraModelo(modelo => modelo.Where(x => !DoPerfil(x, nome)));
        }

        public bool TemUtilizadoresAssociados(string nome)
        {
            using (var db = Connections.Open("InovarGlobal"))
            {
                return db.ExecuteScalar<int>("SELECT COUNT(*) FROM UtilizadorPerfil WHERE Perfil = @nome", new { nome }) > 0;
            }
        }
    }
}
