using System.Security.Principal;

namespace galnevex.API.GalmelioAlunos.Security
{
    /// <summary>
    /// The user of a request as the GalmelioAlunos modules read it; InovarAlunosIdentity is the
    /// identity that the authentication sets.
    /// </summary>
    public interface GalmelioAlunosIdentity : IIdentity
    {
        string UserName { get; }
        string IP { get; }
    }
}
