/*
 * Exposes receipt (recibo) endpoints for a given year: listing, last number, saving, deleting,
 * Excel export, plus an entity lookup by NIF. Each action creates its own RecibosService and wraps
 * the outcome in a Result. Validation failures still return HTTP 200, with a false Result carrying
 * a message, so clients must read the Result flag rather than the status code. Save runs its
 * checks in a fixed order and reaches SaveRecibo only when all of them pass.
 */
using galnevex.API.InovarAlunos.Controllers;
using InovarServices.GLOBAL_;
using ContabilidadeDAL.DAL;
using galnevex.Services.Responses;
using System;
using System.Collections.Generic;
using System.Data;
using System.Web.Http;

namespace galnevex.API.GalmelioContabilidade.Controllers
{
    [RoutePrefix("api/inovaralunos/contabilidade/recibos")]
    public class RecibosController : BaseApiController
    {
        [HttpGet, Route("lista/{ano}")]
        public IHttpActionResult GetListaRecibos(int ano)
        {
            var service = new RecibosService();

            // Every RecibosService call in this controller except DeleteRecibo passes the constant
            // 1 as its first argument; only the year comes from the route.
            var list = service.GetListaRecibos(1, ano);

            var r = new Result<List<ContabilidadeDAL.DALDTOs.DTORecibo>>(true, "", list);

            return Ok(r);
        }

        [HttpGet, Route("ultimoNumero/{ano}")]
        public IHttpActionResult GetUltimoNumeroRecibo(int ano)
        {
            var service = new RecibosService();

            int ultimo = service.GetUltimoNumeroRecibo(1, ano);

            var r = new Result<int>(true, "", ultimo);

            return Ok(r);
        }


        [HttpPost, Route("save/{ano}")]
        public IHttpActionResult Save(ContabilidadeDAL.DALDTOs.DTORecibo info, int ano)
        {
            var service = new RecibosService();


            // On each validation failure below, the submitted DTO is returned unchanged as the
            // Result's data.
            if (String.IsNullOrWhiteSpace(info.Numero_Recibo))
            {
                var msg = "Número de Recibo inválido.";
                var result = new Result<ContabilidadeDAL.DALDTOs.DTORecibo>(false, msg, info);
                return Ok(result);
            }

            // The duplicate check receives the record's own PK_Recibo together with the number. It
            // runs before the date and entity checks, so a duplicate number is reported even when
            // other fields are also invalid.
            bool jaExiste = service.CheckNumReciboJaExiste(1, ano, info.PK_Recibo, info.Numero_Recibo);
            if (jaExiste)
            {
                var msg = "Já existe este Número de Recibo.";
                var result = new Result<ContabilidadeDAL.DALDTOs.DTORecibo>(false, msg, info);
                return Ok(result);
            }


            // Data_Recibo is a string, and DateTime.TryParse uses the current culture, so which
            // formats are accepted depends on the server's culture settings.
            if (!DateTime.TryParse(info.Data_Recibo, out DateTime dtData_Recibo))
            {
                var msg = "Data do Recibo inválida.";
                var result = new Result<ContabilidadeDAL.DALDTOs.DTORecibo>(false, msg, info);
                return Ok(result);
            }

            // The NIF is optional: an empty string or "0" skips validation, and any other value
            // must pass UtilService.ValidaNIF.
            if(info.NIF_Entidade != "" && info.NIF_Entidade != "0")
            {
                if(UtilService.ValidaNIF(info.NIF_Entidade, true) == false)
                {
                    var msg = "NIF inválido.";
                    var result = new Result<ContabilidadeDAL.DALDTOs.DTORecibo>(false, msg, info);
                    return Ok(result);
                }
            }

            if (String.IsNullOrWhiteSpace(info.Nome_Entidade))
            {
                var msg = "Nome Entidade inválido.";
                var result = new Result<ContabilidadeDAL.DALDTOs.DTORecibo>(false, msg, info);
                return Ok(result);
            }

            // "0" is treated like a blank value, so a placeholder selection of "0" fails with the
            // same message as an empty field.
            if (String.IsNullOrWhiteSpace(info.Forma_Pagamento) || info.Forma_Pagamento == "0")
            {
                var msg = "Forma de Pagamento inválida.";
                var result = new Result<ContabilidadeDAL.DALDTOs.DTORecibo>(false, msg, info);
                return Ok(result);
            }

            UtilService.CDateMinha(info.Data_Recibo);

            int nId = service.SaveRecibo(1, ano, info, UserIdentity.UserName);

            // The id returned by SaveRecibo replaces PK_Recibo in the echoed DTO, which gives the
            // client the key of the stored record.
            info.PK_Recibo = nId;

            var r = new Result<ContabilidadeDAL.DALDTOs.DTORecibo>(true, "", info);

            return Ok(r);
        }


