namespace InovarServices.AcessoMenusAlunos
{
    /// <summary>
    /// The user profiles; a profile's description is the name of its membership role.
    /// </summary>
    public enum Perfis
    {
        Administrador,
        Docente,
        Executivo,
        Encarregado,
        Serviços,
        Consulta,
        OTL,
        AuxiliarPortaria,
        INOVAR,
        Coordenador_DA,
        Coordenador,
        Coordenador_EFA,
        Coordenador_DT,
        MarcacaoFaltas,
        Docente_EducacaoEspecial,
        ConsultaTurmas,
        Municipio,
        Matricula,
        MarcacaoFaltasSalaAula,
        MarcacaoFaltasSalaAulaEntreDatas,
        Contabilidade
    }
}
