-- SQLite schema: only the tables and columns that the code reads or writes.

-- Identity: API keys, API sessions (written by the login of another program), Blazor hand-overs.
CREATE TABLE ApiKey (
    Id INTEGER PRIMARY KEY,
    Key TEXT NOT NULL
);

CREATE TABLE ApiUserSession (
    Id INTEGER PRIMARY KEY AUTOINCREMENT,
    SessionId TEXT,
    UserId INTEGER NOT NULL DEFAULT 0,
    UserName TEXT,
    IP TEXT,
    Scope TEXT,
    Token TEXT,
    RefreshToken TEXT,
    ExpiresAt DATETIME NOT NULL,
    Start DATETIME NOT NULL,
    Roles TEXT
);

CREATE TABLE BlazorRequest (
    Id INTEGER PRIMARY KEY AUTOINCREMENT,
    ApiSessionId INTEGER NOT NULL,
    JsonPayload TEXT,
    Token TEXT
);

-- School
CREATE TABLE Configuracao (
    Fk_Escola INTEGER PRIMARY KEY,
    UrlManuais TEXT,
    SumariosPorHoraInicioFim INTEGER NOT NULL DEFAULT 0,
    AnoCurricular123 INTEGER NOT NULL DEFAULT 0,
    OrdenarPautasAlfabeticamente INTEGER NOT NULL DEFAULT 0,
    OrdemPautasAlfabetica INTEGER NOT NULL DEFAULT 0,
    NumeroNaPautaProcesso INTEGER NOT NULL DEFAULT 0,
    VeSeAlunoJaTemSumario INTEGER NOT NULL DEFAULT 1,
    PDAsPriCicloPorDisciplina INTEGER NOT NULL DEFAULT 0
);

CREATE TABLE Professor (
    Pk_Professor INTEGER PRIMARY KEY AUTOINCREMENT,
    Fk_Utilizador INTEGER,
    Nome TEXT,
    Email TEXT,
    NumeroContribuinte TEXT,
    NumID TEXT
);

CREATE TABLE Utilizador (
    Id INTEGER PRIMARY KEY,
    UserName TEXT,
    Nome TEXT
);

CREATE TABLE Turma (
    Pk_Turma INTEGER PRIMARY KEY AUTOINCREMENT,
    Fk_Escola INTEGER,
    NomeTurma TEXT,
    AnoLectivo INTEGER,
    FK_Ano INTEGER NOT NULL DEFAULT 0,
    AnoEscolar TEXT,
    NomeAnoEscolarFinal TEXT,
    FK_Curso INTEGER NOT NULL DEFAULT 0,
    Curso TEXT,
    FK_DirectorTurma INTEGER NOT NULL DEFAULT 0,
    FK_SubDirectorTurma INTEGER NOT NULL DEFAULT 0,
    FK_Gestor INTEGER NOT NULL DEFAULT 0,
    FK_NivelEnsino INTEGER NOT NULL DEFAULT 0,
    FK_EscolaAgrupamento INTEGER NOT NULL DEFAULT 0,
    FK_ProfessorSecretario INTEGER NOT NULL DEFAULT 0,
    DiaSemanaAtende_DT INTEGER NOT NULL DEFAULT 0,
    HoraInicioAtendimentoDT TEXT,
    HoraTermoAtendimentoDT TEXT,
    IDQuestionarioCaracterizacao TEXT,
    MigrouTurmaNovoAno INTEGER NOT NULL DEFAULT 0,
    ModalidadeEnsino INTEGER NOT NULL DEFAULT 0,
    AppItem INTEGER NOT NULL DEFAULT 2,
    ObservacaoP1 TEXT,
    ObservacaoP2 TEXT,
    ObservacaoP3 TEXT
);

-- A class's settings kept apart, one JSON value per kind (Tipo = the setting's class name).
CREATE TABLE DadosExtraTurma (
    IdTurma INTEGER NOT NULL,
    Tipo TEXT NOT NULL,
    Json TEXT NOT NULL,
    PRIMARY KEY (IdTurma, Tipo)
);

-- A class's observations per assessment moment (classes assessed by semesters).
CREATE TABLE ObsTurmaMomento (
    Id INTEGER PRIMARY KEY AUTOINCREMENT,
    IdTurma INTEGER NOT NULL,
    IdMomento INTEGER NOT NULL,
    Observacao TEXT,
    User TEXT
);

-- A class's weekly timetable (DiaSemana: 0 = Sunday).
CREATE TABLE HorarioTurma (
    Id INTEGER PRIMARY KEY AUTOINCREMENT,
    IdTurma INTEGER NOT NULL,
    Fk_OfertaTurno INTEGER,
    Sala TEXT,
    DiaSemana INTEGER NOT NULL,
    Tempo INTEGER NOT NULL,
    HoraInicio TEXT NOT NULL,
    HoraTermo TEXT NOT NULL
);

-- A school year's first and last day, per school and application.
CREATE TABLE AnoLectivo (
    Pk_AnoLectivo INTEGER PRIMARY KEY AUTOINCREMENT,
    Ano INTEGER NOT NULL,
    Fk_Escola INTEGER,
    App INTEGER NOT NULL,
    AnoLectivoX TEXT,
    Activo INTEGER NOT NULL DEFAULT 0,
    Inicio DATETIME NOT NULL,
    Termo DATETIME NOT NULL
);

-- Holidays and breaks: days of a school year without lessons.
CREATE TABLE DiaNaoLectivo (
    AnoLetivo INTEGER NOT NULL,
    Data DATETIME NOT NULL
);

-- The ways a school year is divided (terms, semesters…) and their periods.
CREATE TABLE Organizacao (
    Id INTEGER PRIMARY KEY AUTOINCREMENT,
    AnoLetivo INTEGER NOT NULL,
    Designacao TEXT,
    PDAPorAno INTEGER NOT NULL DEFAULT 0,
    Base INTEGER NOT NULL DEFAULT 0,
    Tipo INTEGER NOT NULL DEFAULT 0,
    Disponivel INTEGER NOT NULL DEFAULT 1
);

CREATE TABLE OrganizacaoPeriodo (
    Id INTEGER PRIMARY KEY AUTOINCREMENT,
    IdOrganizacao INTEGER NOT NULL,
    IdOrganizacaoPeriodoBase INTEGER NOT NULL DEFAULT 0,
    Designacao TEXT,
    DesignacaoCurta TEXT,
    DesignacaoExtensaIntercalarCurta TEXT,
    Inicio DATETIME NOT NULL,
    Fim DATETIME NOT NULL,
    Ativo INTEGER NOT NULL DEFAULT 1,
    Intercalar INTEGER NOT NULL DEFAULT 0,
    PeriodoClassico INTEGER NOT NULL DEFAULT 0
);

CREATE TABLE AtividadeExtraPercursoPeriodo (
    Id INTEGER PRIMARY KEY AUTOINCREMENT,
    IdPeriodo INTEGER NOT NULL,
    MinAtividades INTEGER NOT NULL,
    MaxAtividades INTEGER NOT NULL
);

