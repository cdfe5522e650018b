/*
 * Four independent boolean access flags, none of them derived from another.
 */
namespace galnevex.API.Models
{
    public class PermissaoAcesso
    {
        public bool Criar { get; set; }
        public bool Editar { get; set; }
        public bool Apagar { get; set; }
        public bool SoConsulta { get; set; }
    }
}
