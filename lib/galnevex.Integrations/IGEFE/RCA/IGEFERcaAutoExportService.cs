using galnevex.Services.Responses;

namespace galnevex.Integrations.IGEFE.RCA
{
    using galnevex.Integrations.IGEFE.Menu;

    /// <summary>The portal's request: the year to export and the portal's id for it.</summary>
    public class PedidoExportacaoRca
    {
        public int AnoLetivo { get; set; }
        public string IdIgefe { get; set; }
    }

    public class RespostaRca
    {
        public int IdExportacao { get; set; }
        public string UrlFicheiro { get; set; }
    }

    /// <summary>The export the IGEFE portal asks for itself: done as a user's would be, marked with the portal's id.</summary>
    public static class IGEFERcaAutoExportService
    {
        public static Result<RespostaRca> Executar(PedidoExportacaoRca pedido, string ip, string urlBaixarFicheiro)
        {
            if (pedido == null || pedido.AnoLetivo <= 0) return Result<RespostaRca>.FromError("Ano letivo em falta.");
            var contexto = new ContextoUtilizador { Utilizador = "PortalIgefe", UtilizadorLog = "PortalIgefe (" + ip + ")", Ip = ip, PodeExportar = true };
            var exportacao = IgefeExportacaoService.IniciarExportacao(new PedidoExportacao { AnoLetivo = pedido.AnoLetivo }, contexto);
            if (!exportacao.Ok) return Result<RespostaRca>.FromError(exportacao.Message);
            IgefeExportacaoService.DefinirIdIgefe(exportacao.Value, pedido.IdIgefe);
            return Result<RespostaRca>.FromOk(new RespostaRca
            {
                IdExportacao = exportacao.Value,
                UrlFicheiro = urlBaixarFicheiro + "api/inovaralunos/igefe/historico/ficheiro/" + exportacao.Value
            });
        }
    }
}
