/*
 * Applies a presentation callback to a stored resource link: it checks the payload, requires a
 * success status, loads the link by id and writes the presentation fields back. Errors come back
 * as Result values rather than exceptions, so the controller can answer with a 400 and the
 * message.
 */
using System.Collections.Generic;
using System.Data;
using galnevex.Services.Responses;
using static InovarDal.IdentDataConnection;
using InovarDal.IdentOrmModel;
using InovarServices.EnsinoBasico;
using ServiceStack.OrmLite;

namespace galnevex.API.EvtaVia.Services
{
    public class EvtaViaService
    {
        private static readonly Dictionary<NivelEnsino, string> _nivelLabels = new Dictionary<NivelEnsino, string>
        {
            { NivelEnsino.PrescolarRegular,    "Pré-escolar" },
            { NivelEnsino.PrimeiroCicloEBRegular, "1.º Ciclo" },
            { NivelEnsino.SegundoCicloEBRegular, "2.º Ciclo" },
            { NivelEnsino.TerceiroCicloEBRegular, "3.º Ciclo" },
            { NivelEnsino.SecundarioRegular,    "Secundário" }
        };
        public static string BuildPreText(int app, int idTurma, int idDisciplina)
        {
            return "";
        }

        public static Result SumariosRecursosCallback(int id, Models.EvtaViaCallbackModel model)
        {
            // A null model means the body was missing or could not be bound.
            if (model == null)
            {
                return Result.FromError("Payload inválido.");
            }

            // The comparison ignores case, so SUCCESS also passes. A null status fails and shows
            // as empty text in the message.
            if (!string.Equals(model.Status, "success", System.StringComparison.OrdinalIgnoreCase))
            {
                return Result.FromError($"Estado não tratado: {model.Status}");
            }

            // The connection is disposed when the block ends, and that includes the early return
            // when no link is found.
            using (IDbConnection conn = DBFactory.OpenDbConnection())
            {
                var link = conn.FirstOrDefault<SumarioRecursoLink>(x => x.Id == id);

                if (link == null)
                {
                    return Result.FromError($"Recurso não encontrado para id={id}.");
                }

                // Link, id and title are overwritten even when the payload leaves them null. The
                // thumbnail is set only when that object is present, so a missing thumbnail keeps
                // the stored value.
                link.Link = model.PresentationUrl;
                link.EvtaViaId = model.PresentationId;
                link.Descricao = model.Title;
                if (model.ThumbNail != null)
                {
                    link.ThumbnailBase64 = model.ThumbNail.Url;
                }
                conn.Save(link);
            }

            return Result.FromOk();
        }
    }
}
