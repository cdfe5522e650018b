/*
 * Values are implicit, so Classica is 0 and PeriodosClassicos is 3, and reordering changes them.
 */
namespace galnevex.API.Models
{
    public enum TipoOrganizacao
    {
        Classica,
        Semestre,
        Trimestre,
        PeriodosClassicos
    }
}
