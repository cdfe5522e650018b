/*
 * Stores and reads the links and files attached to summaries in the SumarioRecursoLink table
 * through OrmLite. The file bytes are kept by FileManagerService, and a row points to them through
 * IdFicheiro. Save and SaveFicheiro check the incoming DTO and then both call Grava, which builds
 * a new row from the DTO and saves it; ToDto maps rows back out for reading. Invalid input and
 * missing rows come back as failed Result values with a Portuguese message. Each method opens its
 * own connection.
 */
using galnevex.Services.Responses;
using InovarDal;
using InovarDal.IdentOrmModel;
using InovarMais.Core.Shared;
using InovarServices.DALDTOs;
using ServiceStack.OrmLite;
using System;
using System.Collections.Generic;
using System.Linq;

namespace InovarServices.GLOBAL_.SumariosRecursos
{
    /// <summary>The resources (links and files) of summaries.</summary>
    public static class SumariosRecursosService
    {
        /// <summary>The resources of the summary, or of the joint lessons with that key when it is given.</summary>
        public static Result<List<SumarioRecurso>> GetRecursosSumario(AppItem app, TipoSumarioEnum tipoSumario, int idSumario, string keyAulasConjuntas)
        {
            using (var db = IdentDataConnection.DBFactory.OpenDbConnection())
            {
                // Both branches filter by app. With a non-empty key, the summary id and type are
                // ignored and every resource sharing that joint-lessons key matches; otherwise the
                // match is on summary id plus type.
                var recursos = db.Select<SumarioRecursoLink>(r => r.App == (int)app && (string.IsNullOrEmpty(keyAulasConjuntas)
                    ? r.IdSumario == idSumario && r.TipoSumario == (int)tipoSumario
                    : r.IdAulasConjuntas == keyAulasConjuntas));
                // Oldest first, ordered by Data.
                return Result<List<SumarioRecurso>>.FromOk(recursos.OrderBy(r => r.Data).Select(ToDto).ToList());
            }
        }

        /// <summary>The file of a file resource; null for a link or an unknown resource.</summary>
        public static byte[] GetFicheiro(int id, int app)
        {
            using (var db = IdentDataConnection.DBFactory.OpenDbConnection())
            {
                var recurso = db.FirstOrDefault<SumarioRecursoLink>(r => r.Id == id && r.App == app);
                // The null-conditional makes this true both when no row matches and when the row
                // has no file (a link), so in both cases null comes back without the file store
                // being called.
                return recurso?.IdFicheiro == null ? null : FileManagerService.TryGetFile(recurso.IdFicheiro.Value);
            }
        }

        /// <summary>Adds a link resource, or updates the one with that id.</summary>
        public static Result<int> Save(SumarioRecurso recurso, string user, string ip)
        {
            // A null DTO, a summary id of 0 or less, or a blank or whitespace link is rejected
            // before any database work is done.
            if (recurso == null || recurso.IdSumario <= 0 || string.IsNullOrWhiteSpace(recurso.Link))
                return Result<int>.FromError("O recurso tem de ter sumário e ligação.");
            // A null file id marks the row as a link.
            return Grava(recurso, null, user, ip);
        }

        /// <summary>Adds a file resource with its file.</summary>
        public static Result<int> SaveFicheiro(SumarioRecurso recurso, byte[] ficheiro, string user, string ip)
        {
            if (recurso == null || recurso.IdSumario <= 0 || ficheiro == null || ficheiro.Length == 0)
                return Result<int>.FromError("O recurso tem de ter sumário e ficheiro.");
            // The file is stored first, and the id that SaveFile returns becomes the row's
            // IdFicheiro.
            return Grava(recurso, FileManagerService.SaveFile(recurso.NomeFicheiro, ficheiro), user, ip);
        }

        /// <summary>
        /// Changes only the description and the user stamp of a stored resource; every other column
        /// keeps the value it already has.
        /// </summary>
        public static Result UpdateDescricao(SumarioRecurso recurso, string user, string ip)
        {
            using (var db = IdentDataConnection.DBFactory.OpenDbConnection())
            {
                // A null DTO is treated the same as an id that is not found.
                var link = recurso == null ? null : db.GetByIdParam<SumarioRecursoLink>(recurso.Id);
                if (link == null) return Result.FromError("Recurso não encontrado.");
                link.Descricao = recurso.Descricao;
                link.Utilizador = EnsinoBasico.UtilService.BuildBySubSonic(user, ip, 250);
                db.Update(link);
                return Result.FromOk();
            }
        }

        /// <summary>Deletes the resource, with its file.</summary>
        public static Result Delete(SumarioRecurso recurso, string user, string ip)
        {
            using (var db = IdentDataConnection.DBFactory.OpenDbConnection())
            {
                var link = recurso == null ? null : db.GetByIdParam<SumarioRecursoLink>(recurso.Id);
                if (link == null) return Result.FromError("Recurso não encontrado.");
                // The row is removed first, then the stored file when the row pointed to one.
                db.Delete<SumarioRecursoLink>(r => r.Id == link.Id);
                if (link.IdFicheiro != null) FileManagerService.DeleteFiles(new List<int> { link.IdFicheiro.Value });
                return Result.FromOk();
            }
        }

        /// <summary>
        /// Every column is taken from the DTO, except IdFicheiro (from the argument), Utilizador
        /// (rebuilt from user and ip) and Data, which becomes the current time when the DTO left it
        /// at DateTime.MinValue.
        /// </summary>
        static Result<int> Grava(SumarioRecurso recurso, int? idFicheiro, string user, string ip)
        {
            using (var db = IdentDataConnection.DBFactory.OpenDbConnection())
            {
                var link = new SumarioRecursoLink
                {
                    Id = recurso.Id, IdSumario = recurso.IdSumario, TipoSumario = (int)recurso.TipoSumario, App = recurso.App,
                    Descricao = recurso.Descricao, Link = recurso.Link, Data = recurso.Data == DateTime.MinValue ? DateTime.Now : recurso.Data,
                    Origem = recurso.Origem, ThumbnailBase64 = recurso.ThumbnailBase64, TipoRecurso = recurso.TipoRecurso,
                    NomeFicheiro = recurso.NomeFicheiro, IdAulasConjuntas = recurso.IdAulasConjuntas, IdFicheiro = idFicheiro,
                    Utilizador = EnsinoBasico.UtilService.BuildBySubSonic(user, ip, 250)
                };
                db.Save(link);
                // link.Id is read after Save, so the caller receives the key that the save leaves
                // on the row.
                return Result<int>.FromOk(link.Id);
            }
        }

        /// <summary>
        /// IdFicheiro is not copied out; a resource's file is fetched through GetFicheiro by
        /// resource id.
        /// </summary>
        static SumarioRecurso ToDto(SumarioRecursoLink r) => new SumarioRecurso
        {
            Id = r.Id, IdSumario = r.IdSumario, TipoSumario = (TipoSumarioEnum)r.TipoSumario, App = r.App, Descricao = r.Descricao, Link = r.Link,
            Data = r.Data, Origem = r.Origem, ThumbnailBase64 = r.ThumbnailBase64, TipoRecurso = r.TipoRecurso, NomeFicheiro = r.NomeFicheiro,
            IdAulasConjuntas = r.IdAulasConjuntas
        };
    }
}
