/*
 * Manages the resource catalogue in the InovarGlobal database. Resources form a tree through
 * IdPai, where 0 means the top, and each has an optional category and a list of named properties.
 * Save and ImportarRecursos write inside a transaction, so a failure leaves nothing half written,
 * and ChangePai walks up the tree to refuse cycles. GetIdsIndisponiveisParaRequisitar holds the
 * overlap rule that the booking service uses to decide availability.
 */
using ClosedXML.Excel;
using Dapper;
using galnevex.Services.GestaoRecursos.Models;
using galnevex.Services.Responses;
using InovarDal;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace galnevex.Services.GestaoRecursos.Services
{
    /// <summary>The catalogue of resources: a tree of resources with a category and properties.</summary>
    public static class RecursosService
    {
        /// <summary>
        /// The LEFT JOIN keeps resources whose category id matches no category, such as imported
        /// ones stored with 0, and gives them a null Categoria. Descricao fills RecursoToEdit and
        /// has no property to fill in RecursoSimples.
        /// </summary>
        const string Select = @"SELECT r.Id, r.IdPai, r.Nome, r.Descricao, r.Localizacao, r.IdCategoria, c.Nome AS Categoria, r.Requisitavel
            FROM Recurso r LEFT JOIN CategoriaRecurso c ON c.Id = r.IdCategoria";

        public static Result<List<RecursoSimples>> GetAll()
        {
            using (var db = Connections.Open("InovarGlobal"))
            {
                // The rows are sorted by parent and then by name, so the children of a node come
                // together and in name order.
                return Result<List<RecursoSimples>>.FromOk(db.Query<RecursoSimples>(Select + " ORDER BY r.IdPai, r.Nome").ToList());
            }
        }

        /// <summary>The resource with its properties; a new resource under the parent when the id is 0.</summary>
        public static Result<RecursoToEdit> GetToEdit(int id, int idPai)
        {
            // Nothing is read for a new resource; it starts under the given parent and is
            // bookable.
            if (id == 0) return Result<RecursoToEdit>.FromOk(new RecursoToEdit { IdPai = idPai, Requisitavel = true });
            using (var db = Connections.Open("InovarGlobal"))
            {
                var recurso = db.Query<RecursoToEdit>(Select + " WHERE r.Id = @id", new { id }).FirstOrDefault();
                if (recurso == null) return Result<RecursoToEdit>.FromError("Recurso não encontrado.");
                recurso.Propriedades = db.Query<RecursoPropriedade>("SELECT Nome, Valor FROM RecursoPropriedade WHERE IdRecurso = @id ORDER BY Nome", new { id }).ToList();
                return Result<RecursoToEdit>.FromOk(recurso);
            }
        }

        public static Result<int> Save(RecursoToEdit recurso, string user, string ip)
        {
            if (recurso == null || string.IsNullOrWhiteSpace(recurso.Nome)) return Result<int>.FromError("O recurso tem de ter nome.");
            using (var db = Connections.Open("InovarGlobal"))
            using (var transaction = db.BeginTransaction())
            {
                var id = recurso.Id;
                // An id above 0 updates that row. Otherwise a new row is inserted, and
                // last_insert_rowid, run in the same command, returns its id for the properties
                // below.
                if (id > 0)
                    db.Execute(@"UPDATE Recurso SET IdPai = @IdPai, Nome = @Nome, Descricao = @Descricao, Localizacao = @Localizacao, IdCategoria = @IdCategoria,
                                 Requisitavel = @Requisitavel WHERE Id = @Id", recurso, transaction);
                else
                    id = db.ExecuteScalar<int>(@"INSERT INTO Recurso (IdPai, Nome, Descricao, Localizacao, IdCategoria, Requisitavel)
                                 VALUES (@IdPai, @Nome, @Descricao, @Localizacao, @IdCategoria, @Requisitavel); SELECT last_insert_rowid()", recurso, transaction);
                // Properties are replaced as a whole: all the old ones are deleted and only those
                // with a non-blank name are written back, so clearing a name drops that property.
                db.Execute("DELETE FROM RecursoPropriedade WHERE IdRecurso = @id", new { id }, transaction);
                foreach (var p in recurso.Propriedades.Where(p => !string.IsNullOrWhiteSpace(p.Nome)))
                    db.Execute("INSERT INTO RecursoPropriedade (IdRecurso, Nome, Valor) VALUES (@id, @Nome, @Valor)", new { id, p.Nome, p.Valor }, transaction);
                // Nothing is kept until this commit; an exception before it leaves the transaction
                // to be disposed without committing.
                transaction.Commit();
                return Result<int>.FromOk(id);
            }
        }

        /// <summary>Moves the resource under another; never under itself or one of its descendants.</summary>
        public static Result ChangePai(int id, int idPai, string user, string ip)
        {
            using (var db = Connections.Open("InovarGlobal"))
            {
                // Walks up from the new parent to the top, and a missing parent reads as 0. With 3
                // under 2 under 1, moving 1 under 3 visits 3, then 2, then 1, which is the
                // resource itself, so the move is refused; moving a resource under itself stops at
                // the first step.
                for (var atual = idPai; atual != 0; atual = db.ExecuteScalar<int?>("SELECT IdPai FROM Recurso WHERE Id = @atual", new { atual }) ?? 0)
                {
                    if (atual == id) return Result.FromError("Um recurso não pode ficar dentro de si próprio.");
                }
                // Only a changed row counts as success; an unknown id updates nothing.
                return db.Execute("UPDATE Recurso SET IdPai = @idPai WHERE Id = @id", new { id, idPai }) == 1 ? Result.FromOk() : Result.FromError("Recurso não encontrado.");
            }
        }

        /// <summary>Deletes a resource that has no resources under it nor bookings.</summary>
        public static Result Delete(int id)
        {
            using (var db = Connections.Open("InovarGlobal"))
            {
                // Both checks come before any delete, so a resource with children, or with
                // bookings in any state, is left untouched.
                if (db.ExecuteScalar<int>("SELECT count(*) FROM Recurso WHERE IdPai = @id", new { id }) > 0)
                    return Result.FromError("O recurso tem outros recursos.");
                if (db.ExecuteScalar<int>("SELECT count(*) FROM Requisicao WHERE IdRecurso = @id", new { id }) > 0)
                    return Result.FromError("O recurso tem requisições.");
                db.Execute("DELETE FROM RecursoPropriedade WHERE IdRecurso = @id; DELETE FROM Recurso WHERE Id = @id", new { id });
                return Result.FromOk();
            }
        }

        /// <summary>The names of the properties that resources have.</summary>
        public static Result<List<string>> GetAllNames()
        {
            using (var db = Connections.Open("InovarGlobal"))
            {
                return Result<List<string>>.FromOk(db.Query<string>("SELECT DISTINCT Nome FROM RecursoPropriedade ORDER BY Nome").ToList());
            }
        }

        public static Result<List<string>> GetLocalizacoes()
        {
            using (var db = Connections.Open("InovarGlobal"))
            {
                return Result<List<string>>.FromOk(db.Query<string>("SELECT DISTINCT Localizacao FROM Recurso WHERE IFNULL(Localizacao, '') <> '' ORDER BY Localizacao").ToList());
            }
        }

        /// <summary>The users who approve bookings, with their categories.</summary>
        public static Result<List<AprovadorCategoriaSimples>> GetUtilizadores()
        {
            using (var db = Connections.Open("InovarGlobal"))
            {
                // The tuple is filled by column position. Ordering by name and then by category,
                // and grouping in first-seen order, gives approvers sorted by name, each with
                // sorted categories; a user with no category row does not appear.
                return Result<List<AprovadorCategoriaSimples>>.FromOk(db.Query<(int Id, string Nome, string Categoria)>(
                        @"SELECT a.IdUtilizador, IFNULL(u.Nome, u.UserName), c.Nome FROM AprovadorCategoria a JOIN CategoriaRecurso c ON c.Id = a.IdCategoria
                          LEFT JOIN Utilizador u ON u.Id = a.IdUtilizador ORDER BY 2, 3")
                    .GroupBy(a => (a.Id, a.Nome))
                    .Select(g => new AprovadorCategoriaSimples { IdUtilizador = g.Key.Id, Nome = g.Key.Nome, Categorias = g.Select(a => a.Categoria).ToList() })
                    .ToList());
            }
        }

        /// <summary>The resources booked (pending or approved) in a time slot that overlaps the one given.</summary>
        public static Result<List<int>> GetIdsIndisponiveisParaRequisitar(DateTime inicio, DateTime fim, int? idRequisicaoExcluida)
        {
            using (var db = Connections.Open("InovarGlobal"))
            {
                // Two slots overlap when each starts before the other ends, so 10:00–11:00 and
                // 11:00–12:00 do not clash. Only pending (0) and approved (1) bookings count. The
                // excluded booking lets an edit ignore itself, and with null the id is compared
                // with 0.
                return Result<List<int>>.FromOk(db.Query<int>(
                    @"SELECT DISTINCT IdRecurso FROM Requisicao WHERE Estado IN (0, 1) AND Inicio < @fim AND Fim > @inicio AND Id <> IFNULL(@idRequisicaoExcluida, 0)",
                    new { inicio, fim, idRequisicaoExcluida }).ToList());
            }
        }

        /// <summary>
        /// Adds the resources of an Excel sheet whose first row names the columns Nome, Descricao,
        /// Localizacao and Categoria (an unknown category is created).
        /// </summary>
        public static Result<int> ImportarRecursos(Stream ficheiro, string user, string ip)
        {
            try
            {
                using (var livro = new XLWorkbook(ficheiro))
                using (var db = Connections.Open("InovarGlobal"))
                using (var transaction = db.BeginTransaction())
                {
                    var folha = livro.Worksheets.First();
                    // Header names are trimmed and matched without regard to case; a repeated
                    // header makes ToDictionary throw, which ends in the read error below.
                    var colunas = folha.Row(1).CellsUsed().ToDictionary(c => c.GetString().Trim(), c => c.Address.ColumnNumber, StringComparer.OrdinalIgnoreCase);
                    // Returning here disposes the transaction without committing it, so no row is
                    // written.
                    if (!colunas.ContainsKey("Nome")) return Result<int>.FromError("O ficheiro não tem a coluna Nome.");
                    // A column missing from the header reads as null for every row.
                    Func<IXLRow, string, string> valor = (linha, coluna) => colunas.TryGetValue(coluna, out var n) ? linha.Cell(n).GetString().Trim() : null;
                    var importados = 0;
                    foreach (var linha in folha.RowsUsed().Skip(1))
                    {
                        var nome = valor(linha, "Nome");
                        // Rows without a name are skipped and not counted.
                        if (string.IsNullOrEmpty(nome)) continue;
                        var categoria = valor(linha, "Categoria");
                        int? idCategoria = null;
                        // A category is looked up by its exact name and created when absent,
                        // inside the same transaction, so later rows with that name reuse the new
                        // id.
                        if (!string.IsNullOrEmpty(categoria))
                            idCategoria = db.ExecuteScalar<int?>("SELECT Id FROM CategoriaRecurso WHERE Nome = @categoria", new { categoria }, transaction)
                                ?? db.ExecuteScalar<int>("INSERT INTO CategoriaRecurso (Nome) VALUES (@categoria); SELECT last_insert_rowid()", new { categoria }, transaction);
                        // Imported resources go at the top of the tree and are bookable; a missing
                        // category is stored as 0.
                        db.Execute("INSERT INTO Recurso (IdPai, Nome, Descricao, Localizacao, IdCategoria, Requisitavel) VALUES (0, @nome, @descricao, @localizacao, @idCategoria, 1)",
                            new { nome, descricao = valor(linha, "Descricao"), localizacao = valor(linha, "Localizacao"), idCategoria = idCategoria ?? 0 }, transaction);
                        importados++;
                    }
                    transaction.Commit();
                    return Result<int>.FromOk(importados);
                }
            }
            catch (Exception ex) when (!(ex is OutOfMemoryException))
            {
                // Any failure except running out of memory, from an unreadable file to a failed
                // insert, gives this same error, and nothing is committed.
                return Result<int>.FromError("Não foi possível ler o ficheiro.");
            }
        }
    }
}