CREATE TABLE Escola (
    Pk_Escola INTEGER PRIMARY KEY,
    NomeImpressao TEXT,
    Logo BLOB,
    CodigoMISI INTEGER,
    CalculaContagemPelasHoras INTEGER NOT NULL DEFAULT 0,
    Acores INTEGER NOT NULL DEFAULT 0,
    Madeira INTEGER NOT NULL DEFAULT 0,
    CodigoEscola TEXT,
    Fk_TipoContratoME INTEGER,
    Email TEXT,
    Fax TEXT,
    Telefone TEXT,
    Morada TEXT,
    LogoME BLOB,
    ImagemCabecalhoOficio BLOB,
    ImagemRodapeOficio BLOB,
    NIF TEXT
);

-- Minutes of a lesson time per school year (below 1: hours).
CREATE TABLE MinutosTempoLectivo (
    CodigoEscola TEXT NOT NULL,
    AnoLetivo INTEGER NOT NULL,
    Valor REAL NOT NULL
);

-- Rooms and their bookings (HoraInicio/HoraTermo as HH:mm).
CREATE TABLE Sala (
    Pk_Sala INTEGER PRIMARY KEY AUTOINCREMENT,
    Abreviatura TEXT NOT NULL,
    Activa INTEGER NOT NULL DEFAULT 1
);

CREATE TABLE ReservaSala (
    Id INTEGER PRIMARY KEY AUTOINCREMENT,
    Fk_Sala INTEGER NOT NULL,
    Data DATETIME NOT NULL,
    HoraInicio TEXT NOT NULL,
    HoraTermo TEXT NOT NULL
);

-- Districts, municipalities, parishes and postcodes.
CREATE TABLE Distritos_Misi (
    Pk_DistritosMISI INTEGER PRIMARY KEY,
    CodDist TEXT NOT NULL,
    Distrito TEXT NOT NULL
);

CREATE TABLE Concelhos_Misi (
    Pk_ConcelhosMISI INTEGER PRIMARY KEY,
    CodConc TEXT NOT NULL,
    Concelho TEXT NOT NULL
);

CREATE TABLE Freguesias_Misi (
    Pk_FreguesiasMISI INTEGER PRIMARY KEY,
    CodFreg TEXT NOT NULL,
    Freguesia TEXT NOT NULL,
    Observacoes TEXT
);

CREATE TABLE CodigoPostal (
    Id INTEGER PRIMARY KEY AUTOINCREMENT,
    CodPostal4 TEXT NOT NULL,
    CodPostal3 TEXT,
    Localidade TEXT
);

-- Lesson-time grids of a year, and the times given to school levels and classes.
CREATE TABLE Grelha (
    Id INTEGER PRIMARY KEY AUTOINCREMENT,
    AnoLectivo INTEGER NOT NULL,
    Grelha TEXT NOT NULL,
    AutomatismoActivado INTEGER NOT NULL DEFAULT 0,
    MinutosPorTempo INTEGER NOT NULL DEFAULT 50
);

CREATE TABLE GrelhaTempo (
    Id INTEGER PRIMARY KEY AUTOINCREMENT,
    IdGrelha INTEGER NOT NULL,
    Tempo INTEGER NOT NULL,
    HoraInicio TEXT NOT NULL,
    HoraTermo TEXT NOT NULL
);

CREATE TABLE EscolaAgrupamentoNivelEnsino (
    Pk_EscolaAgrupamentoNivelEnsino INTEGER PRIMARY KEY AUTOINCREMENT,
    Fk_EscolaAgrupamento INTEGER NOT NULL,
    Fk_NivelEnsino INTEGER NOT NULL
);

CREATE TABLE AnoLectivoTempoLectivo (
    PK_AnoLectivoTempoLectivo INTEGER PRIMARY KEY AUTOINCREMENT,
    FK_AnoLectivo INTEGER NOT NULL,
    Tempo INTEGER NOT NULL,
    HoraInicio TEXT NOT NULL,
    HoraTermo TEXT NOT NULL,
    FK_EscolaAgrupamentoNivelEnsino INTEGER NOT NULL
);

CREATE TABLE TempoLectivoTurma (
    IdTempoLectivoTurma INTEGER PRIMARY KEY AUTOINCREMENT,
    IdAnoLetivo INTEGER NOT NULL,
    IdTurma INTEGER NOT NULL,
    Tempo INTEGER NOT NULL,
    HoraInicio TEXT NOT NULL,
    HoraTermo TEXT NOT NULL
);

-- Disciplines, their modules, the classes' offers of them per shift, and the lessons given
-- (summaries, counted in lesson times and minutes).
CREATE TABLE Disciplina (
    Pk_Disciplina INTEGER PRIMARY KEY AUTOINCREMENT,
    NomeExtenso TEXT NOT NULL,
    NomeReduzido TEXT,
    SemAvaliacao INTEGER NOT NULL DEFAULT 0
);

-- A class's offer of a discipline and into how many shifts it is split.
CREATE TABLE OfertaCurricular (
    Pk_OfertaCurricular INTEGER PRIMARY KEY AUTOINCREMENT,
    IdTurma INTEGER NOT NULL,
    IdDisciplina INTEGER NOT NULL,
    NumeroTurnos INTEGER NOT NULL DEFAULT 1
);

CREATE TABLE MatrizModulo (
    Id INTEGER PRIMARY KEY AUTOINCREMENT,
    IdDisciplina INTEGER NOT NULL,
    Ordem INTEGER NOT NULL,
    Codigo TEXT,
    Modulo TEXT,
    TemposCurriculares REAL NOT NULL DEFAULT 0
);

CREATE TABLE OfertaTurno (
    Id INTEGER PRIMARY KEY AUTOINCREMENT,
    IdTurma INTEGER NOT NULL,
    AnoLetivo INTEGER NOT NULL,
    IdDisciplina INTEGER NOT NULL,
    IdGrupoOpcaoDisciplinar INTEGER NOT NULL DEFAULT 0,
    Turno INTEGER NOT NULL DEFAULT 1,
    IdOfertaCurricular INTEGER NOT NULL DEFAULT 0,
    MostraNaImpressao INTEGER NOT NULL DEFAULT 1
);

CREATE TABLE OfertaTurnoProfessor (
    IdOfertaTurno INTEGER NOT NULL,
    IdProfessor INTEGER NOT NULL
);

CREATE TABLE ModuloNaoLecionado (
    IdProfessor INTEGER NOT NULL,
    IdOfertaTurno INTEGER NOT NULL,
    IdMatrizModulo INTEGER NOT NULL
);

CREATE TABLE Sumario (
    Id INTEGER PRIMARY KEY AUTOINCREMENT,
    Tipo INTEGER NOT NULL DEFAULT 1,
    App INTEGER NOT NULL DEFAULT 2,
    Descricao TEXT,
    IdOfertaTurno INTEGER NOT NULL,
    IdMatrizModulo INTEGER,
    IdProfessor INTEGER,
    Data DATETIME NOT NULL,
    Tempos REAL NOT NULL DEFAULT 1,
    Minutos REAL
);

-- Settings of an application, by name.
CREATE TABLE ConfiguracaoAplicacao (
    App INTEGER NOT NULL,
    Nome TEXT NOT NULL,
    Valor TEXT,
    PRIMARY KEY (App, Nome)
);

