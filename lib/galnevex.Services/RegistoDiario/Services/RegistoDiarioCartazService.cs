/*
 * Manages the notices attached to a daily record: a teacher's title and text, the students of the
 * record's class it is meant for, and uploaded files. Saving checks the students against the class
 * list built by RegistoDiarioService. Student links and files are then rewritten inside one
 * transaction. Reads return notices without file contents. Bytes are fetched one file at a time by
 * id.
 */
using Dapper;
using galnevex.Services.RegistoDiario.Models;
using galnevex.Services.Responses;
using InovarDal;
using InovarServices.EnsinoBasico;
using System.Collections.Generic;
using System.Linq;

namespace galnevex.Services.RegistoDiario.Services
{
    /// <summary>The notices of a daily record: a teacher's text and files for some of the class's students.</summary>
    public static class RegistoDiarioCartazService
    {
        /// <summary>
        /// Shared SELECT for notice summaries, joined to the record for its day. It ends in a space
        /// so callers can append their WHERE and ORDER BY.
        /// </summary>
        const string Simples = @"SELECT c.Id, c.IdRegistoDiario, d.Data, c.Titulo, p.Nome AS Professor FROM RegistoDiarioCartaz c
            JOIN RegistoDiario d ON d.Id = c.IdRegistoDiario LEFT JOIN Professor p ON p.Pk_Professor = c.IdProfessor ";

        public static Result<int> SaveCartaz(Cartaz cartaz, string user, string ip)
        {
            if (string.IsNullOrWhiteSpace(cartaz?.Titulo)) return Result<int>.FromError("Indique o título do cartaz.");
            // The first call only finds the record's class. The second rebuilds the record with
            // every active student of that class. When the record does not exist, the class falls
            // back to 0 and the second call reports the error.
            var registo = RegistoDiarioService.GetRegistoDiario(cartaz.IdRegistoDiario, RegistoDiarioService.GetRegistoDiario(cartaz.IdRegistoDiario).Value?.IdTurma ?? 0);
            if (!registo.Ok) return Result<int>.FromError(registo.Message);
            // Every listed enrolment must be among the class's active students. An empty list
            // passes.
            if (cartaz.Alunos.Any(a => registo.Value.Alunos.All(r => r.IdMatricula != a))) return Result<int>.FromError("Há alunos que não são da turma.");

            using (var db = Connections.Open("InovarGlobal"))
            using (var transaction = db.BeginTransaction())
            {
                var id = cartaz.Id;
                // Id 0 means a new notice. The inserted row's id comes from SQLite's
                // last_insert_rowid() in the same command.
                if (id == 0)
                    id = db.ExecuteScalar<int>("INSERT INTO RegistoDiarioCartaz (IdRegistoDiario, IdProfessor, Titulo, Texto) VALUES (@IdRegistoDiario, @IdProfessor, @Titulo, @Texto); SELECT last_insert_rowid()", cartaz, transaction);
                else if (db.Execute("UPDATE RegistoDiarioCartaz SET Titulo = @Titulo, Texto = @Texto WHERE Id = @Id AND IdRegistoDiario = @IdRegistoDiario", cartaz, transaction) == 0)
                    return Result<int>.FromError("Cartaz não encontrado.");
                // Student links are replaced wholesale: delete, then one insert per enrolment.
                db.Execute("DELETE FROM RegistoDiarioCartazAluno WHERE IdCartaz = @id", new { id }, transaction);
                db.Execute("INSERT INTO RegistoDiarioCartazAluno (IdCartaz, IdMatricula) VALUES (@id, @idMatricula)", cartaz.Alunos.Select(idMatricula => new { id, idMatricula }), transaction);
                // Existing files keep their positive id. Any stored file of the notice whose id
                // the request no longer lists is removed.
                db.Execute("DELETE FROM RegistoDiarioCartazFicheiro WHERE IdCartaz = @id AND Id NOT IN @mantidos",
                    new { id, mantidos = cartaz.Ficheiros.Where(f => f.Id > 0).Select(f => f.Id).ToList() }, transaction);
                // Only entries with Id 0 and bytes present are inserted. An Id 0 entry without
                // content is ignored.
                db.Execute("INSERT INTO RegistoDiarioCartazFicheiro (IdCartaz, Nome, Ficheiro) VALUES (@id, @Nome, @Ficheiro)",
                    cartaz.Ficheiros.Where(f => f.Id == 0 && f.Ficheiro != null).Select(f => new { id, f.Nome, f.Ficheiro }), transaction);
                transaction.Commit();
                new LogService(user, ip).SetLog("RegistoDiario", "Cartaz gravado: " + cartaz.Titulo);
                return Result<int>.FromOk(id);
            }
        }

