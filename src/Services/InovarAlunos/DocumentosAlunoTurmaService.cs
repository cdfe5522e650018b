/*
 * Serves class documents for an app: listing, file download, saving and deleting, all delegated to
 * DocumentosTurmaService. Every entry point also accepts a student id. Only requests with no
 * positive student id and a positive class id reach the data layer; student-scoped requests get an
 * empty list, an error or a no-op.
 */
using InovarMais.Core.Shared;
using galnevex.Services.Responses;
using galnevex.API.Models;
using InovarServices.GLOBAL_;
using System.Collections.Generic;
using System.Linq;
using UtilService = InovarServices.EnsinoBasico.UtilService;
using InovarServices;

namespace galnevex.API.Services.InovarAlunos
{
    public class DocumentosAlunoTurmaService
    {
        public static bool PertenceMunicipio()
        {
            var serv = new ConfigInovarAlunosManager(AppItem.Alunos);
            return serv.Municipio_DalroTec();
        }

        public static Result<List<DocumentoPublico>> GetDocumentos(int idAluno, int idTurma, int app)
        {
            // Both ids being zero is the only up-front error. For example, idAluno=5 with
            // idTurma=3 skips the branch below and returns success with an empty list.
            if (idAluno == 0 && idTurma == 0) return Result<List<DocumentoPublico>>.FromError("");

            var items = new List<DocumentoPublico>();

            if (idAluno <= 0 && idTurma > 0)
            {
                var data = new DocumentosTurmaService().GetDocumentos(idTurma, (AppItem)app);
                // A class with no documents is reported as an error with an empty message, not as
                // an empty success.
                if (!data.Any())
                    return Result<List<DocumentoPublico>>.FromError("");

                // The two trailing false arguments are fixed for every class document.
                items = data.Select(x => new DocumentoPublico(x.PK_DocumentoTurma, x.Data, x.Entidade, x.Assunto, x.NomeFicheiro, x.Publicar, x.PublicarAte, false, false)).ToList();
            }

            return Result<List<DocumentoPublico>>.FromOk(items);
        }

        public static byte[] GetFicheiroDocumento(int id, int idTurma, int app)
        {
            return new InovarServices.GLOBAL_.DocumentosTurmaService().GetDocumentoFicheiro(id, idTurma, (AppItem)app);
        }

        /// <summary>
        /// Saves a class's document with its file (a student's documents are not kept here).
        /// </summary>
        public static Result Save(DocumentoToSave dados, byte[] ficheiro, string userName, string ip)
        {
            if (dados?.Documento == null) return Result.FromError("Não existe documento.");
            // Rejects student-scoped saves (idAluno > 0) and missing or non-positive class ids,
            // which also guarantees that idTurma.Value below is non-null.
            if ((dados.idAluno != null && dados.idAluno > 0) || dados.idTurma == null || dados.idTurma <= 0)
                return Result.FromError("Não foi possível gravar o documento.");

            var documento = dados.Documento;
            // documento.Id goes into PK_DocumentoTurma, while the file name comes from dados
            // rather than from the document.
            new DocumentosTurmaService().GravaDocumento(dados.idTurma.Value, dados.App, new DocumentoTurma
            {
                PK_DocumentoTurma = documento.Id,
                Data = documento.Data,
                Entidade = documento.Entidade,
                Assunto = documento.Assunto,
                NomeFicheiro = dados.NomeFicheiro,
                Publicar = documento.Publicar,
                PublicarAte = documento.PublicarAte
            }, ficheiro, UtilService.BuildBySubSonic(userName, ip, 250));
            return Result.FromOk();
        }

        public static Result Delete(DocumentoToDelete doc, int idUser, string ip)
        {
            if (doc.Id == 0) return Result.FromError("Não existe documento.");

            try
            {
                // Deletion happens only for class-scoped requests; otherwise the method returns
                // success without deleting anything. Any exception from the delete becomes a
                // generic error result.
                if ((doc.idAluno == null || doc.idAluno <= 0) && doc.idTurma != null && doc.idTurma > 0)
                {
                    new DocumentosTurmaService().DeleteDocumento(doc.Id);
                }

                return Result.FromOk();
            }
            catch
            {
                return Result.FromError("Não foi possível eliminar o documento.");
            }
        }

    }
}
