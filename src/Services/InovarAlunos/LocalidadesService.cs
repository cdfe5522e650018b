/*
 * Validates postal codes and lists districts, municipalities and parishes as Result values for
 * filling address fields. Validation delegates to UtilService and maps its positional string
 * result into a CodigoPostal. The three lookups query the MISI tables with SubSonic query
 * builders. Municipalities and parishes are filtered by a code prefix: the caller passes a parent
 * code and gets the rows whose code starts with it. Every list is sorted by name.
 */
using galnevex.Services.Models;
using galnevex.Services.Responses;
using InovarDal.DALMISI;
using InovarMais.Core.Extensions.Data;
using InovarServices.GLOBAL_;
using ServiceStack.Common;
using SubSonic;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;

namespace galnevex.API.Services.InovarAlunos
{
    public class LocalidadesService
    {
        public static Result<CodigoPostal> ValidaCodigoPostal(CodigoPostal model)
        {
            // Only CodPostal4 is required; CodPostal3 and Localidade are passed through as given,
            // even when empty.
            if (model == null || string.IsNullOrWhiteSpace(model.CodPostal4))
            {
                return Result<CodigoPostal>.FromError();
            }

            var codigo = new UtilService().ValidaCodigoPostal(model.CodPostal4, model.CodPostal3, model.Localidade);
            // An empty result means the combination was not found.
            if (!codigo.Any())
            {
                return Result<CodigoPostal>.FromError();
            }

            // The result is positional: index 0 is the id, converted with ToInt, and indexes 1 to
            // 3 are the two code parts and the locality.
            return Result<CodigoPostal>.FromOk(new CodigoPostal
            {
                Id_CodigoPostal = codigo[0].ToInt(),
                CodPostal4 = codigo[1],
                CodPostal3 = codigo[2],
                Localidade = codigo[3]
            });
        }

        public static Result<List<DistConcFreg>> GetDistritos()
        {
            // The aliases Id, Codigo and Nome match the DistConcFreg properties, which is what
            // lets ExecuteTypedList fill them.
            return Result<List<DistConcFreg>>.FromOk(
                DB.Select(
                    Distritos_Misi.Columns.Pk_DistritosMISI + " Id",
                    Distritos_Misi.Columns.CodDist + " Codigo",
                    Distritos_Misi.Columns.Distrito + " Nome").From(Distritos_Misi.Schema).OrderAsc(Distritos_Misi.Columns.Distrito).ExecuteTypedList<DistConcFreg>());
        }

        public static Result<List<DistConcFreg>> GetConcelhos(string codDistrito)
        {
            // The prefix match means, for example, that "01" returns every municipality whose code
            // starts with "01". A null codDistrito concatenates to "%", which matches all rows.
            return Result<List<DistConcFreg>>.FromOk(
                DB.Select(
                        Concelhos_Misi.Columns.Pk_ConcelhosMISI + " Id",
                        Concelhos_Misi.Columns.CodConc + " Codigo",
                        Concelhos_Misi.Columns.Concelho + " Nome").From(Concelhos_Misi.Schema).Where(Concelhos_Misi.Columns.CodConc)
                    .Like(codDistrito + "%").OrderAsc(Concelhos_Misi.Columns.Concelho).ExecuteTypedList<DistConcFreg>());
        }

        public static Result<List<DistConcFreg>> GetFreguesias(string codConcelho)
        {
            // Parishes are read as a DataSet instead of a typed list because each name may need a
            // prefix added per row.
            var freguesias = (from DataRow item in DB.Select().From(Freguesias_Misi.Schema)
                    .Where(Freguesias_Misi.Columns.CodFreg).Like(codConcelho + "%")
                    .OrderAsc(Freguesias_Misi.Columns.Freguesia).ExecuteDataSet().Tables[0].Rows
                let extinct = string.Equals(item.Try(Freguesias_Misi.Columns.Observacoes), "extinta", StringComparison.InvariantCultureIgnoreCase)
                select new DistConcFreg
                {
                    // Try falls back to 0 when the key column has no usable value.
                    Id = item.Try(Freguesias_Misi.Columns.Pk_FreguesiasMISI, 0),
                    Codigo = item.Try(Freguesias_Misi.Columns.CodFreg),
                    Nome = $"{(extinct ? "(Extinta) " : "")}{item.Try(Freguesias_Misi.Columns.Freguesia)}",
                }).ToList();
            return Result<List<DistConcFreg>>.FromOk(freguesias);
        }
    }
}
