using GalmelioMais.Core.Shared;
using galnevex.Services.Responses;
using galnevex.API.Models;
using GalmelioServices.GLOBAL_;
using System.Collections.Generic;
using System.Linq;
using GalmelioServices;

namespace galnevex.API.Services.GalmelioAlunos
{
    public class DocumentosAlunoTurmaService
    {
        public static bool PertenceMunicipio()
        {
            var serv = new ConfigGalmelioAlunosManager(AppItem.Alunos);
            return serv.Municipio_DalroTec();
        }

        public static Result<List<DocumentoPublico>> GetDocumentos(int idAluno, int idTurma, int app)
        {
            if (idAluno == 0 && idTurma == 0) return Result<List<DocumentoPublico>>.FromError("");

            var items = new List<DocumentoPublico>();

            if (idAluno <= 0 && idTurma > 0)
            {
                var data = new DocumentosTurmaService().GetDocumentos(idTurma, (AppItem)app);
                if (!data.Any())
                    return Result<List<DocumentoPublico>>.FromError("");

                items = data.Select(x => new DocumentoPublico(x.PK_DocumentoTurma, x.Data, x.Entidade, x.Assunto, x.NomeFicheiro, x.Publicar, x.PublicarAte, false, false)).ToList();
            }

            return Result<List<DocumentoPublico>>.FromOk(items);
        }

        public static byte[] GetFicheiroDocumento(int id, int idTurma, int app)
        {
            return new GalmelioServices.GLOBAL_.DocumentosTurmaService().GetDocumentoFicheiro(id, idTurma, (AppItem)app);
        }

        public static Result Delete(DocumentoToDelete doc, int idUser, string ip)
        {
            if (doc.Id == 0) return Result.FromError("Não existe documento.");

            try
            {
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
