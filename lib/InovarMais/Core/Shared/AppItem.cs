namespace InovarMais.Core.Shared
{
    /// <summary>The applications (and teaching kinds) that data belongs to.</summary>
    public enum AppItem
    {
        Inovar = 1,
        Alunos = 2,
        IdentUnicoNacional = 3,
        Regular = 4,
        Profissional = 5,
        AppProfissional = 6,
        PROF = 7,
        PROFISSIONAL = 8,
        ENSINO_PROFISSIONAL = 9,
        DOCENTE = 10,
        Estudantes = 11,
        IDENSINO = 12,
        PAA = 13,
        boEscola = 14
    }
}
