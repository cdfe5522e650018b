/*
 * Reads and writes the extracurricular activities of a school year in the InovarGlobal database
 * with Dapper, and each public method opens its own connection and returns a Result. Completa
 * fills full activity rows with their teacher and grade lists. Save writes those lists back by
 * deleting and reinserting them, in the same transaction as the activity row. Delete first asks
 * PodeApagarAtividade whether any enrolment exists. AnaliseService builds per-activity counts of
 * enrolments, and counts of one teacher's summaries for a date range.
 */
using Dapper;
using galnevex.Services.AtividadesExtra.Models;
using galnevex.Services.Models;
using galnevex.Services.Responses;
using InovarDal;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace galnevex.Services.AtividadesExtra.Services
{
    /// <summary>The extracurricular activities of a school year.</summary>
    public static class AtividadeService
    {
        /// <summary>
        /// Column list shared by GetAtividades and GetById, so both map the same AtividadeExtra
        /// fields; Dapper matches these names to properties by name.
        /// </summary>
        const string Colunas = "Id, AnoLetivo, Nome, Descricao, IsPercurso, Vagas";

        static AtividadeExtra Completa(System.Data.IDbConnection db, AtividadeExtra atividade)
        {
            // A teacher or grade with no rows gives an empty list rather than null, because Query
            // returns an empty sequence.
            atividade.Professores = db.Query<int>("SELECT IdProfessor FROM AtividadeExtraProfessor WHERE IdAtividade = @Id ORDER BY IdProfessor", atividade).ToList();
            atividade.Anos = db.Query<int>("SELECT Ano FROM AtividadeExtraAno WHERE IdAtividade = @Id ORDER BY Ano", atividade).ToList();
            return atividade;
        }

        public static Result<List<AtividadeExtra>> GetAtividades(int anoLetivo, bool isPercursos)
        {
            using (var db = Connections.Open("InovarGlobal"))
            {
                // Filters on both the year and the pathway flag, so regular activities and
                // pathways come back in separate calls. Each row is then completed with two more
                // queries while the connection is still open, which is why ToList runs inside the
                // using block.
                return Result<List<AtividadeExtra>>.FromOk(db.Query<AtividadeExtra>($"SELECT {Colunas} FROM AtividadeExtra WHERE AnoLetivo = @anoLetivo AND IsPercurso = @isPercursos ORDER BY Nome",
                    new { anoLetivo, isPercursos }).Select(a => Completa(db, a)).ToList());
            }
        }

        public static Result<List<AtividadeExtraSimples>> GetAll(int anoLetivo)
        {
            using (var db = Connections.Open("InovarGlobal"))
            {
                // Only Id and Nome, with no teachers or grades, so there is no extra query per
                // row.
                return Result<List<AtividadeExtraSimples>>.FromOk(db.Query<AtividadeExtraSimples>("SELECT Id, Nome FROM AtividadeExtra WHERE AnoLetivo = @anoLetivo ORDER BY Nome",
                    new { anoLetivo }).ToList());
            }
        }

        public static Result<AtividadeExtra> GetById(int id)
        {
            using (var db = Connections.Open("InovarGlobal"))
            {
                var atividade = db.QueryFirstOrDefault<AtividadeExtra>($"SELECT {Colunas} FROM AtividadeExtra WHERE Id = @id", new { id });
                // A missing id gives an error with an empty message rather than an Ok holding
                // null.
                return atividade == null ? Result<AtividadeExtra>.FromError("") : Result<AtividadeExtra>.FromOk(Completa(db, atividade));
            }
        }

        public static Result<List<AtividadeExtraSimples>> GetAtividadesProfessor(int idProfessor, int anoLetivo)
        {
            using (var db = Connections.Open("InovarGlobal"))
            {
                // The inner join keeps only the activities of the given year where this teacher is
                // listed in AtividadeExtraProfessor.
                return Result<List<AtividadeExtraSimples>>.FromOk(db.Query<AtividadeExtraSimples>(@"SELECT a.Id, a.Nome FROM AtividadeExtra a JOIN AtividadeExtraProfessor p ON p.IdAtividade = a.Id
                    WHERE p.IdProfessor = @idProfessor AND a.AnoLetivo = @anoLetivo ORDER BY a.Nome", new { idProfessor, anoLetivo }).ToList());
            }
        }

        public static Result<List<AtividadeExtraTecnico>> GetProfessoresAtividade(int idAtividade)
        {
            using (var db = Connections.Open("InovarGlobal"))
            {
                // Teacher ids and names for one activity, sorted by name; an activity with no
                // teachers gives an empty list.
                return Result<List<AtividadeExtraTecnico>>.FromOk(db.Query<AtividadeExtraTecnico>(@"SELECT p.Pk_Professor AS IdProfessor, p.Nome FROM AtividadeExtraProfessor a
                    JOIN Professor p ON p.Pk_Professor = a.IdProfessor WHERE a.IdAtividade = @idAtividade ORDER BY p.Nome", new { idAtividade }).ToList());
            }
        }

        /// <summary>Adds the activity (id 0) or updates it, with its teachers and school years.</summary>
        public static Result Save(AtividadeExtra atividade, string userName, string ip)
        {
            // Checked before any connection is opened; a null activity, a blank name or a zero or
            // negative year is rejected.
            if (atividade == null || string.IsNullOrWhiteSpace(atividade.Nome) || atividade.AnoLetivo <= 0)
                return Result.FromError("Indique o nome e o ano letivo da atividade.");

            using (var db = Connections.Open("InovarGlobal"))
            using (var transaction = db.BeginTransaction())
            {
                // Id 0 means a new activity: the row is inserted and SQLite's last_insert_rowid()
                // is written back to atividade.Id, so the child rows and the log below use it.
                // Otherwise, an update matching no row returns an error before Commit, leaving the
                // transaction uncommitted.
                if (atividade.Id == 0)
                    atividade.Id = db.ExecuteScalar<int>(@"INSERT INTO AtividadeExtra (AnoLetivo, Nome, Descricao, IsPercurso, Vagas) VALUES (@AnoLetivo, @Nome, @Descricao, @IsPercurso, @Vagas);
                        SELECT last_insert_rowid()", atividade, transaction);
                else if (db.Execute("UPDATE AtividadeExtra SET AnoLetivo = @AnoLetivo, Nome = @Nome, Descricao = @Descricao, IsPercurso = @IsPercurso, Vagas = @Vagas WHERE Id = @Id",
                    atividade, transaction) == 0)
                    return Result.FromError("");

                // The child lists are replaced wholesale: the old teacher and grade rows go first,
                // so an id dropped from a list loses its row.
                db.Execute("DELETE FROM AtividadeExtraProfessor WHERE IdAtividade = @Id; DELETE FROM AtividadeExtraAno WHERE IdAtividade = @Id", atividade, transaction);
                // Dapper runs the insert once per element of the sequence. Duplicates are removed
                // so the same teacher is not inserted twice. A null or empty list inserts nothing
                // and leaves the activity with no teachers; the grades below follow the same rule.
                db.Execute("INSERT INTO AtividadeExtraProfessor (IdAtividade, IdProfessor) VALUES (@Id, @idProfessor)",
                    (atividade.Professores ?? new List<int>()).Distinct().Select(idProfessor => new { atividade.Id, idProfessor }), transaction);
                db.Execute("INSERT INTO AtividadeExtraAno (IdAtividade, Ano) VALUES (@Id, @ano)",
                    (atividade.Anos ?? new List<int>()).Distinct().Select(ano => new { atividade.Id, ano }), transaction);
                transaction.Commit();
            }
            // Logged only after Commit, with the id as it stands after an insert.
            new InovarServices.EnsinoBasico.LogService(userName, ip).SetLog("AtividadesExtra", "Atividade gravada: " + atividade.Id + " - " + atividade.Nome);
            return Result.FromOk();
        }

        /// <summary>An activity may be deleted while nobody is enrolled in it.</summary>
        public static Result PodeApagarAtividade(int idAtividade)
        {
            using (var db = Connections.Open("InovarGlobal"))
            {
                // Counts enrolments in AtividadeExtraMatricula; one or more blocks deletion.
                return db.ExecuteScalar<int>("SELECT COUNT(*) FROM AtividadeExtraMatricula WHERE IdAtividade = @idAtividade", new { idAtividade }) > 0
                    ? Result.FromError("A atividade tem alunos inscritos.")
                    : Result.FromOk();
            }
        }

        public static Result Delete(int id)
        {
            // Runs on its own connection before the delete, and its error is returned unchanged.
            var podeApagar = PodeApagarAtividade(id);
            if (!podeApagar.Ok)
                return podeApagar;

            using (var db = Connections.Open("InovarGlobal"))
            {
                // Child rows are deleted before the activity row. Success depends on Execute
                // reporting a positive row count for the batch; an id with nothing to delete gives
                // an error with an empty message.
                return db.Execute("DELETE FROM AtividadeExtraProfessor WHERE IdAtividade = @id; DELETE FROM AtividadeExtraAno WHERE IdAtividade = @id; DELETE FROM AtividadeExtra WHERE Id = @id",
                    new { id }) > 0 ? Result.FromOk() : Result.FromError("");
            }
        }

        public static Result<List<NamedItem<int>>> GetProfessores()
        {
            using (var db = Connections.Open("InovarGlobal"))
            {
                // Every teacher in the Professor table, mapped to NamedItem as Id and Name and
                // sorted by name.
                return Result<List<NamedItem<int>>>.FromOk(db.Query<NamedItem<int>>("SELECT Pk_Professor AS Id, Nome AS Name FROM Professor ORDER BY Nome").ToList());
            }
        }

        /// <summary>The school years (grades) of the year's classes.</summary>
        public static Result<List<NamedItem<int>>> GetAnos(int anoLetivo)
        {
            using (var db = Connections.Open("InovarGlobal"))
            {
                // One row per grade id of the year's classes; grade ids of zero or below are left
                // out. MIN picks a single AnoEscolar text when classes of the same grade hold
                // different ones.
                return Result<List<NamedItem<int>>>.FromOk(db.Query<NamedItem<int>>(
                    "SELECT FK_Ano AS Id, MIN(AnoEscolar) AS Name FROM Turma WHERE AnoLectivo = @anoLetivo AND FK_Ano > 0 GROUP BY FK_Ano ORDER BY FK_Ano", new { anoLetivo }).ToList());
            }
        }
    }

    /// <summary>Enrolments and summaries of the year's activities.</summary>
    public static class AnaliseService
    {
        public static Result<List<AtividadeExtraAnalise>> GetMatriculas(int anoLetivo)
        {
            using (var db = Connections.Open("InovarGlobal"))
            {
                // The LEFT JOIN keeps activities with no enrolments, and COUNT(m.Id) counts only
                // matched rows, so such an activity shows 0 Inscritos beside its Vagas.
                return Result<List<AtividadeExtraAnalise>>.FromOk(db.Query<AtividadeExtraAnalise>(@"SELECT a.Id AS IdAtividade, a.Nome, a.Vagas, COUNT(m.Id) AS Inscritos
                    FROM AtividadeExtra a LEFT JOIN AtividadeExtraMatricula m ON m.IdAtividade = a.Id WHERE a.AnoLetivo = @anoLetivo GROUP BY a.Id, a.Nome, a.Vagas ORDER BY a.Nome",
                    new { anoLetivo }).ToList());
            }
        }

        /// <summary>The teacher's activities of the year, with the summaries written between the two days.</summary>
        public static Result<List<AtividadeExtraAnaliseSumarios>> GetAnaliseSumarios(int anoLetivo, int idProfessor, DateTime inicio, DateTime fim)
        {
            // The inner join to AtividadeExtraProfessor keeps only this teacher's activities. The
            // LEFT JOIN adds the summaries whose day, compared through date() so times are
            // ignored, lies in the inclusive range and that list this teacher. An activity without
            // such summaries still appears with 0 and a null MAX, which becomes a null
            // UltimoSumario; any other value is parsed with the invariant culture.
            using (var db = Connections.Open("InovarGlobal"))
            {
                // SQLite gives MAX of a date as its text.
                return Result<List<AtividadeExtraAnaliseSumarios>>.FromOk(db.Query<(int IdAtividade, string Nome, int Sumarios, string UltimoSumario)>(
                    @"SELECT a.Id AS IdAtividade, a.Nome, COUNT(s.Id) AS Sumarios, MAX(s.Data) AS UltimoSumario
                    FROM AtividadeExtra a JOIN AtividadeExtraProfessor p ON p.IdAtividade = a.Id
                    LEFT JOIN AtividadeExtraSumario s ON s.IdAtividade = a.Id AND date(s.Data) BETWEEN date(@inicio) AND date(@fim)
                        AND EXISTS (SELECT 1 FROM AtividadeExtraSumarioProfessor sp WHERE sp.IdSumario = s.Id AND sp.IdProfessor = p.IdProfessor)
                    WHERE a.AnoLetivo = @anoLetivo AND p.IdProfessor = @idProfessor GROUP BY a.Id, a.Nome ORDER BY a.Nome", new { anoLetivo, idProfessor, inicio, fim })
                    .Select(a => new AtividadeExtraAnaliseSumarios { IdAtividade = a.IdAtividade, Nome = a.Nome, Sumarios = a.Sumarios,
                        UltimoSumario = a.UltimoSumario == null ? (DateTime?)null : DateTime.Parse(a.UltimoSumario, CultureInfo.InvariantCulture) }).ToList());
            }
        }
    }
}