        public static Result DeleteCartaz(int idCartaz)
        {
            using (var db = Connections.Open("InovarGlobal"))
            {
                // Deleting the notice row first doubles as the existence check. The links and
                // files go afterwards in one batch.
                if (db.Execute("DELETE FROM RegistoDiarioCartaz WHERE Id = @idCartaz", new { idCartaz }) == 0) return Result.FromError("Cartaz não encontrado.");
                db.Execute("DELETE FROM RegistoDiarioCartazAluno WHERE IdCartaz = @idCartaz; DELETE FROM RegistoDiarioCartazFicheiro WHERE IdCartaz = @idCartaz", new { idCartaz });
                return Result.FromOk();
            }
        }

        public static List<CartazSimples> GetCartazes(int idRegistoDiario)
        {
            using (var db = Connections.Open("InovarGlobal"))
            {
                return db.Query<CartazSimples>(Simples + "WHERE c.IdRegistoDiario = @idRegistoDiario ORDER BY c.Id", new { idRegistoDiario }).ToList();
            }
        }

        /// <summary>
        /// The teacher's notices across all records, newest record day first.
        /// </summary>
        public static Result<List<CartazSimples>> GetCartazesDoProfessor(int idProfessor)
        {
            using (var db = Connections.Open("InovarGlobal"))
            {
                return Result<List<CartazSimples>>.FromOk(db.Query<CartazSimples>(Simples + "WHERE c.IdProfessor = @idProfessor ORDER BY d.Data DESC, c.Id", new { idProfessor }).ToList());
            }
        }

        public static Result<Cartaz> GetCartaz(int idCartaz)
        {
            using (var db = Connections.Open("InovarGlobal"))
            {
                var cartaz = db.Query<Cartaz>("SELECT Id, IdRegistoDiario, IdProfessor, Titulo, Texto FROM RegistoDiarioCartaz WHERE Id = @idCartaz", new { idCartaz }).FirstOrDefault();
                if (cartaz == null) return Result<Cartaz>.FromError("Cartaz não encontrado.");
                cartaz.Alunos = db.Query<int>("SELECT IdMatricula FROM RegistoDiarioCartazAluno WHERE IdCartaz = @idCartaz", new { idCartaz }).ToList();
                // Only Id and Nome are read, so Ficheiro stays null. Content comes from
                // GetFicheiroById.
                cartaz.Ficheiros = db.Query<CartazFicheiro>("SELECT Id, Nome FROM RegistoDiarioCartazFicheiro WHERE IdCartaz = @idCartaz", new { idCartaz }).ToList();
                return Result<Cartaz>.FromOk(cartaz);
            }
        }

        public static Result<byte[]> GetFicheiroById(int idFicheiro)
        {
            using (var db = Connections.Open("InovarGlobal"))
            {
                var ficheiro = db.ExecuteScalar<byte[]>("SELECT Ficheiro FROM RegistoDiarioCartazFicheiro WHERE Id = @idFicheiro", new { idFicheiro });
                return ficheiro == null ? Result<byte[]>.FromError("Ficheiro não encontrado.") : Result<byte[]>.FromOk(ficheiro);
            }
        }

        /// <summary>The record's students, marked when the notice is for them.</summary>
        public static Result<List<AlunoCartaz>> GetAlunosCartaz(int idCartaz, int idRegistoDiario)
        {
            var registo = RegistoDiarioService.GetRegistoDiario(idRegistoDiario);
            if (!registo.Ok) return Result<List<AlunoCartaz>>.FromError(registo.Message);
            // A notice that does not exist, such as one not yet saved with id 0, gives an empty
            // list, so every student comes back unmarked.
            var noCartaz = GetCartaz(idCartaz).Value?.Alunos ?? new List<int>();
            // Built from the active students of the record's class, so enrolments on the notice
            // that have left the class do not appear.
            return Result<List<AlunoCartaz>>.FromOk(RegistoDiarioService.GetRegistoDiario(idRegistoDiario, registo.Value.IdTurma).Value.Alunos
                .Select(a => new AlunoCartaz { IdMatricula = a.IdMatricula, Nome = a.Nome, NoCartaz = noCartaz.Contains(a.IdMatricula) }).ToList());
        }
    }
}
