/*
 * Saves, reads and deletes byte contents in the Ficheiro table, each call on its own connection; a
 * file is known by the id that SaveFile returns.
 */
using Dapper;
using InovarDal;
using System.Collections.Generic;

namespace InovarServices
{
    /// <summary>Files kept in the database by id.</summary>
    public static class FileManagerService
    {
        public static int SaveFile(string nome, byte[] conteudo)
        {
            using (var db = Connections.Open("InovarGlobal"))
            {
                // last_insert_rowid on the same connection gives the id of the row just inserted.
                return db.ExecuteScalar<int>("INSERT INTO Ficheiro (Nome, Conteudo) VALUES (@nome, @conteudo); SELECT last_insert_rowid()", new { nome, conteudo });
            }
        }

        /// <summary>The file's bytes; null when there is none with that id.</summary>
        public static byte[] TryGetFile(int id)
        {
            using (var db = Connections.Open("InovarGlobal"))
            {
                return db.ExecuteScalar<byte[]>("SELECT Conteudo FROM Ficheiro WHERE Id = @id", new { id });
            }
        }

        public static void DeleteFiles(List<int> ids)
        {
            using (var db = Connections.Open("InovarGlobal"))
            {
                // Dapper expands the list into the IN clause; ids with no row are ignored.
                db.Execute("DELETE FROM Ficheiro WHERE Id IN @ids", new { ids });
            }
        }
    }
}
