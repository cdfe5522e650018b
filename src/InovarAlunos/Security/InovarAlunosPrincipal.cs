/*
 * Wraps InovarAlunosIdentity in a GenericPrincipal and answers access questions. Pode is the
 * strict test: the identity's active Perfil must equal the description of one of the given
 * profiles, ignoring case, and must also be one of the principal's roles. Contem ignores the
 * active Perfil and only asks whether any given profile's description is among the roles. The E_
 * helpers call Pode with a single profile each, and CheckPerfilValido lets the authentication
 * filter reject a Perfil that the roles do not contain.
 */
using galnevex.API.Extensions;
using galnevex.Services.Extensions;
using InovarMais.Core.Extensions;
using InovarServices.AcessoMenusAlunos;
using System;
using System.Linq;
using System.Security.Principal;

namespace galnevex.API.InovarAlunos.Security
{
    public class InovarAlunosPrincipal: GenericPrincipal
    {
        /// <summary>
        /// The only constructor takes an InovarAlunosIdentity, so this cast holds for any principal
        /// built here.
        /// </summary>
        public new InovarAlunosIdentity Identity => (InovarAlunosIdentity)base.Identity;

        public InovarAlunosPrincipal(InovarAlunosIdentity identity, string[] roles) : base(identity, roles)
        {
        }

        /// <summary>
        /// Example: Pode(Docente, Executivo) with Perfil set to Docente's description is true only
        /// if that description is also a role; with a blank Perfil the result is false at once.
        /// </summary>
        public bool Pode(params Perfis[] perfisPermitidos)
        {
            if (string.IsNullOrWhiteSpace(Identity.Perfil))
            {
                return false;
            }

            // Profiles are compared by their description text, ignoring case, against the single
            // active Perfil.
            var acessosPermitidos = perfisPermitidos.Select(x => x.GetDescription());
            if(!acessosPermitidos.Contains(Identity.Perfil, StringComparer.OrdinalIgnoreCase))
            {
                return false;
            }

            if(!IsInRole(Identity.Perfil))
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Called with no arguments, this returns false.
        /// </summary>
        public bool Contem(params Perfis[] perfisPermitidos)
        {
            var acessosPermitidos = perfisPermitidos.Select(x => x.GetDescription());
            foreach (var acesso in acessosPermitidos)
            {
                if (IsInRole(acesso))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// INOVAR is tried first; both checks go through Pode, so the active Perfil must be one of
        /// these two.
        /// </summary>
        public bool E_Administrador()
        {
            if (E_INOVAR())
            {
                return true;
            }

            return Pode(Perfis.Administrador);
        }

        public bool E_Professor()
        {
            return Pode(Perfis.Docente);
        }

        public bool E_Executivo()
        {
            return Pode(Perfis.Executivo);
        }

        /// <summary>
        /// Tests the Encarregado profile.
        /// </summary>
        public bool E_Aluno()
        {
            return Pode(Perfis.Encarregado);
        }

        public bool E_Servicos()
        {
            return Pode(Perfis.Serviços);
        }

        public bool E_Consulta()
        {
            return Pode(Perfis.Consulta);
        }

        public bool E_OTL()
        {
            return Pode(Perfis.OTL);
        }

        public bool E_AuxiliarPortaria()
        {
            return Pode(Perfis.AuxiliarPortaria);
        }

        public bool E_INOVAR()
        {
            return Pode(Perfis.INOVAR);
        }

        /// <summary>
        /// Unlike E_INOVAR, this is true whenever INOVAR is among the roles, whatever the active
        /// Perfil is.
        /// </summary>
        public bool TEM_INOVAR()
        {
            return Contem(Perfis.INOVAR);
        }

        public bool E_CoordenadorProfissinal()
        {
            return Pode(Perfis.Coordenador_DA);
        }

        public bool E_CoordenadorEscola()
        {
            return Pode(Perfis.Coordenador);
        }

        public bool E_CoordenadorEFA()
        {
            return Pode(Perfis.Coordenador_EFA);
        }
        public bool E_CoordenadorDT()
        {
            return Pode(Perfis.Coordenador_DT);
        }
        public bool E_MarcacaoFaltas()
        {
            return Pode(Perfis.MarcacaoFaltas);
        }

        public bool E_DocenteEducacaoEspecial()
        {
            return Pode(Perfis.Docente_EducacaoEspecial);
        }
        public bool E_ConsultaTurmas()
        {
            return Pode(Perfis.ConsultaTurmas);
        }
        public bool E_Municipio()
        {
            return Pode(Perfis.Municipio);
        }
        public bool E_Matricula()
        {
            return Pode(Perfis.Matricula);
        }

        public bool E_MarcacaoFaltasSalaAula()
        {
            return Pode(Perfis.MarcacaoFaltasSalaAula);
        }

        public bool E_MarcacaoFaltasSalaAulaEntreDatas()
        {
            return Pode(Perfis.MarcacaoFaltasSalaAulaEntreDatas);
        }

        public bool E_Contabilidade()
        {
            return Pode(Perfis.Contabilidade);
        }

        /// <summary>
        /// False whenever INOVAR is among the roles, regardless of the active Perfil.
        /// </summary>
        public bool Pode_AcederDadosSensiveis()
        {
            return !Contem(Perfis.INOVAR);
        }

        /// <summary>
        /// <para>Formata perfis do utilizador de inovaralunos para log na API FE.</para>
        /// <para>Identificador com smallint, username e lista de perfis. Padrão {SmallIntId_Username_(Perfis separados por vírgula)}</para>
        /// </summary>
        public string UtilizadorLogProfissional()
        {
            // Result format: UserId » UserName (comma-joined roles), e.g. "7 » user1 (Docente,
            // Executivo)", then passed through ToLeft(50).
            var roles = this.GetRoles();

            return string.Format(
                    "{0} » {1} ({2})",
                    Identity.UserId,
                    Identity.UserName,
                    string.Join(", ", roles)
                    ).ToLeft(50);
        }

        /// <summary>
        /// A blank Perfil counts as valid because there is no active profile to check; otherwise
        /// the Perfil must be one of the roles.
        /// </summary>
        public bool CheckPerfilValido()
        {
            if (string.IsNullOrWhiteSpace(Identity.Perfil))
            {
                return true;
            }

            return IsInRole(Identity.Perfil);
        }
    }
}