-- A class's documents and their files.
CREATE TABLE DocumentoTurma (
    PK_DocumentoTurma INTEGER PRIMARY KEY AUTOINCREMENT,
    IdTurma INTEGER NOT NULL,
    App INTEGER NOT NULL,
    Data DATETIME NOT NULL,
    Entidade TEXT,
    Assunto TEXT,
    NomeFicheiro TEXT,
    Ficheiro BLOB,
    Publicar INTEGER NOT NULL DEFAULT 0,
    PublicarAte DATETIME,
    Utilizador TEXT
);

-- Minutes of teaching-team meetings and of meetings with guardians, their agendas and files
-- (AnexoActa.Tipo: EquipaPedagogica or ReuniaoEE).
CREATE TABLE EquipaPedagogicaActa (
    Pk_EquipaPedagogicaActas INTEGER PRIMARY KEY AUTOINCREMENT,
    IdTurma INTEGER NOT NULL,
    Data DATETIME NOT NULL,
    Hora TEXT,
    FK_Sala INTEGER NOT NULL DEFAULT 0,
    NumeroAta INTEGER NOT NULL DEFAULT 0,
    TextoActa TEXT,
    ActaBloqueada INTEGER NOT NULL DEFAULT 0
);

CREATE TABLE EquipaPedagogicaActaTurma (
    IdActa INTEGER NOT NULL,
    IdTurma INTEGER NOT NULL
);

CREATE TABLE EquipaPedagogicaActaOrdemTrabalho (
    idTrabalho INTEGER PRIMARY KEY AUTOINCREMENT,
    IdActa INTEGER NOT NULL,
    TextoTrabalho TEXT
);

CREATE TABLE ReuniaoEncarregadoEducacao (
    PK_ReuniaoEncarregadoDeEducacao INTEGER PRIMARY KEY AUTOINCREMENT,
    IdTurma INTEGER NOT NULL,
    App INTEGER NOT NULL,
    Data DATETIME NOT NULL,
    Encerrada INTEGER NOT NULL DEFAULT 0,
    FK_Sala INTEGER NOT NULL DEFAULT 0,
    NumAta INTEGER NOT NULL DEFAULT 0,
    TextoAta TEXT
);

CREATE TABLE ReuniaoEncarregadoEducacaoOrdemTrabalho (
    Pk_ReuniaoEncarregadoEducacaoOrdemTrabalho INTEGER PRIMARY KEY AUTOINCREMENT,
    FK_ReuniaoEncarregadoEducacao INTEGER NOT NULL,
    OrdemTrabalho TEXT
);

CREATE TABLE AnexoActa (
    IDFile INTEGER PRIMARY KEY AUTOINCREMENT,
    Tipo TEXT NOT NULL,
    IdActa INTEGER NOT NULL,
    IDLigacaoFilea INTEGER NOT NULL DEFAULT 0,
    File BLOB,
    FileNAme TEXT,
    Num INTEGER NOT NULL DEFAULT 0,
    Descricao TEXT
);

-- Students, their enrolment in a class, and their lines per curricular offer (with the shift).
CREATE TABLE Aluno (
    Pk_Aluno INTEGER PRIMARY KEY AUTOINCREMENT,
    Nome TEXT NOT NULL,
    Processo INTEGER NOT NULL DEFAULT 0,
    NIF TEXT,
    DataNascimento DATETIME,
    Email TEXT,
    EmailEE TEXT,
    NomePai TEXT,
    NomeMae TEXT,
    Foto BLOB,
    Residencia TEXT,
    Id_Codigo_Postal INTEGER NOT NULL DEFAULT 0,
    MoradaPai TEXT,
    CP4Pai TEXT,
    CP3Pai TEXT,
    CPLocalidadePai TEXT,
    MoradaMae TEXT,
    CP4Mae TEXT,
    CP3Mae TEXT,
    CPLocalidadeMae TEXT,
    Sexo TEXT
);

CREATE TABLE EncarregadoEducacao (
    Id INTEGER PRIMARY KEY AUTOINCREMENT,
    Nome TEXT,
    NIF TEXT,
    Email TEXT,
    Tipo INTEGER NOT NULL DEFAULT 0,
    Residencia TEXT,
    Fk_CodigoPostal INTEGER NOT NULL DEFAULT 0
);

CREATE TABLE Matricula (
    Pk_Matricula INTEGER PRIMARY KEY AUTOINCREMENT,
    FK_Aluno INTEGER NOT NULL,
    FK_Turma INTEGER NOT NULL,
    NumeroOrdemTurma INTEGER NOT NULL DEFAULT 0,
    DataMatricula DATETIME,
    DataAnulacao DATETIME,
    Retencoes INTEGER NOT NULL DEFAULT 0,
    NEE INTEGER NOT NULL DEFAULT 0,
    CEI INTEGER NOT NULL DEFAULT 0,
    PIEF INTEGER NOT NULL DEFAULT 0,
    CurriculoAlternativo INTEGER NOT NULL DEFAULT 0,
    FK_EncarregadoEducacao INTEGER NOT NULL DEFAULT 0
);

CREATE TABLE LinhaMatricula (
    Pk_LinhaMatricula INTEGER PRIMARY KEY AUTOINCREMENT,
    FK_Matricula INTEGER NOT NULL,
    FK_OfertaCurricular INTEGER NOT NULL,
    FK_OfertaTurno INTEGER,
    FK_Situacao INTEGER NOT NULL DEFAULT 1,
    DataSituacao DATETIME
);

-- Absences: one row per lesson time and kind (regular), or one row of flags per lesson time
-- (professional courses).
CREATE TABLE TipoFalta (
    Id INTEGER PRIMARY KEY,
    Descricao TEXT,
    PodeMarcarComOutras INTEGER NOT NULL DEFAULT 0
);

CREATE TABLE FaltaAluno (
    Id INTEGER PRIMARY KEY AUTOINCREMENT,
    Id_LinhaMatricula INTEGER NOT NULL,
    Id_MatrizModuloVocacional INTEGER NOT NULL DEFAULT 0,
    Data DATETIME NOT NULL,
    HoraInicio TEXT NOT NULL,
    HoraTermo TEXT,
    Id_TipoFalta INTEGER NOT NULL,
    Utilizador TEXT
);

CREATE TABLE LinhaMatriculaFalta (
    PK_LinhaMatriculaFalta INTEGER PRIMARY KEY AUTOINCREMENT,
    FK_LinhaMatricula INTEGER NOT NULL,
    Data DATETIME NOT NULL,
    FK_AnoLectivoTempoLectivo INTEGER,
    HoraInicio TEXT,
    HoraTermo TEXT,
    Falta_Injustificada INTEGER NOT NULL DEFAULT 0,
    Falta_Justificada INTEGER NOT NULL DEFAULT 0,
    Falta_Material INTEGER NOT NULL DEFAULT 0,
    Falta_Disciplinar INTEGER NOT NULL DEFAULT 0,
    Falta_Pontualidade INTEGER NOT NULL DEFAULT 0,
    Origem TEXT,
    Log TEXT
);

CREATE TABLE Curso (
    Pk_Curso INTEGER PRIMARY KEY AUTOINCREMENT,
    FK_DirectorCurso INTEGER NOT NULL DEFAULT 0
);

