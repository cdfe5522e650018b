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

    /// <summary>The profiles created by the school (user types of the program).</summary>
    public class AcessoMenusViewModel
    {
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
        }

        /// <summary>Renames the profile; its users keep it under the new name.</summary>
        public void AlteraTipoUtilizadorPrograma(string nomeAntigo, string nome)
        {
            using (var db = Connections.Open("InovarGlobal"))
            using (var transaction = db.BeginTransaction())
            {
                db.Execute("UPDATE TipoUtilizadorPrograma SET Nome = @nome WHERE Nome = @nomeAntigo", new { nomeAntigo, nome }, transaction);
                db.Execute("UPDATE UtilizadorPerfil SET Perfil = @nome WHERE Perfil = @nomeAntigo", new { nomeAntigo, nome }, transaction);
                transaction.Commit();
            }
        }

        public void ApagaTipoUtilizadorPrograma(string nome)
        {
            using (var db = Connections.Open("InovarGlobal"))
            {
                db.Execute("DELETE FROM TipoUtilizadorPrograma WHERE Nome = @nome", new { nome });
            }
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
