/*
 * Drives the IGEFE export workflow: fetching data for a school year, validating, exporting,
 * consulting the running task, correcting, and reading or clearing history reports and files.
 * Access is gated by the class-level menu attribute, with per-action levels. Changing actions
 * (export, clearing an id, correcting) require Editar. Every service call that acts for the user
 * receives a ContextoUtilizador built by Contexto from the current identity.
 */
using System.Web.Http;
using galnevex.API.Common;
using galnevex.API.InovarAlunos.Security;
using galnevex.Integrations.IGEFE.Menu;
using galnevex.Services.Reports.Reports;
using galnevex.Services.Responses;

namespace galnevex.API.InovarAlunos.Controllers.IGEFE
{
    /// <summary>
    /// Administrators pass the menu check even without an explicit menu grant.
    /// </summary>
    [RoutePrefix("api/inovaralunos/igefe")]
    [AcessoMenuController(GrupoMenu, NomeMenu, AdministradorTemAcesso = true)]
    public class IgefeController : BaseApiController
    {
        private const string GrupoMenu = "Área Administrativa - Diversos";
        private const string NomeMenu = "IGEFE";

        [HttpGet]
        [Route("dados/{anoLetivo:int}")]
        [AcessoMenu]
        public IHttpActionResult GetDados(int anoLetivo)
        {
            return Ok(IgefeExportacaoService.GetDados(anoLetivo, Contexto()));
        }

        [HttpGet]
        [Route("historico/relatorio/{id:int}")]
        [AcessoMenu]
        public IHttpActionResult GetRelatorio(int id)
        {
            return Ok(IgefeExportacaoService.GetRelatorio(id));
        }
        
        [HttpGet]
        [Route("historico/relatorio/pdf/{id:int}/{anoLetivo:int}")]
        [AcessoMenu(GrupoMenu, NomeMenu, RecusaSemConteudo = true)]
        public IHttpActionResult GetRelatorioPdf(int id, int anoLetivo)
        {
            var texto = IgefeExportacaoService.GetRelatorio(id).Value;

            // An empty or whitespace-only report text skips PDF generation and produces the
            // no-content response.
            if (string.IsNullOrWhiteSpace(texto))
                return this.PDFOrNoContent(null);

            // The title spans the school year and the next one, so anoLetivo N gives "N/N+1".
            var pdfObj = RelatorioErrosTexto.Pdf($"RELATÓRIO IGEFE - {anoLetivo}/{anoLetivo+1}", texto);
            return this.PDFOrNoContent(pdfObj);
        }

        [HttpGet]
        [Route("historico/ficheiro/{id:int}")]
        [AcessoMenu(RecusaSemConteudo = true)]
        public IHttpActionResult GetFicheiro(int id)
        {
            // The file is returned as a zip, or as no content when the service returns nothing.
            return this.FileOrNoContent(IgefeExportacaoService.GetFicheiro(id), "application/zip");
        }

        [HttpPost]
        [Route("historico/limparidigefe/{id:int}")]
        [AcessoMenu(NivelAcessoMenu.Editar)]
        public IHttpActionResult LimparIdIgefe(int id)
        {
            return Ok(IgefeExportacaoService.LimparIdIgefe(id, Contexto()));
        }

        [HttpPost]
        [Route("validar/{anoLetivo:int}")]
        [AcessoMenu]
        public IHttpActionResult Validar(int anoLetivo)
        {
            return Ok(IgefeValidacaoService.IniciarValidacao(anoLetivo, Contexto()));
        }

        [HttpPost]
        [Route("exportar")]
        [AcessoMenu(NivelAcessoMenu.Editar)]
        public IHttpActionResult Exportar(PedidoExportacao pedido)
        {
            return Ok(IgefeExportacaoService.IniciarExportacao(pedido, Contexto()));
        }

        [HttpGet]
        [Route("tarefa")]
        [AcessoMenu]
        public IHttpActionResult GetTarefa()
        {
            return Ok(IgefeTarefasService.Consultar());
        }

        [HttpPost]
        [Route("corrigir")]
        [AcessoMenu(NivelAcessoMenu.Editar)]
        public IHttpActionResult Corrigir(PedidoCorrecao pedido)
        {
            return Ok(IgefeCorrecaoService.Corrigir(pedido, Contexto()));
        }

        private ContextoUtilizador Contexto()
        {
            // Computed per request, so a user who only has read access still gets a context, with
            // PodeExportar false.
            var editar = AcessoMenuAttribute.TemAcesso(User, GrupoMenu, NomeMenu, NivelAcessoMenu.Editar, true);
            var utilizadorLog = $"{User.Identity.UserId} » {User.Identity.UserName} ({User.Identity.Perfil})";
            // The log label is cut to at most 50 characters. For example, "12 » name (Perfil)" is
            // kept whole, while a long user name is truncated at character 50.
            if (utilizadorLog.Length > 50) utilizadorLog = utilizadorLog.Substring(0, 50);
            return new ContextoUtilizador
            {
                IdUtilizador = User.Identity.UserId,
                Utilizador = User.Identity.UserName,
                UtilizadorLog = utilizadorLog,
                Ip = User.Identity.IP,
                PodeExportar = editar,
                EInovar = User.E_INOVAR()
            };
        }
    }
}
