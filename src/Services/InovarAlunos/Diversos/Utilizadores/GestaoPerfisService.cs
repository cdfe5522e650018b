/*
 * Manages access profiles and their per-menu permissions for the student application. Profile
 * storage is delegated to AcessoMenusViewModel, and permissions are kept as one serialized list
 * under the "ConfigMenuAlunos" key. Reads deserialize the whole list and filter it by profile
 * name. SavePermissoes merges the posted entries into that list, writes it back and then refreshes
 * ConfigureAccessService. Profile creation, profile removal and permission changes are written to
 * the permanent log under one shared code, which GetHistorioAlteracoes reads back, so the constant
 * must stay identical in all four places.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using galnevex.API.Models;
using galnevex.Services.Extensions;
using galnevex.Services.Responses;
using InovarMais.Core.Extensions;
using InovarServices;

namespace galnevex.API.Services.InovarAlunos.Diversos.Utilizadores
{
    public class GestaoPerfisService
    {
        /// <summary>
        /// Builds the list from every profile returned by ConstroiDCPerfis, with the key as Id and
        /// the value as Nome. A profile is marked Oficial only when its name is absent from the
        /// manual-profile list, so a manual profile such as "X" leaves Oficial unset.
        /// </summary>
        public static Result<List<Perfil>> GetPerfis()
        {
            var result = new List<Perfil>();

            var allPerfis = new InovarServices.AcessoMenusAlunos.AcessoMenus().ConstroiDCPerfis();
            var perfisManuais = new InovarServices.AcessoMenusAlunos.AcessoMenusViewModel().GetListaPerfisManuais();

            foreach (var perfil in allPerfis)
            {
                // Manual profiles are matched by name (Value), not by Key.
                if (!perfisManuais.Contains(perfil.Value))
                {
                    result.Add(new Perfil { Id = perfil.Key, Nome = perfil.Value, Oficial = true });
                }
                else
                {
                    result.Add(new Perfil { Id = perfil.Key, Nome = perfil.Value });
                }
            }

            return Result<List<Perfil>>.FromOk(result);
        }

        /// <summary>
        /// Either renames or creates a profile. A non-blank NomeAntigo renames that profile to
        /// Nome; otherwise a new profile named Nome is created. Only creation is written to the
        /// permanent log.
        /// </summary>
        public static Result SavePerfil(PerfilToSaveObj model, string userName)
        {
            // A blank or whitespace-only new name is rejected with an empty error message before
            // anything is changed.
            if (string.IsNullOrWhiteSpace(model.Nome))
            {
                return Result.FromError("");
            }

            if (!string.IsNullOrWhiteSpace(model.NomeAntigo))
            {
                var am = new InovarServices.AcessoMenusAlunos.AcessoMenusViewModel();
                am.AlteraTipoUtilizadorPrograma(model.NomeAntigo, model.Nome);
            }
            else
            {
                var am = new InovarServices.AcessoMenusAlunos.AcessoMenusViewModel();
                am.CriaTipoUtilizadorPrograma(model.Nome);

                string logCodeUser = "DF8ED2BBB5CF495BBFD22005E2C26DC3";
                InovarDal.DataAcessFactorys.LogPermanenteFactory.Save(userName, "Perfil adicionado: " + model.Nome, logCodeUser);
            }

            return Result.FromOk();
        }

        /// <summary>
        /// Deletes a profile by name only when no user is associated with it. The check runs before
        /// the delete, so a profile in use is left untouched. The log entry is written only after
        /// the delete call returns.
        /// </summary>
        public static Result RemovePerfil(string nomePerfil, string userName)
        {
            if (string.IsNullOrWhiteSpace(nomePerfil))
            {
                return Result.FromError("");
            }

            var am = new InovarServices.AcessoMenusAlunos.AcessoMenusViewModel();

            if (am.TemUtilizadoresAssociados(nomePerfil))
            {
                return Result.FromError("Não é possível apagar este perfil devido a ter utilizadores associados.");
            }
            
            am.ApagaTipoUtilizadorPrograma(nomePerfil);

            string logCodeUser = "DF8ED2BBB5CF495BBFD22005E2C26DC3";
            InovarDal.DataAcessFactorys.LogPermanenteFactory.Save(userName, "Perfil removido: " + nomePerfil, logCodeUser);
            return Result.FromOk();
        }

        /// <summary>
        /// Returns every stored permission whose profile matches nomePerfil ignoring case. Unlike
        /// GetPerfilPermissoes, it applies no feature filtering and no grouping of repeated menus.
        /// </summary>
        public static Result<IEnumerable<ConfiguracaoDeAcesso>> GetPerfilPermissoes_(string nomePerfil)
        {
            var dbconfigList = InovarServices.NewModelPersistence.DeSerializeModel<List<InovarServices.AcessoMenusAlunos.ConfiguracaoDeAcesso>>("ConfigMenuAlunos");
            var permissoes = new List<ConfiguracaoDeAcesso>();

            foreach (var accessMenu in dbconfigList.Where(x => string.Equals(x.NomePerfil, nomePerfil, StringComparison.InvariantCultureIgnoreCase)))
            {
                // Area and SubArea come from splitting DescMenuPai at its first hyphen. For
                // example, "Área Administrativa - Alunos" with submenu "Faturação" gives Area
                // "Área Administrativa" and SubArea "Alunos / Faturação" after trimming. Without a
                // hyphen, Area is the whole DescMenuPai and SubArea is the submenu.
                int hyphenIndex = accessMenu.DescMenuPai.IndexOf('-');

                var menuName = accessMenu.DescMenuPai;
                var menuDesc = accessMenu.DescSubMenu;

                if (hyphenIndex >= 0)
                {
                    menuName = accessMenu.DescMenuPai.SafeSubstring(0, hyphenIndex);
                    menuDesc = accessMenu.DescMenuPai.Substring(hyphenIndex + 1) + " / " + accessMenu.DescSubMenu;
                }

                permissoes.Add(new ConfiguracaoDeAcesso
                {
                    DescMenuPai = accessMenu.DescMenuPai,
                    DescSubMenu = accessMenu.DescSubMenu,
                    NomePerfil = accessMenu.NomePerfil,
                    PApagar = accessMenu.PApagar,
                    PCriar = accessMenu.PCriar,
                    PEditar = accessMenu.PEditar,
                    SoLeitura = accessMenu.SoLeitura,
                    Area = menuName.Trim(),
                    SubArea = menuDesc.Trim()
                });
            }

            return Result<IEnumerable<ConfiguracaoDeAcesso>>.FromOk(permissoes.AsEnumerable());
        }

        /// <summary>
        /// Uses the same projection as GetPerfilPermissoes_, but hides menus according to feature
        /// and school settings. It also collapses entries sharing the same parent menu and submenu,
        /// keeping the first of each. Results are sorted by trimmed parent menu name.
        /// </summary>
        public static Result<IEnumerable<ConfiguracaoDeAcesso>> GetPerfilPermissoes(string nomePerfil, int anoLetivo)
        {
            var dbconfigList = InovarServices.NewModelPersistence.DeSerializeModel<List<InovarServices.AcessoMenusAlunos.ConfiguracaoDeAcesso>>("ConfigMenuAlunos");
            var permissoes = new List<ConfiguracaoDeAcesso>();

            bool temCIM = false;

            // Settings are read once before the loop. usaOPSE depends on the school year passed
            // in; the others come from application and school configuration.
            var configManager = new InovarServices.ConfigInovarAlunosManager(InovarMais.Core.Shared.AppItem.Alunos);
            bool usaAtividadesExtra = configManager.UsaAtividadesExtra();
            bool usaCandidaturasV2 = configManager.UsaCandidaturasV2();
            bool eramosUm = configManager.EramosUm();
            bool usaOPSE = galnevex.OPSE.DataService.UsaOPSE(anoLetivo);
            bool escolaContinente = InovarServices.GLOBAL_.EscolaService.VerificaEscolaContinente(1);
            bool usaFatMen = false;

            // The "##" separator keeps parent and submenu distinct inside the grouping key.
            // Grouping compares exact, case-sensitive text, while the profile filter ignores case.
            foreach (var group in dbconfigList.Where(x => string.Equals(x.NomePerfil, nomePerfil, StringComparison.InvariantCultureIgnoreCase)).GroupBy(x => x.DescMenuPai + "##" + x.DescSubMenu).OrderBy(x => x.First().DescMenuPai.Trim()))
            {
                var accessMenu = group.First();

                // Each check below skips one specific parent/submenu combination depending on a
                // setting. Entries that pass every check are projected as in GetPerfilPermissoes_.
                if (!usaOPSE && accessMenu.DescSubMenu == "OPSE")
                {
                    continue;
                }

                if (temCIM == false && accessMenu.DescSubMenu == "MyCascais")
                {
                    continue;
                }

                if (!usaAtividadesExtra && accessMenu.DescMenuPai == "Área Administrativa - Atividades")
                {
                    continue;
                }

                if (!usaCandidaturasV2 && accessMenu.DescMenuPai == "Área Administrativa - Candidaturas" && accessMenu.DescSubMenu == "Pré-inscrições")
                {
                    continue;
                }

                if (!usaAtividadesExtra && (accessMenu.DescMenuPai == "Área Docente" && accessMenu.DescSubMenu == "Atividades Extra"
                    || accessMenu.DescMenuPai == "Área Administrativa" && accessMenu.DescSubMenu == "Atividades Extra"))
                {
                    continue;
                }

                // Unlike the other settings checks, this one hides the menu when its setting is
                // true.
                if (escolaContinente && accessMenu.DescMenuPai == "Gestão" && accessMenu.DescSubMenu == "Documentos")
                {
                    continue;
                }

                if (!eramosUm && accessMenu.DescMenuPai == "Área Gestão" && accessMenu.DescSubMenu == "Circulares")
                {
                    continue;
                }

                // Besides the two exact "Faturação" entries, any parent menu whose name contains
                // "Área Financeira" is matched here.
                if (!usaFatMen && ((accessMenu.DescMenuPai == "Área Administrativa - Alunos" && accessMenu.DescSubMenu == "Faturação") || (accessMenu.DescMenuPai == "Área Administrativa - Diversos" && accessMenu.DescSubMenu == "Faturação") || accessMenu.DescMenuPai.Contains("Área Financeira")))
                {
                    continue;
                }

                int hyphenIndex = accessMenu.DescMenuPai.IndexOf('-');

                var menuName = accessMenu.DescMenuPai;
                var menuDesc = accessMenu.DescSubMenu;

                if (hyphenIndex >= 0)
                {
                    menuName = accessMenu.DescMenuPai.SafeSubstring(0, hyphenIndex);
                    menuDesc = accessMenu.DescMenuPai.Substring(hyphenIndex + 1) + " / " + accessMenu.DescSubMenu;
                }

                permissoes.Add(new ConfiguracaoDeAcesso
                {
                    DescMenuPai = accessMenu.DescMenuPai,
                    DescSubMenu = accessMenu.DescSubMenu,
                    NomePerfil = accessMenu.NomePerfil,
                    PApagar = accessMenu.PApagar,
                    PCriar = accessMenu.PCriar,
                    PEditar = accessMenu.PEditar,
                    SoLeitura = accessMenu.SoLeitura,
                    Area = menuName.Trim(),
                    SubArea = menuDesc.Trim()
                });
            }

            return Result<IEnumerable<ConfiguracaoDeAcesso>>.FromOk(permissoes.AsEnumerable());
        }

        /// <summary>
        /// Saves the posted permissions by merging them into the full stored list, so a request can
        /// carry one profile's entries without losing the rest. Null or empty input returns an
        /// error with an empty message and writes nothing.
        /// </summary>
        public static Result SavePermissoes(List<ConfiguracaoDeAcesso> permissoes, string userName)
        {
            if (permissoes == null || !permissoes.Any())
            {
                return Result.FromError("");
            }

            var listaPermissoesSave = new List<InovarServices.AcessoMenusAlunos.ConfiguracaoDeAcesso>();
            var listaLog = new List<string>();

            var permissoesExistentes = InovarServices.NewModelPersistence.DeSerializeModel<List<InovarServices.AcessoMenusAlunos.ConfiguracaoDeAcesso>>("ConfigMenuAlunos");

            foreach (var permissao in permissoes)
            {
                // The stored entry is looked up before the new one is built, so the log can show
                // both the old and new flag values.
                var permissaoGravada = FindPermissao(permissoesExistentes, permissao.NomePerfil, permissao.DescMenuPai, permissao.DescSubMenu);
                string diff = BuildDiff(permissaoGravada, permissao);

                if (!string.IsNullOrWhiteSpace(diff))
                {
                    listaLog.Add(diff);
                }

                // Every posted entry is added whether or not anything changed, so it takes the
                // place of its stored counterpart in the merged list.
                listaPermissoesSave.Add(new InovarServices.AcessoMenusAlunos.ConfiguracaoDeAcesso(permissao.DescSubMenu, permissao.DescMenuPai, permissao.NomePerfil,
                                                                                                  permissao.PCriar, permissao.PEditar, permissao.PApagar, permissao.SoLeitura));
            }

            // The stored entries that were not posted (other profiles' menus) are kept.
            listaPermissoesSave.AddRange(permissoesExistentes.Where(x => FindPermissao(listaPermissoesSave, x.NomePerfil, x.DescMenuPai, x.DescSubMenu) == null));

            // All changed lines are joined into a single log entry separated by newlines. When no
            // flag changed, nothing is logged, but the list is still saved and refreshed.
            if (listaLog.Any())
            {
                string logCodeUser = "DF8ED2BBB5CF495BBFD22005E2C26DC3";
                InovarDal.DataAcessFactorys.LogPermanenteFactory.Save(userName, string.Join(Environment.NewLine, listaLog), logCodeUser);
            }

            // The merged list is persisted first, then the same list is passed to
            // ConfigureAccessService.Refresh.
            InovarServices.NewModelPersistence.SerializeModel(listaPermissoesSave, "ConfigMenuAlunos");
            ConfigureAccessService.Refresh(listaPermissoesSave);

            return Result.FromOk();
        }

        /// <summary>
        /// Returns the permanent-log entries written under the profile log code, newest first. Each
        /// is formatted as "date - user", a newline, the logged text and two newlines. With no
        /// entries it returns an empty list.
        /// </summary>
        public static Result<List<string>> GetHistorioAlteracoes()
        {
            var listaLog = new List<string>();

            var dbLog = InovarDal.DataAcessFactorys.LogPermanenteFactory.GetAll("DF8ED2BBB5CF495BBFD22005E2C26DC3").OrderByDescending(x => x.CreatedOn).ToList();

            if (!dbLog.Any())
            {
                return Result<List<string>>.FromOk(listaLog);
            }

            listaLog.AddRange(dbLog.Select(x => x.CreatedOn.To_ddmmyyyyhhmmss("") + " - " + x.CreatedBy + Environment.NewLine + x.LogValue + Environment.NewLine + Environment.NewLine));

            return Result<List<string>>.FromOk(listaLog);
        }

        // Helpers

        private static InovarServices.AcessoMenusAlunos.ConfiguracaoDeAcesso FindPermissao(List<InovarServices.AcessoMenusAlunos.ConfiguracaoDeAcesso> existentes, string perfil, string menuPai, string menuDesc)
        {
            // Profile name and parent menu are compared ordinally ignoring case, but the submenu
            // must match exactly. Entries that differ only in submenu casing therefore count as
            // different. List.Find returns null when nothing matches.
            return existentes.Find(x => string.Equals(x.NomePerfil, perfil, StringComparison.OrdinalIgnoreCase)
                                     && string.Equals(x.DescMenuPai, menuPai, StringComparison.OrdinalIgnoreCase)
                                     && string.Equals(x.DescSubMenu, menuDesc));
        }

        /// <summary>
        /// Adapts a posted permission to the flag-based overload.
        /// </summary>
        private static string BuildDiff(InovarServices.AcessoMenusAlunos.ConfiguracaoDeAcesso gravado, ConfiguracaoDeAcesso novo)
        {
            return BuildDiff(gravado, novo.PCriar, novo.PEditar, novo.PApagar, novo.SoLeitura);
        }

        /// <summary>
        /// Compares the four permission flags of the stored entry with the new values. It returns
        /// one line such as "Perfil: Menu - Sub: Pode criar: A » B;Só leitura: C » D", listing only
        /// the differing flags joined by semicolons. When all four match it returns an empty
        /// string, which SavePermissoes treats as no change.
        /// </summary>
        private static string BuildDiff(InovarServices.AcessoMenusAlunos.ConfiguracaoDeAcesso gravado, bool pCriar, bool pEditar, bool pApagar, bool soLeitura)
        {
            var diffs = new List<string>();

            if (gravado.PCriar != pCriar)
            {
                diffs.Add("Pode criar: " + gravado.PCriar.ToHumanString() + " » " + pCriar.ToHumanString());
            }

            if (gravado.PEditar != pEditar)
            {
                diffs.Add("Pode editar: " + gravado.PEditar.ToHumanString() + " » " + pEditar.ToHumanString());
            }

            if (gravado.PApagar != pApagar)
            {
                diffs.Add("Pode apagar: " + gravado.PApagar.ToHumanString() + " » " + pApagar.ToHumanString());
            }

            if (gravado.SoLeitura != soLeitura)
            {
                diffs.Add("Só leitura: " + gravado.SoLeitura.ToHumanString() + " » " + soLeitura.ToHumanString());
            }

            if (diffs.Any())
            {
                // The header uses the stored entry's profile and menu names, not the posted ones.
                return gravado.NomePerfil
                       + ": " + gravado.DescMenuPai + " - " + gravado.DescSubMenu + ": " + string.Join(";", diffs);
            }

            return "";
        }
    }
}
