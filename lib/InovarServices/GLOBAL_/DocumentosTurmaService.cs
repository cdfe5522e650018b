/*
 * Lists, reads, saves and deletes a class's documents in the DocumentoTurma table, scoped by class
 * and by application (AppItem, stored as its integer). The list carries only the metadata; the
 * file bytes are read separately by GetDocumentoFicheiro. GravaDocumento builds one parameter
 * object that serves both its update path and its insert path.
 */
using Dapper;
using InovarDal;
using InovarMais.Core.Shared;
using System;
using System.Collections.Generic;
using System.Linq;

namespace InovarServices.GLOBAL_
{
    public class DocumentoTurma
    {
        public int PK_DocumentoTurma { get; set; }
        public DateTime Data { get; set; }
        public string Entidade { get; set; }
        public string Assunto { get; set; }
        public string NomeFicheiro { get; set; }
        public bool Publicar { get; set; }
        public DateTime? PublicarAte { get; set; }
    }

    /// <summary>The documents of a class, with their files.</summary>
    public class DocumentosTurmaService
    {
        public List<DocumentoTurma> GetDocumentos(int idTurma, AppItem app)
        {
            using (var db = Connections.Open("InovarGlobal"))
            {
                // Newest first, without the file bytes.
                return db.Query<DocumentoTurma>(
                    @"SELECT PK_DocumentoTurma, Data, Entidade, Assunto, NomeFicheiro, Publicar, PublicarAte FROM DocumentoTurma
                      WHERE IdTurma = @idTurma AND App = @app ORDER BY Data DESC", new { idTurma, app = (int)app }).ToList();
            }
        }

        public byte[] GetDocumentoFicheiro(int id, int idTurma, AppItem app)
        {
            using (var db = Connections.Open("InovarGlobal"))
            {
                // All three conditions must match, so an id of another class or application gives
                // null, as does a missing id.
                return db.ExecuteScalar<byte[]>("SELECT Ficheiro FROM DocumentoTurma WHERE PK_DocumentoTurma = @id AND IdTurma = @idTurma AND App = @app",
                    new { id, idTurma, app = (int)app });
            }
        }

        /// <summary>Adds the document, or updates it when it has an id (keeping its file when none is sent).</summary>
        public int GravaDocumento(int idTurma, AppItem app, DocumentoTurma documento, byte[] ficheiro, string utilizador)
        {
            using (var db = Connections.Open("InovarGlobal"))
            {
                // One parameter object serves both statements; each uses the names it needs.
                var parameters = new
                {
                    documento.PK_DocumentoTurma, idTurma, app = (int)app, documento.Data, documento.Entidade, documento.Assunto,
                    documento.NomeFicheiro, documento.Publicar, documento.PublicarAte, ficheiro, utilizador
                };
                // A positive id means an existing row; 0 or less inserts a new one.
                if (documento.PK_DocumentoTurma > 0)
                {
                    // IFNULL keeps the stored name and file when null is sent, so metadata can be
                    // edited without uploading the file again; the row must also belong to the
                    // class.
                    db.Execute(@"UPDATE DocumentoTurma SET Data = @Data, Entidade = @Entidade, Assunto = @Assunto, Publicar = @Publicar,
                                 PublicarAte = @PublicarAte, Utilizador = @utilizador,
                                 NomeFicheiro = IFNULL(@NomeFicheiro, NomeFicheiro), Ficheiro = IFNULL(@ficheiro, Ficheiro)
                                 WHERE PK_DocumentoTurma = @PK_DocumentoTurma AND IdTurma = @idTurma", parameters);
                    // The id given is returned whether or not a row matched the update.
                    return documento.PK_DocumentoTurma;
                }
                // Inserts the row and returns its new id through last_insert_rowid on the same
                // connection.
                return db.ExecuteScalar<int>(@"INSERT INTO DocumentoTurma (IdTurma, App, Data, Entidade, Assunto, NomeFicheiro, Ficheiro, Publicar, PublicarAte, Utilizador)
                             VALUES (@idTurma, @app, @Data, @Entidade, @Assunto, @NomeFicheiro, @ficheiro, @Publicar, @PublicarAte, @utilizador);
                             SELECT last_insert_rowid()", parameters);
            }
        }

        public void DeleteDocumento(int id)
        {
            using (var db = Connections.Open("InovarGlobal"))
            {
                // Matches on the id alone, with no class or application condition.
                db.Execute("DELETE FROM DocumentoTurma WHERE PK_DocumentoTurma = @id", new { id });
            }
        }
    }
}
