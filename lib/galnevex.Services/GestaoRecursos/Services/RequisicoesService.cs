/*
 * Handles bookings of resources: listing them, checking a slot, booking, cancelling and
 * validating. Requisitar first asks CheckDisponibilidade, which uses the overlap rule of
 * RecursosService. It then stores the booking as pending or approved, depending on whether the
 * resource's category has approvers. A booking leaves the pending state through ValidarRequisicao,
 * called by an approver or by TratamentoRequisicoesNaoValidadasTempoUtil once the hours set in
 * ConfiguracoesService have passed. Estado holds the EstadoRequisicao values as numbers, so 0 and
 * 1 in the SQL mean pending and approved.
 */
using Dapper;
using galnevex.Services.GestaoRecursos.Models;
using galnevex.Services.Responses;
using InovarDal;
using System;
using System.Collections.Generic;
using System.Linq;

namespace galnevex.Services.GestaoRecursos.Services
{
    /// <summary>
    /// Bookings of resources. A booking is pending while the category of its resource has
    /// approvers, else approved at once; a slot is taken by the pending and approved bookings
    /// that overlap it.
    /// </summary>
    public static class RequisicoesService
    {
        /// <summary>
        /// The inner join drops bookings whose resource row is gone; the left join keeps bookings
        /// whose requester is unknown, with a null name.
        /// </summary>
        const string Select = @"SELECT q.*, r.Nome AS Recurso, IFNULL(u.Nome, u.UserName) AS Requisitante FROM Requisicao q
            JOIN Recurso r ON r.Id = q.IdRecurso LEFT JOIN Utilizador u ON u.Id = q.IdRequisitante";

        static Result<List<Requisicao>> Lista(string where, object parametros)
        {
            using (var db = Connections.Open("InovarGlobal"))
            {
                // The condition is pasted into the SQL; the callers here pass fixed fragments and
                // keep the values in parameters. In the soAtivas fragments, a false value makes
                // the first test true, so every state is listed.
                return Result<List<Requisicao>>.FromOk(db.Query<Requisicao>(Select + " WHERE " + where + " ORDER BY q.Inicio", parametros).ToList());
            }
        }

        /// <summary>The year's bookings of a requester (only the pending and approved when soAtivas).</summary>
        public static Result<List<Requisicao>> GetByRequisitante(int anoLetivo, int idRequisitante, bool soAtivas) =>
            Lista("q.AnoLetivo = @anoLetivo AND q.IdRequisitante = @idRequisitante AND (@soAtivas = 0 OR q.Estado IN (0, 1))", new { anoLetivo, idRequisitante, soAtivas });

        /// <summary>The year's bookings of a resource (only the pending and approved when soAtivas).</summary>
        public static Result<List<Requisicao>> GetByRecurso(int anoLetivo, int idRecurso, bool soAtivas) =>
            Lista("q.AnoLetivo = @anoLetivo AND q.IdRecurso = @idRecurso AND (@soAtivas = 0 OR q.Estado IN (0, 1))", new { anoLetivo, idRecurso, soAtivas });

        /// <summary>The year's pending and approved bookings (of one requester when given).</summary>
        public static Result<List<Requisicao>> GetAll(int anoLetivo, int? idRequisitante) =>
            Lista("q.AnoLetivo = @anoLetivo AND q.Estado IN (0, 1) AND (@idRequisitante IS NULL OR q.IdRequisitante = @idRequisitante)", new { anoLetivo, idRequisitante });

        /// <summary>
        /// Dapper expands IdsRecursos into a list of parameters; the slot test is the same overlap
        /// rule as in RecursosService.
        /// </summary>
        public static Result<List<Requisicao>> GetByRecursos(RequisicaoDisponibilidade pedido) =>
            Lista("q.IdRecurso IN @IdsRecursos AND q.Estado IN (0, 1) AND q.Inicio < @Fim AND q.Fim > @Inicio", pedido);

        /// <summary>True when the resource may be booked for the slot.</summary>
        public static Result<bool> CheckDisponibilidade(RecursoDisponibilidade pedido)
        {
            // An empty or reversed slot, or no request at all, is an error rather than an answer
            // of false.
            if (pedido == null || pedido.Fim <= pedido.Inicio) return Result<bool>.FromError("Período inválido.");
            using (var db = Connections.Open("InovarGlobal"))
            {
                // A resource that does not exist or is not bookable is simply unavailable.
                if (db.ExecuteScalar<int>("SELECT count(*) FROM Recurso WHERE Id = @IdRecurso AND Requisitavel = 1", pedido) == 0)
                    return Result<bool>.FromOk(false);
            }
            return Result<bool>.FromOk(!RecursosService.GetIdsIndisponiveisParaRequisitar(pedido.Inicio, pedido.Fim, null).Value.Contains(pedido.IdRecurso));
        }

