/*
 * Reads and saves the mapping between the application's parishes and SIOE parish names, and
 * supplies district, council and parish lists as DistConcFreg items for selection. GetAll joins
 * the stored mappings with parish names from the Me_Freguesia table, and Save writes edited
 * mappings back.
 */
using InovarMais.Core.Extensions.Collections;
using InovarMais.Core.Extensions.Data;
using galnevex.API.Models.InovarPessoal.SIOE;
using System.Linq;
using InovarServices;
using galnevex.Services.Responses;
using InovarServices.GLOBAL_;
using System.Collections.Generic;

namespace galnevex.API.Services.InovarPessoal
{
    public class SIOEService
    {
        #region Freguesias
        public static Result<List<FreguesiasSIOE>> GetAll()
        {
            var items = new List<FreguesiasSIOE>();

            var data = SIOEFreguesiasService.GetAll();
            if (data == null || !data.Any()) return Result<List<FreguesiasSIOE>>.FromOk(items);

            // Loads the whole Me_Freguesia table once and indexes it by PK_MEFreguesia, so each
            // mapping's name is a dictionary lookup rather than a query per row.
            var dt = InovarDal.DALPESSOAL.DB.Select().From(InovarDal.DALPESSOAL.Me_Freguesia.Schema).ExecuteDataSet().Tables[0];

            var dict = dt.ToDictionary("PK_MEFreguesia", "Freguesia");

            foreach (var f in data)
            {
                items.Add(new FreguesiasSIOE()
                {
                    Id = f.Id,
                    IdFreguesia = f.IdFreguesia,
                    FreguesiaInovar = dict.Try(f.IdFreguesia, ""),
                    FreguesiaCorrespondencia = f.Freguesia
                });
            }

            return Result<List<FreguesiasSIOE>>.FromOk(items);
        }

        public static Result<List<galnevex.Services.Models.DistConcFreg>> GetDistritos()
        {
            var dataDtt = new ComboBoxService().DaListaDistritos();

            return Result<List<galnevex.Services.Models.DistConcFreg>>.FromOk(dataDtt.Select(d => new galnevex.Services.Models.DistConcFreg()
            {
                Id = d.PK_Distrito,
                Codigo = d.Codigo_ME,
                Nome = d.Distrito
            }).ToList());
        }

        public static Result<List<galnevex.Services.Models.DistConcFreg>> GetConcelhos(int idDistrito)
        {
            var dataDtt = new ComboBoxService().DaListaConcelhos(idDistrito);

            // Concelhos carry no code, so Codigo keeps its default value.
            return Result<List<galnevex.Services.Models.DistConcFreg>>.FromOk(dataDtt.Select(c => new galnevex.Services.Models.DistConcFreg()
            {
                Id = c.PK_Concelho,
                Nome = c.Concelho
            }).ToList());
        }

        public static Result<List<galnevex.Services.Models.DistConcFreg>> GetFreguesias(int idConcelho)
        {
            var dataDtt = new ComboBoxService().DaListaFreguesias(idConcelho);

            return Result<List<galnevex.Services.Models.DistConcFreg>>.FromOk(dataDtt.Select(f => new galnevex.Services.Models.DistConcFreg()
            {
                Id = f.PK_Freguesia,
                Codigo = f.CodFreg,
                Nome = f.Freguesia
            }).ToList());
        }

        public static Result Save(List<FreguesiasSIOE> items)
        {
            // A null or empty list is a successful no-op.
            if (items == null || !items.Any()) return Result.FromOk();

            foreach (var item in items)
            {
                // Id > 0 marks an existing mapping, and only its correspondence text is updated;
                // otherwise a new mapping is added for IdFreguesia, with no duplicate check here.
                if (item.Id > 0)
                {
                    SIOEFreguesiasService.Update(item.Id, item.FreguesiaCorrespondencia);
                }
                else
                {
                    SIOEFreguesiasService.Add(item.IdFreguesia, item.FreguesiaCorrespondencia);
                }
            }

            return Result.FromOk();
        }
        #endregion
    }
}
