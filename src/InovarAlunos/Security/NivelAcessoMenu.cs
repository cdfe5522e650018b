/*
 * Menu access levels used by AcessoMenu; Consultar is the default value, 0.
 */
namespace galnevex.API.InovarAlunos.Security
{
    public enum NivelAcessoMenu
    {
        Consultar,
        Editar,
        Apagar
    }
}
