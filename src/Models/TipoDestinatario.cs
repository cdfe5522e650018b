/*
 * Explicit values 0 to 2 keep each member's number fixed if members are reordered.
 */
namespace galnevex.API.Models
{
    public enum TipoDestinatario
    {
        Aluno=0,
        EE=1,
        Outro=2
    }
}
