/*
 * Holds the caller's details for one API request; it implements IIdentity with an empty
 * AuthenticationType and settable fields that InovarAlunosIdentityManager fills from a stored
 * session row.
 */
using System.Security.Principal;

namespace galnevex.API.InovarAlunos.Security
{
    public class InovarAlunosIdentity : IIdentity, GalmelioAlunos.Security.GalmelioAlunosIdentity
    {
        public string AuthenticationType => "";

        public bool IsAuthenticated { get; set; }

        public string Name { get; set; }

        public string UserName { get; set; }

        public string IP { get; set; }

        public int UserId { get; set; }

        public string Perfil { get; set; }

        public string Scope { get; set; }
        public int SessionId { get; set; }
        public int IDProfessorInicioSessao { get; set; }
    }
}