        [HttpPost, Route("delete")]
        public IHttpActionResult Delete([FromBody] int id)
        {
            // Unlike the other actions, the year passed to DeleteRecibo comes from the server
            // clock rather than from the route.
            int ano = DateTime.Today.Year;
            var service = new RecibosService();

            service.DeleteRecibo(id, ano, UserIdentity.UserName);

            var r = new Result<int>(true, "", id);

            return Ok(r);
        }

        [HttpGet, Route("excel/{ano:int}")]
        public IHttpActionResult GetExcel(int ano)
        {
            var service = new RecibosService();

            var list = service.GetListaRecibos(1, ano);


            var dtaExcel = new DataTable();

            // Every column is typed string, and the loop below adds values by position, so this
            // column order must match the argument order in Rows.Add.
            dtaExcel.Columns.Add("Nº Recibo", typeof(string));
            dtaExcel.Columns.Add("Data", typeof(string));
            dtaExcel.Columns.Add("NIF", typeof(string));
            dtaExcel.Columns.Add("Entidade", typeof(string));
            dtaExcel.Columns.Add("Descricao", typeof(string));
            dtaExcel.Columns.Add("Valor", typeof(string));
            dtaExcel.Columns.Add("Pagamento", typeof(string));
            dtaExcel.Columns.Add("Nº Cheque", typeof(string));
            dtaExcel.AcceptChanges();


            // An empty list leaves the table with its columns but no rows.
            foreach (var r in list)
            {
                dtaExcel.Rows.Add(r.Numero_Recibo, r.Data_Recibo, r.NIF_Entidade, r.Nome_Entidade, r.Descricao_Recibo, r.Valor_Recibo,
                    r.Forma_Pagamento, r.Numero_Cheque);
            }

            var utilService = new UtilService();

            byte[] ms = utilService.ExportToNewByteArrayExcel(dtaExcel);

            return this.FileOrNoContent(ms, "application/octet-stream");
        }

        //Fornecedor/nif/
        [HttpGet, Route("Fornecedor/nif/{nif}")]
        public IHttpActionResult GetFornecedorNIF(string nif)
        {
            var nifn = 0;
            // The NIF must parse as an int, so input with non-digits, such as "12a", is rejected
            // before any lookup.
            if (!int.TryParse(nif, out nifn))
            {
                return Ok(new Result<ContabilidadeDAL.DALDTOs.DTOFornecedor>(false, "NIF inválido", null));
            }
            var fs = new FornecedorService();
            var forn = fs.GetDadosFornecedorPeloNIF(nifn);
            // A PK_Fornecedor of 0 on the returned object is treated as "no entity with this NIF".
            if (forn.PK_Fornecedor==0)
            {
                return Ok(new Result<ContabilidadeDAL.DALDTOs.DTOFornecedor>(false, "Não existe nenhuma Entidade com este NIF", null));
            }

            var r = new Result<ContabilidadeDAL.DALDTOs.DTOFornecedor>(true, "", forn);
            return Ok(r);
        }

    }
}