-- Planned lessons: per shift offer and term, per class (days with lessons) and term, and per
-- semester moment (IdOfertaTurno 0: the whole class).
CREATE TABLE PrevistaDisciplina (
    IdOfertaTurno INTEGER PRIMARY KEY,
    numPrevistas1P INTEGER NOT NULL DEFAULT 0,
    numPrevistas2P INTEGER NOT NULL DEFAULT 0,
    numPrevistas3P INTEGER NOT NULL DEFAULT 0,
    numIntercalares1P INTEGER NOT NULL DEFAULT 0,
    numIntercalares2P INTEGER NOT NULL DEFAULT 0,
    numIntercalares3P INTEGER NOT NULL DEFAULT 0,
    bloqPrevistas1P INTEGER NOT NULL DEFAULT 0,
    bloqPrevistas2P INTEGER NOT NULL DEFAULT 0,
    bloqPrevistas3P INTEGER NOT NULL DEFAULT 0,
    bloqIntercalares1P INTEGER NOT NULL DEFAULT 0,
    bloqIntercalares2P INTEGER NOT NULL DEFAULT 0,
    bloqIntercalares3P INTEGER NOT NULL DEFAULT 0,
    Utilizador TEXT
);

CREATE TABLE PrevistaGlobal (
    IdTurma INTEGER PRIMARY KEY,
    numPrevistas1P INTEGER NOT NULL DEFAULT 0,
    numPrevistas2P INTEGER NOT NULL DEFAULT 0,
    numPrevistas3P INTEGER NOT NULL DEFAULT 0,
    numIntercalares1P INTEGER NOT NULL DEFAULT 0,
    numIntercalares2P INTEGER NOT NULL DEFAULT 0,
    numIntercalares3P INTEGER NOT NULL DEFAULT 0,
    bloqPrevistas1P INTEGER NOT NULL DEFAULT 0,
    bloqPrevistas2P INTEGER NOT NULL DEFAULT 0,
    bloqPrevistas3P INTEGER NOT NULL DEFAULT 0,
    bloqIntercalares1P INTEGER NOT NULL DEFAULT 0,
    bloqIntercalares2P INTEGER NOT NULL DEFAULT 0,
    bloqIntercalares3P INTEGER NOT NULL DEFAULT 0,
    Utilizador TEXT
);

CREATE TABLE PrevistaMomento (
    Id INTEGER PRIMARY KEY AUTOINCREMENT,
    IdTurma INTEGER NOT NULL,
    IdOfertaTurno INTEGER NOT NULL DEFAULT 0,
    IdMomento INTEGER NOT NULL,
    Numero INTEGER NOT NULL DEFAULT 0,
    Bloqueado INTEGER NOT NULL DEFAULT 0,
    Utilizador TEXT
);

-- Students' behaviour records and the behaviour scale of each application.
CREATE TABLE MatriculaComportamentoAluno (
    Pk_MatriculaComportamentoAluno INTEGER PRIMARY KEY AUTOINCREMENT,
    Fk_Matricula INTEGER NOT NULL,
    FK_Aluno INTEGER NOT NULL,
    FK_Turma INTEGER NOT NULL,
    FK_Disciplina INTEGER NOT NULL DEFAULT 0,
    Fk_Professor INTEGER NOT NULL DEFAULT 0,
    AppItem INTEGER NOT NULL,
    AnoLetivo INTEGER NOT NULL,
    Data DATETIME NOT NULL,
    HoraInicio TEXT,
    HoraTermo TEXT,
    Local TEXT,
    IdUtilizador INTEGER NOT NULL,
    Comportamento TEXT,
    Grau INTEGER NOT NULL,
    Grau_Descricao TEXT,
    Grau_Positivo INTEGER NOT NULL DEFAULT 0,
    ConhecimentoDirecao INTEGER NOT NULL DEFAULT 0,
    DisponivelEE INTEGER NOT NULL DEFAULT 0,
    Utilizador TEXT
);

CREATE TABLE GrauComportamento (
    App INTEGER NOT NULL,
    Grau INTEGER NOT NULL,
    Descricao TEXT NOT NULL,
    Positiva INTEGER NOT NULL DEFAULT 0,
    Ativo INTEGER NOT NULL DEFAULT 1
);

-- Birthday message settings (one row, Id 1), files, and the birthday emails sent.
CREATE TABLE ConfMsgAniversario (
    Id INTEGER PRIMARY KEY,
    Assunto TEXT,
    Mensagem TEXT,
    MensagemEE INTEGER NOT NULL DEFAULT 0,
    BCCDocente INTEGER NOT NULL DEFAULT 0,
    OutroBCCDocente INTEGER NOT NULL DEFAULT 0,
    BCC TEXT,
    HoraEnvio TEXT,
    IdAnexo INTEGER,
    NomeAnexo TEXT,
    CreatedBy TEXT,
    CreatedOn DATETIME,
    ModifiedBy TEXT,
    ModifiedOn DATETIME
);

CREATE TABLE Ficheiro (
    Id INTEGER PRIMARY KEY AUTOINCREMENT,
    Nome TEXT,
    Conteudo BLOB
);

CREATE TABLE EmailEnviadoAluno (
    Id INTEGER PRIMARY KEY AUTOINCREMENT,
    IdAluno INTEGER NOT NULL,
    Email TEXT,
    Data DATETIME NOT NULL,
    Assunto TEXT,
    Utilizador TEXT
);

-- The data-protection log: each access, and the people whose data it saw.
CREATE TABLE RGPDLog (
    Id INTEGER PRIMARY KEY AUTOINCREMENT,
    Data DATETIME NOT NULL,
    IP TEXT,
    Modulo TEXT,
    Vista TEXT,
    UtilizadorId INTEGER,
    UtilizadorNome TEXT,
    UtilizadorUserName TEXT,
    Detalhes TEXT
);

CREATE TABLE RGPDLogEntidade (
    Id INTEGER PRIMARY KEY AUTOINCREMENT,
    IdLog INTEGER NOT NULL,
    Tipo INTEGER NOT NULL,
    IdEntidade INTEGER,
    Nome TEXT,
    NumeroContribuinte TEXT,
    NumeroIdentificacao TEXT,
    Detalhes TEXT
);

-- Inclusive-education measures (Decree-Law 54/2018) and their documents (Tipo: 1 RTP, 2 PEI, 3 PIT).
CREATE TABLE DL54Medida (
    Id INTEGER PRIMARY KEY AUTOINCREMENT,
    IdAluno INTEGER NOT NULL,
    AnoLetivo INTEGER NOT NULL,
    Nivel TEXT,
    Medida TEXT,
    Descricao TEXT,
    DataInicio DATETIME,
    DataFim DATETIME
);

CREATE TABLE DL54Documento (
    IdAluno INTEGER NOT NULL,
    AnoLetivo INTEGER NOT NULL,
    Tipo INTEGER NOT NULL,
    Texto TEXT,
    PRIMARY KEY (IdAluno, AnoLetivo, Tipo)
);

