namespace Relatorios.Alunos.EB209_RTP_PEI_PIT
{
    /// <summary>The documents of the inclusive-education measures: technical-pedagogical report, individual education programme, individual transition plan.</summary>
    public enum Relatorio
    {
        RTP = 1,
        PEI = 2,
        PIT = 3
    }
}
