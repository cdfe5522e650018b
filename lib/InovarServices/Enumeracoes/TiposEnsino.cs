/*
 * Three kinds of teaching, with default values 0, 1 and 2 in order.
 */
namespace InovarServices.Enumeracoes
{
    public enum TiposEnsino
    {
        Basico,
        Profissional,
        Particular
    }
}