-- Resources of summaries: links, or files kept in Ficheiro.
CREATE TABLE SumarioRecursoLink (
    Id INTEGER PRIMARY KEY AUTOINCREMENT,
    IdSumario INTEGER NOT NULL,
    TipoSumario INTEGER NOT NULL,
    App INTEGER NOT NULL,
    Descricao TEXT,
    Link TEXT,
    Data DATETIME NOT NULL,
    Origem INTEGER NOT NULL DEFAULT 0,
    ThumbnailBase64 TEXT,
    TipoRecurso INTEGER NOT NULL DEFAULT 0,
    NomeFicheiro TEXT,
    IdAulasConjuntas TEXT,
    IdFicheiro INTEGER,
    EvtaViaId TEXT,
    Utilizador TEXT
);

CREATE TABLE AssinaturaSumario (
    IdSumario INTEGER NOT NULL,
    IdProfessor INTEGER NOT NULL
);

-- Lessons (a timetable slot on a day) and teachers' absences from them.
CREATE TABLE Aula (
    Id INTEGER PRIMARY KEY AUTOINCREMENT,
    IdHorario INTEGER NOT NULL,
    Data DATETIME NOT NULL
);

CREATE TABLE FaltaProfessor (
    Id INTEGER PRIMARY KEY AUTOINCREMENT,
    IdAula INTEGER NOT NULL,
    IdProfessor INTEGER NOT NULL,
    App INTEGER NOT NULL,
    UserId INTEGER NOT NULL,
    Utilizador TEXT
);

-- History log of users' actions, and the certified names of print buttons.
CREATE TABLE LogHistorico (
    Id INTEGER PRIMARY KEY AUTOINCREMENT,
    Chave TEXT,
    Mensagem TEXT,
    Utilizador TEXT,
    Data DATETIME NOT NULL
);

CREATE TABLE BotaoImpressao (
    NomeMenu TEXT PRIMARY KEY,
    NomeCertificado TEXT
);

-- Adult education and technological specialisation courses: classes, areas and modules of a
-- course, a class's modules, students' enrolments and their module lines.
CREATE TABLE EFATurma (
    Id INTEGER PRIMARY KEY AUTOINCREMENT,
    Nome TEXT,
    IdCursoProprio INTEGER NOT NULL
);

CREATE TABLE EFAArea (
    Id INTEGER PRIMARY KEY AUTOINCREMENT,
    IdCurso INTEGER NOT NULL,
    Codigo TEXT,
    Descricao TEXT
);

CREATE TABLE EFAModuloCurso (
    Id INTEGER PRIMARY KEY AUTOINCREMENT,
    IdArea INTEGER NOT NULL,
    Codigo TEXT,
    Descricao TEXT
);

CREATE TABLE EFAModuloTurma (
    Id INTEGER PRIMARY KEY AUTOINCREMENT,
    IdTurma INTEGER NOT NULL,
    IdModuloCurso INTEGER NOT NULL,
    IdProfessor INTEGER NOT NULL DEFAULT 0
);

CREATE TABLE EFAMatricula (
    Id INTEGER PRIMARY KEY AUTOINCREMENT,
    IdTurma INTEGER NOT NULL,
    IdAluno INTEGER NOT NULL,
    DataFinalizacaoCurso DATETIME
);

CREATE TABLE EFALinhaMatricula (
    Id INTEGER PRIMARY KEY AUTOINCREMENT,
    IdMatricula INTEGER NOT NULL,
    IdModuloTurma INTEGER NOT NULL,
    Data DATETIME,
    AvaliacaoDescritiva TEXT,
    Certificado INTEGER NOT NULL DEFAULT 0
);

-- A class's test calendar (bookings of teachers).
CREATE TABLE ProfessorAgenda (
    Pk_ProfessorAgenda INTEGER PRIMARY KEY AUTOINCREMENT,
    Fk_Turma INTEGER NOT NULL,
    Fk_Professor INTEGER NOT NULL,
    Fk_Disciplina INTEGER NOT NULL,
    Descricao TEXT,
    Data DATETIME NOT NULL,
    HoraInicio TEXT,
    HoraTermo TEXT,
    Disciplina TEXT,
    CreatedOn DATETIME,
    Utilizador TEXT
);

-- The keys this application sends to the others.
CREATE TABLE LigacaoApp (
    AppOrigem INTEGER NOT NULL,
    AppDestino INTEGER NOT NULL,
    Chave TEXT NOT NULL,
    PRIMARY KEY (AppOrigem, AppDestino)
);

-- Grade sheets: marks per enrolment, curricular offer and moment (classic term number or
-- semester period id), the year's outcome of each enrolment, and the moments closed to changes.
CREATE TABLE NotaAluno (
    Id INTEGER PRIMARY KEY AUTOINCREMENT,
    IdMatricula INTEGER NOT NULL,
    IdOfertaCurricular INTEGER NOT NULL,
    Momento INTEGER NOT NULL,
    CF TEXT,
    FI INTEGER NOT NULL DEFAULT 0,
    FJ INTEGER NOT NULL DEFAULT 0,
    EX INTEGER NOT NULL DEFAULT 0,
    NotaExame1 TEXT,
    NotaExame2 TEXT,
    NF INTEGER NOT NULL DEFAULT 0,
    AV TEXT,
    IdAval INTEGER NOT NULL DEFAULT 0,
    IdSituacao INTEGER NOT NULL DEFAULT 0,
    ExameExterno INTEGER NOT NULL DEFAULT 0,
    CIF INTEGER NOT NULL DEFAULT 0,
    NotaBloqueada INTEGER NOT NULL DEFAULT 0,
    ExcluidaDeAvaliacao INTEGER NOT NULL DEFAULT 0,
    Utilizador TEXT
);

CREATE TABLE MatriculaAverbamento (
    IdMatricula INTEGER NOT NULL,
    Momento INTEGER NOT NULL,
    IdAverbamento INTEGER NOT NULL DEFAULT 0,
    Descricao TEXT,
    Bloqueado INTEGER NOT NULL DEFAULT 0
);

CREATE TABLE TurmaNotasBloqueadas (
    IdTurma INTEGER NOT NULL,
    Momento INTEGER NOT NULL
);

-- Resources: the catalogue (a tree), properties, categories and their approvers, bookings
-- (Estado: 0 pending, 1 approved, 2 rejected, 3 cancelled) and the booking rules (one row).
CREATE TABLE Recurso (
    Id INTEGER PRIMARY KEY AUTOINCREMENT,
    IdPai INTEGER NOT NULL DEFAULT 0,
    Nome TEXT NOT NULL,
    Descricao TEXT,
    Localizacao TEXT,
    IdCategoria INTEGER NOT NULL DEFAULT 0,
    Requisitavel INTEGER NOT NULL DEFAULT 1
);

CREATE TABLE RecursoPropriedade (
    IdRecurso INTEGER NOT NULL,
    Nome TEXT NOT NULL,
    Valor TEXT
);

CREATE TABLE CategoriaRecurso (
    Id INTEGER PRIMARY KEY AUTOINCREMENT,
    Nome TEXT NOT NULL
);

CREATE TABLE AprovadorCategoria (
    IdCategoria INTEGER NOT NULL,
    IdUtilizador INTEGER NOT NULL
);

