/*
 * Caches per-profile menu permissions in memory and answers permission lookups for the current
 * user. The cache is loaded lazily from the persisted "ConfigMenuAlunos" model on the first
 * GetConfig call that passes the profile check. Refresh replaces the cache with a given list. Keys
 * join the profile, group and menu name in lowercase, so lookups ignore case.
 */
using InovarServices.AcessoMenusAlunos;
using galnevex.API.Models;
using galnevex.API.InovarAlunos.Security;
using galnevex.Services.Responses;
using InovarDal.Utils;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using ConfiguracaoDeAcesso = InovarServices.AcessoMenusAlunos.ConfiguracaoDeAcesso;
using NewModelPersistence = InovarServices.NewModelPersistence;

namespace galnevex.API.Services.InovarAlunos
{
    public class ConfigureAccessService
    {
        public static object lockerInit=new object();
        public static object lockerRefresh = new object();

        private static ConcurrentDictionary<string, ConfiguracaoDeAcesso> _perfisAcessos;
        
        private static void Init()
        {
            if (_perfisAcessos != null)
                return;

            lock (lockerInit)
                SetPermissoes(NewModelPersistence.DeSerializeModel<List<ConfiguracaoDeAcesso>>("ConfigMenuAlunos"));
        }

        private static void SetPermissoes(List<ConfiguracaoDeAcesso> lista)
        {
            // A fresh dictionary is filled and only then assigned, so lookups meanwhile still see
            // the previous cache; a null list leaves an empty cache and every lookup fails.
            var perfisAcessos = new ConcurrentDictionary<string, ConfiguracaoDeAcesso>();

            if (lista != null)
            {
                // Duplicate entries for the same profile, group and menu collapse to one key, and
                // the first in list order wins. Because of this, TryAdd never meets an existing
                // key.
                var permissoesUnicas = lista.GroupBy(x => GetKey(x.NomePerfil, x.DescMenuPai, x.DescSubMenu));
                foreach (var permissao in permissoesUnicas)
                    perfisAcessos.TryAdd(permissao.Key, permissao.First());
            }

            _perfisAcessos = perfisAcessos;
        }


        public static void Refresh(List<ConfiguracaoDeAcesso> lista)
        {
            lock (lockerRefresh)
                SetPermissoes(lista);
        }

        public static Result<PermissaoAcesso> GetConfig(InovarAlunosPrincipal user, string grupo, string nomeMenu)
        {
            // A user without a profile is refused before the cache is loaded. The error carries an
            // empty message, the same as a missing entry.
            if (string.IsNullOrWhiteSpace(user.Identity.Perfil))
                            return Result<PermissaoAcesso>.FromError("");

            Init();

            // E_INOVAR users bypass the permission table and get full rights.
            if (user.E_INOVAR())
                return Result<PermissaoAcesso>.FromOk(new PermissaoAcesso() { Apagar = true, Criar = true, Editar = true, SoConsulta = false });

            ConfiguracaoDeAcesso conf;
            if (_perfisAcessos.TryGetValue(GetKey(user.Identity.Perfil, grupo, nomeMenu), out conf))
                return Result<PermissaoAcesso>.FromOk(new PermissaoAcesso() { Criar = conf.PCriar, Editar = conf.PEditar, Apagar = conf.PApagar, SoConsulta = conf.SoLeitura });

            return Result<PermissaoAcesso>.FromError("");
        }

        /// <summary>
        /// Null or blank parts become empty strings, so ("Professor", "Alunos", null) gives
        /// "professor##alunos##".
        /// </summary>
        private static string GetKey(string perfil, string grupo, string nome) => string.Join("##", ToSafeLower(perfil), ToSafeLower(grupo), ToSafeLower(nome));
        private static string ToSafeLower(string s)
        {
            if (string.IsNullOrWhiteSpace(s))
                return string.Empty;
            else
                return s.ToLower();
        }
    }
}
