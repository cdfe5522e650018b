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
    UrlManuais TEXT
);

CREATE TABLE Professor (
    Pk_Professor INTEGER PRIMARY KEY AUTOINCREMENT,
    Fk_Utilizador INTEGER
);

CREATE TABLE Turma (
    Pk_Turma INTEGER PRIMARY KEY AUTOINCREMENT,
    Fk_Escola INTEGER
);

-- A school year's first and last day, per school and application.
CREATE TABLE AnoLectivo (
    Pk_AnoLectivo INTEGER PRIMARY KEY AUTOINCREMENT,
    Ano INTEGER NOT NULL,
    Fk_Escola INTEGER,
    App INTEGER NOT NULL,
    Inicio DATETIME NOT NULL,
    Termo DATETIME NOT NULL
);