CREATE TABLE Requisicao (
    Id INTEGER PRIMARY KEY AUTOINCREMENT,
    IdRecurso INTEGER NOT NULL,
    IdRequisitante INTEGER NOT NULL,
    AnoLetivo INTEGER NOT NULL,
    Inicio DATETIME NOT NULL,
    Fim DATETIME NOT NULL,
    Observacoes TEXT,
    Estado INTEGER NOT NULL DEFAULT 0,
    IdValidador INTEGER,
    DataValidacao DATETIME,
    ObservacoesValidacao TEXT,
    CreatedOn DATETIME NOT NULL,
    Utilizador TEXT
);

CREATE TABLE ConfiguracaoRecursos (
    Id INTEGER PRIMARY KEY,
    HorasValidacao INTEGER NOT NULL DEFAULT 0,
    AprovaAutomaticamente INTEGER NOT NULL DEFAULT 0,
    IdFicheiroRegulamento INTEGER,
    NomeRegulamento TEXT
);

-- Profiles created by the school, the profiles users hold, models kept whole, permanent log.
CREATE TABLE TipoUtilizadorPrograma (
    Id INTEGER PRIMARY KEY AUTOINCREMENT,
    Nome TEXT NOT NULL UNIQUE
);

CREATE TABLE UtilizadorPerfil (
    IdUtilizador INTEGER NOT NULL,
    Perfil TEXT NOT NULL
);

CREATE TABLE ModeloPersistido (
    Nome TEXT PRIMARY KEY,
    Modelo TEXT NOT NULL
);

CREATE TABLE LogPermanente (
    Id INTEGER PRIMARY KEY AUTOINCREMENT,
    LogType TEXT NOT NULL,
    CreatedBy TEXT,
    CreatedOn DATETIME NOT NULL,
    LogValue TEXT
);

-- School years that use OPSE.
CREATE TABLE OPSEAnoLetivo (
    AnoLetivo INTEGER PRIMARY KEY
);

-- The group's schools, their coordinators, teaching levels, and the national school network.
CREATE TABLE EscolaAgrupamento (
    Pk_EscolaAgrupamento INTEGER PRIMARY KEY AUTOINCREMENT,
    Fk_Escola INTEGER NOT NULL,
    CodigoEscola TEXT,
    CodigoEscolaMISI INTEGER,
    NomeEscola TEXT,
    Fk_EscolaSede INTEGER NOT NULL DEFAULT 0,
    Sigla TEXT,
    Morada TEXT,
    Id_CodigoPostal INTEGER NOT NULL DEFAULT 0,
    Activa INTEGER NOT NULL DEFAULT 1
);

CREATE TABLE CoordenadorEscolaAgrupamento (
    Fk_EscolaAgrupamento INTEGER NOT NULL,
    AnoLetivo INTEGER NOT NULL,
    Fk_Professor INTEGER NOT NULL
);

CREATE TABLE NivelEnsino (
    PK_NivelEnsino INTEGER PRIMARY KEY,
    Designacao TEXT NOT NULL,
    Activo INTEGER NOT NULL DEFAULT 1,
    Portugal INTEGER NOT NULL DEFAULT 1,
    Madeira INTEGER NOT NULL DEFAULT 1
);

CREATE TABLE AgrupamentoMISI (
    Codigo INTEGER PRIMARY KEY,
    Nome TEXT
);

CREATE TABLE EscolaMISI (
    Codigo TEXT PRIMARY KEY,
    Agrup_ID INTEGER,
    Nome TEXT,
    Sede TEXT,
    Freguesia TEXT,
    Privada INTEGER NOT NULL DEFAULT 0,
    Acores INTEGER NOT NULL DEFAULT 0
);

-- The communications database: communications, their packages and attachments.
CREATE TABLE RegistoComunicacao (
    Id INTEGER PRIMARY KEY AUTOINCREMENT,
    SistemaCliente TEXT NOT NULL,
    IdPacoteComunicacoes TEXT,
    Perfil TEXT,
    Assunto TEXT,
    ConteudoText TEXT,
    DataComunicacao DATETIME NOT NULL,
    DataEnvio DATETIME,
    MeioEnvio INTEGER NOT NULL,
    Receptores TEXT NOT NULL
);

CREATE TABLE PacoteComunicacoes (
    Id TEXT PRIMARY KEY,
    SistemaCliente TEXT NOT NULL,
    Perfil TEXT,
    Arquivado INTEGER NOT NULL DEFAULT 0
);

CREATE TABLE AnexoComunicacao (
    Id INTEGER PRIMARY KEY AUTOINCREMENT,
    IdRegistoComunicacao INTEGER NOT NULL,
    NomeFicheiro TEXT NOT NULL,
    Conteudo BLOB NOT NULL
);

-- Email signatures, the class director's records and their kinds.
CREATE TABLE AssinaturaEmail (
    IdUtilizador INTEGER PRIMARY KEY,
    Assinatura TEXT
);

CREATE TABLE TipoRegisto (
    Id INTEGER PRIMARY KEY,
    Designacao TEXT NOT NULL
);

CREATE TABLE RegistoDirectorTurma (
    Id INTEGER PRIMARY KEY AUTOINCREMENT,
    Data DATETIME NOT NULL,
    Tipo TEXT,
    FK_TipoRegisto INTEGER NOT NULL,
    Texto TEXT,
    FK_Matricula INTEGER NOT NULL,
    App INTEGER NOT NULL,
    FK_RegistoComunicacao INTEGER NOT NULL DEFAULT 0,
    Utilizador TEXT
);

-- The menus' reports: a text model with {name} fields.
CREATE TABLE Relatorio (
    Id INTEGER PRIMARY KEY AUTOINCREMENT,
    Menu TEXT NOT NULL,
    Nome TEXT NOT NULL,
    Modelo TEXT,
    ApenasAdministradores INTEGER NOT NULL DEFAULT 0
);

-- Extracurricular activities: their teachers, school years (grades), enrolments and summaries.
CREATE TABLE AtividadeExtra (
    Id INTEGER PRIMARY KEY AUTOINCREMENT,
    AnoLetivo INTEGER NOT NULL,
    Nome TEXT NOT NULL,
    Descricao TEXT,
    IsPercurso INTEGER NOT NULL DEFAULT 0,
    Vagas INTEGER NOT NULL DEFAULT 0
);

CREATE TABLE AtividadeExtraProfessor (
    IdAtividade INTEGER NOT NULL,
    IdProfessor INTEGER NOT NULL
);

CREATE TABLE AtividadeExtraAno (
    IdAtividade INTEGER NOT NULL,
    Ano INTEGER NOT NULL
);

CREATE TABLE AtividadeExtraMatricula (
    Id INTEGER PRIMARY KEY AUTOINCREMENT,
    IdAtividade INTEGER NOT NULL,
    IdAluno INTEGER NOT NULL,
    DataInicio DATETIME,
    DataFim DATETIME
);

CREATE TABLE AtividadeExtraSumario (
    Id INTEGER PRIMARY KEY AUTOINCREMENT,
    IdAtividade INTEGER NOT NULL,
    IdHorario INTEGER NOT NULL DEFAULT 0,
    Data DATETIME NOT NULL,
    Numero INTEGER NOT NULL DEFAULT 0,
    Texto TEXT
);

