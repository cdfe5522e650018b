/*
 * Names four teaching modalities, held as the enum values 0 to 3 in declared order.
 */
namespace InovarServices
{
    public enum ModalidadeDeEnsino
    {
        Basico,
        Profissional,
        Vocacional,
        EFA
    }
}
