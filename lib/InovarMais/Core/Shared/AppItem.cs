namespace InovarMais.Core.Shared
{
    /// <summary>
    /// The applications that data belongs to: the product (0), the professional courses (1), the
    /// regular teaching kept by national student id (2), and the others. Names that stand for the
    /// same application share its number.
    /// </summary>
    public enum AppItem
    {
        Inovar = 0,
        PROF = 1,
        Profissional = PROF,
        AppProfissional = PROF,
        PROFISSIONAL = PROF,
        ENSINO_PROFISSIONAL = PROF,
        IdentUnicoNacional = 2,
        Regular = IdentUnicoNacional,
        IDENSINO = IdentUnicoNacional,
        Alunos = 3,
        DOCENTE = 4,
        Estudantes = 5,
        PAA = 6,
        boEscola = 7
    }
}