CREATE TABLE AtividadeExtraSumarioProfessor (
    IdSumario INTEGER NOT NULL,
    IdProfessor INTEGER NOT NULL
);

CREATE TABLE AtividadeExtraFalta (
    IdSumario INTEGER NOT NULL,
    IdAluno INTEGER NOT NULL
);

CREATE TABLE AtividadeExtraAvaliacao (
    IdAtividadeAluno INTEGER NOT NULL,
    IdPeriodo INTEGER NOT NULL,
    Avaliacao TEXT,
    Observacoes TEXT
);

CREATE TABLE AtividadeExtraConfig (
    AnoLetivo INTEGER PRIMARY KEY,
    InscricoesInicio DATETIME,
    InscricoesFim DATETIME,
    MaxAtividadesPorAluno INTEGER NOT NULL DEFAULT 0
);

CREATE TABLE AtividadeExtraExcecao (
    IdPeriodo INTEGER NOT NULL,
    Data DATETIME NOT NULL,
    Motivo TEXT
);

-- Pathways: their activities and the students enrolled.
CREATE TABLE AtividadeExtraPercurso (
    Id INTEGER PRIMARY KEY AUTOINCREMENT,
    AnoLetivo INTEGER NOT NULL,
    Nome TEXT NOT NULL
);

CREATE TABLE AtividadeExtraPercursoAtividade (
    IdPercurso INTEGER NOT NULL,
    IdAtividade INTEGER NOT NULL
);

CREATE TABLE AtividadeExtraPercursoInscricao (
    IdPercurso INTEGER NOT NULL,
    IdAluno INTEGER NOT NULL
);

CREATE TABLE AtividadeExtraHorario (
    Id INTEGER PRIMARY KEY AUTOINCREMENT,
    IdAtividade INTEGER NOT NULL,
    IdSala INTEGER NOT NULL DEFAULT 0,
    Inicio DATETIME NOT NULL,
    Fim DATETIME NOT NULL
);

CREATE TABLE AtividadeExtraInscricao (
    Id INTEGER PRIMARY KEY AUTOINCREMENT,
    IdAtividade INTEGER NOT NULL,
    IdAluno INTEGER NOT NULL,
    Observacoes TEXT
);

-- The prices of the billed activities.
CREATE TABLE AtividadeExtraPlanoFaturacao (
    IdAtividade INTEGER PRIMARY KEY,
    PrecoMensal NUMERIC NOT NULL DEFAULT 0,
    PrecoSessao NUMERIC NOT NULL DEFAULT 0
);

-- Applications: the forms (their questions are JSON), the applications with their answers and
-- files, notes, history, the settings per school year, e-mail templates and communications.
CREATE TABLE CandidaturaFormulario (
    Id INTEGER PRIMARY KEY AUTOINCREMENT,
    Titulo TEXT NOT NULL,
    Descricao TEXT,
    PreInscricao INTEGER NOT NULL DEFAULT 0,
    Apagado INTEGER NOT NULL DEFAULT 0,
    Perguntas TEXT NOT NULL
);

CREATE TABLE Candidatura (
    Id INTEGER PRIMARY KEY AUTOINCREMENT,
    NIF INTEGER NOT NULL,
    Nome TEXT,
    DataNascimento DATETIME,
    Email TEXT,
    NIFEncarregado TEXT,
    AnoLetivoDestino INTEGER NOT NULL,
    Estado INTEGER NOT NULL DEFAULT 0,
    Validada INTEGER NOT NULL DEFAULT 0,
    Nota NUMERIC,
    Pontuacao NUMERIC,
    DataCriacao DATETIME NOT NULL,
    DataPreInscricao DATETIME,
    NumeroRecibo INTEGER,
    DataPagamento DATETIME,
    Fk_Aluno INTEGER,
    Ativa INTEGER NOT NULL DEFAULT 1
);

CREATE TABLE CandidaturaResposta (
    Id INTEGER PRIMARY KEY AUTOINCREMENT,
    Fk_Candidatura INTEGER NOT NULL,
    Fk_Formulario INTEGER NOT NULL,
    IdPergunta TEXT NOT NULL,
    Valor TEXT,
    NomeFicheiro TEXT,
    Ficheiro BLOB,
    Pontuacao NUMERIC
);

CREATE TABLE CandidaturaObservacao (
    Id INTEGER PRIMARY KEY AUTOINCREMENT,
    Fk_Candidatura INTEGER NOT NULL,
    Utilizador TEXT NOT NULL,
    Data DATETIME NOT NULL,
    Texto TEXT
);

CREATE TABLE CandidaturaHistorico (
    Id INTEGER PRIMARY KEY AUTOINCREMENT,
    Fk_Candidatura INTEGER NOT NULL,
    Data DATETIME NOT NULL,
    Utilizador TEXT,
    Descricao TEXT NOT NULL
);

CREATE TABLE CandidaturasConfigAno (
    Fk_AnoLetivo INTEGER PRIMARY KEY,
    DataInicio DATETIME NOT NULL,
    DataFim DATETIME NOT NULL,
    ValorPreInscricao NUMERIC NOT NULL DEFAULT 0
);

CREATE TABLE CandidaturaTemplateEmail (
    Id INTEGER PRIMARY KEY AUTOINCREMENT,
    Nome TEXT NOT NULL,
    Assunto TEXT,
    Corpo TEXT,
    Oficial INTEGER NOT NULL DEFAULT 0
);

CREATE TABLE CandidaturaComunicacao (
    Id INTEGER PRIMARY KEY AUTOINCREMENT,
    Data DATETIME NOT NULL,
    Assunto TEXT,
    Corpo TEXT,
    Fk_Formulario INTEGER,
    Utilizador TEXT
);

-- Estado: 0 to send, 1 sent, 2 failed.
CREATE TABLE CandidaturaComunicacaoDestinatario (
    Id INTEGER PRIMARY KEY AUTOINCREMENT,
    Fk_Comunicacao INTEGER NOT NULL,
    Fk_Candidatura INTEGER NOT NULL,
    Email TEXT,
    Estado INTEGER NOT NULL DEFAULT 0,
    Respondido INTEGER NOT NULL DEFAULT 0
);

-- Daily record: questionnaires per year and class (questions as JSON), the records of a class's
-- days with each student's answers, notices with students and files, guardians' reactions.
CREATE TABLE RegistoDiarioQuestionario (
    Id TEXT PRIMARY KEY,
    AnoLetivo INTEGER NOT NULL,
    Nome TEXT NOT NULL,
    Perguntas TEXT NOT NULL DEFAULT '[]'
);

CREATE TABLE RegistoDiarioQuestionarioTurma (
    IdQuestionario TEXT NOT NULL,
    IdTurma INTEGER NOT NULL PRIMARY KEY
);

CREATE TABLE RegistoDiario (
    Id INTEGER PRIMARY KEY AUTOINCREMENT,
    IdTurma INTEGER NOT NULL,
    Data DATETIME NOT NULL,
    IdQuestionario TEXT NOT NULL,
    Publicado INTEGER NOT NULL DEFAULT 0,
    Resumo TEXT,
    Utilizador TEXT
);