        public static Result<int> Requisitar(CriarRequisicao pedido, int idRequisitante, string user, string ip)
        {
            // A null request becomes a null check, which answers with the invalid-period error.
            var disponivel = CheckDisponibilidade(pedido == null ? null : new RecursoDisponibilidade { IdRecurso = pedido.IdRecurso, Inicio = pedido.Inicio, Fim = pedido.Fim });
            if (!disponivel.Ok) return Result<int>.FromError(disponivel.Message);
            if (!disponivel.Value) return Result<int>.FromError("O recurso não está disponível nesse período.");
            using (var db = Connections.Open("InovarGlobal"))
            {
                // Any approver row for the resource's category makes the booking pending; with
                // none, it is approved straight away.
                var comAprovadores = db.ExecuteScalar<int>(
                    "SELECT count(*) FROM AprovadorCategoria a JOIN Recurso r ON r.IdCategoria = a.IdCategoria WHERE r.Id = @IdRecurso", pedido) > 0;
                return Result<int>.FromOk(db.ExecuteScalar<int>(
                    @"INSERT INTO Requisicao (IdRecurso, IdRequisitante, AnoLetivo, Inicio, Fim, Observacoes, Estado, CreatedOn, Utilizador)
                      VALUES (@IdRecurso, @idRequisitante, @AnoLetivo, @Inicio, @Fim, @Observacoes, @estado, @agora, @utilizador); SELECT last_insert_rowid()",
                    new
                    {
                        pedido.IdRecurso, idRequisitante, pedido.AnoLetivo, pedido.Inicio, pedido.Fim, pedido.Observacoes, agora = DateTime.Now,
                        estado = (int)(comAprovadores ? EstadoRequisicao.Pendente : EstadoRequisicao.Aprovada),
                        utilizador = InovarServices.EnsinoBasico.UtilService.BuildBySubSonic(user, ip, 250)
                    }));
            }
        }

        public static Result Cancelar(int id, string user, string ip)
        {
            using (var db = Connections.Open("InovarGlobal"))
            {
                // Only pending or approved bookings can be cancelled; a rejected or cancelled
                // booking, or an unknown id, updates no row and gives the error.
                return db.Execute("UPDATE Requisicao SET Estado = 3 WHERE Id = @id AND Estado IN (0, 1)", new { id }) == 1
                    ? Result.FromOk() : Result.FromError("A requisição não pode ser cancelada.");
            }
        }

        /// <summary>
        /// Approves or rejects a pending booking: only an approver of its category may, unless the
        /// validation is automatic.
        /// </summary>
        public static Result ValidarRequisicao(AprovarRequisicao validacao, string user, string ip, bool automatica)
        {
            using (var db = Connections.Open("InovarGlobal"))
            {
                var requisicao = db.Query<Requisicao>("SELECT * FROM Requisicao WHERE Id = @IdRequisicao", validacao).FirstOrDefault();
                // Only a pending booking can be validated, so a booking is never validated twice.
                if (requisicao == null || requisicao.Estado != EstadoRequisicao.Pendente)
                    return Result.FromError("A requisição não está pendente.");
                // Automatic validation skips the approver check; otherwise the validator must be
                // an approver of the resource's category.
                if (!automatica && db.ExecuteScalar<int>(
                        "SELECT count(*) FROM AprovadorCategoria a JOIN Recurso r ON r.IdCategoria = a.IdCategoria WHERE r.Id = @IdRecurso AND a.IdUtilizador = @IdValidador",
                        new { requisicao.IdRecurso, validacao.IdValidador }) == 0)
                    return Result.FromError("Não é aprovador desta categoria de recursos.");
                db.Execute(@"UPDATE Requisicao SET Estado = @estado, IdValidador = @IdValidador, DataValidacao = @agora, ObservacoesValidacao = @Observacoes WHERE Id = @IdRequisicao",
                    new
                    {
                        estado = (int)(validacao.Aprovada ? EstadoRequisicao.Aprovada : EstadoRequisicao.Rejeitada),
                        validacao.IdValidador, agora = DateTime.Now, validacao.Observacoes, validacao.IdRequisicao
                    });
                return Result.FromOk();
            }
        }

        /// <summary>
        /// The year's bookings still pending after the hours set for validation are approved or
        /// rejected, as the settings say; answers how many.
        /// </summary>
        public static Result<int> TratamentoRequisicoesNaoValidadasTempoUtil(int anoLetivo)
        {
            var config = ConfiguracoesService.GetConfig().Value;
            // Zero or negative hours turn automatic validation off.
            if (config.HorasValidacao <= 0) return Result<int>.FromOk(0);
            List<int> expiradas;
            using (var db = Connections.Open("InovarGlobal"))
            {
                // A booking has expired when it was created at least HorasValidacao hours ago:
                // with 48 hours, one created 50 hours ago is taken and one created 40 hours ago
                // still waits.
                expiradas = db.Query<int>("SELECT Id FROM Requisicao WHERE AnoLetivo = @anoLetivo AND Estado = 0 AND CreatedOn <= @limite",
                    new { anoLetivo, limite = DateTime.Now.AddHours(-config.HorasValidacao) }).ToList();
            }
            // Each expired booking is approved or rejected according to AprovaAutomaticamente. The
            // results of ValidarRequisicao are not checked, so the count is of bookings found.
            foreach (var id in expiradas)
                ValidarRequisicao(new AprovarRequisicao { IdRequisicao = id, Aprovada = config.AprovaAutomaticamente, Observacoes = "Validação automática" }, "sistema", "", true);
            return Result<int>.FromOk(expiradas.Count);
        }

        public static Result<List<CategoriaRecurso>> GetCategoriasAprovador(int idUtilizador)
        {
            using (var db = Connections.Open("InovarGlobal"))
            {
                // The categories that the user approves, sorted by name.
                return Result<List<CategoriaRecurso>>.FromOk(db.Query<CategoriaRecurso>(
                    "SELECT c.Id, c.Nome FROM CategoriaRecurso c JOIN AprovadorCategoria a ON a.IdCategoria = c.Id WHERE a.IdUtilizador = @idUtilizador ORDER BY c.Nome",
                    new { idUtilizador }).ToList());
            }
        }
    }
}