CREATE TABLE RegistoDiarioResposta (
    IdRegistoDiario INTEGER NOT NULL,
    IdMatricula INTEGER NOT NULL,
    IdDescritor TEXT NOT NULL,
    Valor TEXT
);

CREATE TABLE RegistoDiarioCartaz (
    Id INTEGER PRIMARY KEY AUTOINCREMENT,
    IdRegistoDiario INTEGER NOT NULL,
    IdProfessor INTEGER NOT NULL,
    Titulo TEXT NOT NULL,
    Texto TEXT
);

CREATE TABLE RegistoDiarioCartazAluno (
    IdCartaz INTEGER NOT NULL,
    IdMatricula INTEGER NOT NULL
);

CREATE TABLE RegistoDiarioCartazFicheiro (
    Id INTEGER PRIMARY KEY AUTOINCREMENT,
    IdCartaz INTEGER NOT NULL,
    Nome TEXT,
    Ficheiro BLOB NOT NULL
);

CREATE TABLE RegistoDiarioReacao (
    IdRegistoDiario INTEGER NOT NULL,
    IdMatricula INTEGER NOT NULL,
    IdReacao INTEGER NOT NULL,
    Comentario TEXT,
    Utilizador TEXT,
    Data DATETIME NOT NULL,
    PRIMARY KEY (IdRegistoDiario, IdMatricula)
);

-- The AI middleware: the school's access key to it, and the users' sub-keys it issued.
CREATE TABLE MiddlewareAIAccessKey (
    Id INTEGER PRIMARY KEY,
    Chave TEXT NOT NULL
);

CREATE TABLE MiddlewareAISubKey (
    Utilizador TEXT PRIMARY KEY,
    Chave TEXT NOT NULL,
    Expira DATETIME NOT NULL
);

-- Timetabling (AGSE): recruitment groups, the teachers' school and group, the teachers' weekly
-- load maps (base timetables and their events), needs per group, the recruitment group of each
-- subject, and the exports.
CREATE TABLE AgseGrupoRecrutamento (
    Codigo TEXT PRIMARY KEY,
    Nome TEXT NOT NULL
);

CREATE TABLE AgseDocente (
    IdProfessor INTEGER PRIMARY KEY,
    IdEscola TEXT NOT NULL,
    CodigoGrupo TEXT NOT NULL
);

CREATE TABLE AgseHorario (
    Id TEXT PRIMARY KEY,
    IdProfessor INTEGER NOT NULL,
    AnoLetivo INTEGER NOT NULL,
    Nome TEXT NOT NULL,
    Inicio DATETIME NOT NULL
);

-- Tipo: Letiva, NaoLetiva or Extra; DiaSemana 2 (Monday) to 7.
CREATE TABLE AgseManchaEvento (
    Id INTEGER PRIMARY KEY AUTOINCREMENT,
    IdHorario TEXT NOT NULL,
    DiaSemana INTEGER NOT NULL,
    HoraInicio TEXT NOT NULL,
    HoraFim TEXT NOT NULL,
    Tipo TEXT NOT NULL,
    IdTurma INTEGER,
    IdDisciplina INTEGER,
    Descricao TEXT
);

CREATE TABLE AgseNecessidade (
    AnoLetivo INTEGER NOT NULL,
    IdEscola TEXT NOT NULL,
    CodigoGrupo TEXT NOT NULL,
    IdTurma INTEGER NOT NULL,
    IdDisciplina INTEGER NOT NULL,
    Horas NUMERIC NOT NULL,
    Observacoes TEXT,
    PRIMARY KEY (AnoLetivo, IdEscola, CodigoGrupo, IdTurma, IdDisciplina)
);

CREATE TABLE AgseGrupoRecrutamentoDisciplina (
    Id INTEGER PRIMARY KEY AUTOINCREMENT,
    AnoLetivo INTEGER NOT NULL,
    IdDisciplina INTEGER NOT NULL,
    IdTurma INTEGER NOT NULL DEFAULT 0,
    CodigoGrupo TEXT NOT NULL
);

CREATE TABLE AgseExportacao (
    Id INTEGER PRIMARY KEY AUTOINCREMENT,
    AnoLetivo INTEGER NOT NULL,
    Tipo TEXT NOT NULL,
    Data DATETIME NOT NULL,
    Utilizador TEXT,
    Json TEXT NOT NULL,
    Relatorio TEXT NOT NULL
);

-- Receipts of a school's year and the suppliers (by tax number).
CREATE TABLE Recibo (
    PK_Recibo INTEGER PRIMARY KEY AUTOINCREMENT,
    Fk_Escola INTEGER NOT NULL,
    Ano INTEGER NOT NULL,
    Numero_Recibo TEXT NOT NULL,
    Data_Recibo DATETIME NOT NULL,
    NIF_Entidade TEXT,
    Nome_Entidade TEXT,
    Descricao_Recibo TEXT,
    Valor_Recibo NUMERIC NOT NULL DEFAULT 0,
    Forma_Pagamento TEXT,
    Numero_Cheque TEXT,
    Utilizador TEXT
);

CREATE TABLE Fornecedor (
    PK_Fornecedor INTEGER PRIMARY KEY AUTOINCREMENT,
    NIF TEXT NOT NULL,
    Nome TEXT NOT NULL,
    Morada TEXT,
    Email TEXT
);

-- Kaizen: whether the integration is active with its key, and the files generated per year.
CREATE TABLE KaizenIntegracao (
    Id INTEGER PRIMARY KEY,
    Ativo INTEGER NOT NULL DEFAULT 0,
    ApiKey TEXT
);

CREATE TABLE KaizenFicheiro (
    AnoLetivo INTEGER PRIMARY KEY,
    Ficheiro BLOB NOT NULL,
    Data DATETIME NOT NULL
);

-- SIOE: the SIOE name of each parish; the parishes under the Ministry's column names.
CREATE TABLE FreguesiaSIOE (
    Id INTEGER PRIMARY KEY AUTOINCREMENT,
    IdFreguesia INTEGER NOT NULL,
    Freguesia TEXT
);

CREATE VIEW Me_Freguesia AS SELECT Pk_FreguesiasMISI AS PK_MEFreguesia, CodFreg, Freguesia FROM Freguesias_Misi;

-- IGEFE: the exports of a year (their file and report, and the portal's id once it took them) and
-- the validation and export tasks.
CREATE TABLE IgefeExportacao (
    Id INTEGER PRIMARY KEY AUTOINCREMENT,
    AnoLetivo INTEGER NOT NULL,
    Data DATETIME NOT NULL,
    Utilizador TEXT,
    IdIgefe TEXT,
    Relatorio TEXT NOT NULL,
    Ficheiro BLOB NOT NULL
);

CREATE TABLE IgefeTarefa (
    Id INTEGER PRIMARY KEY AUTOINCREMENT,
    Tipo TEXT NOT NULL,
    AnoLetivo INTEGER NOT NULL,
    Estado TEXT NOT NULL,
    Inicio DATETIME NOT NULL,
    Fim DATETIME,
    Resultado TEXT,
    Utilizador TEXT
);

-- The menus' rights per profile, stored empty until menus are configured.
INSERT INTO ModeloPersistido (Nome, Modelo) VALUES ('ConfigMenuAlunos', '[]');
