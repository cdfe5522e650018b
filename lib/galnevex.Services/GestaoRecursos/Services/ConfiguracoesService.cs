/*
 * Keeps the resource-booking settings in the single ConfiguracaoRecursos row with Id 1. The
 * regulation is a file held by FileManagerService, and its id and name sit in that row. Writes use
 * an upsert, so the row is created on the first save and each save touches only its own columns,
 * keeping the options and the regulation apart. GetRegulamento and SaveRegulamento read the row
 * through GetConfig first.
 */
using Dapper;
using galnevex.Services.GestaoRecursos.Models;
using galnevex.Services.Responses;
using InovarDal;
using InovarServices;
using System.Collections.Generic;
using System.Linq;

namespace galnevex.Services.GestaoRecursos.Services
{
    /// <summary>The booking rules (one row) and the regulation file (kept in Ficheiro).</summary>
    public static class ConfiguracoesService
    {
        public static Result<Configuracao> GetConfig()
        {
            using (var db = Connections.Open("InovarGlobal"))
            {
                // With no row yet, an empty Configuracao comes back: zero validation hours, no
                // automatic approval and no regulation file.
                return Result<Configuracao>.FromOk(db.Query<Configuracao>(
                    "SELECT HorasValidacao, AprovaAutomaticamente, IdFicheiroRegulamento, NomeRegulamento FROM ConfiguracaoRecursos WHERE Id = 1").FirstOrDefault()
                    ?? new Configuracao());
            }
        }

        public static Result SaveOpcoes(Configuracao opcoes, string user, string ip)
        {
            // Zero hours is accepted here; the booking service reads zero as no automatic
            // validation.
            if (opcoes == null || opcoes.HorasValidacao < 0) return Result.FromError("Opções inválidas.");
            using (var db = Connections.Open("InovarGlobal"))
            {
                db.Execute(@"INSERT INTO ConfiguracaoRecursos (Id, HorasValidacao, AprovaAutomaticamente) VALUES (1, @HorasValidacao, @AprovaAutomaticamente)
                             ON CONFLICT(Id) DO UPDATE SET HorasValidacao = @HorasValidacao, AprovaAutomaticamente = @AprovaAutomaticamente", opcoes);
                return Result.FromOk();
            }
        }

        public static Result<byte[]> GetRegulamento()
        {
            var config = GetConfig().Value;
            return Result<byte[]>.FromOk(config.IdFicheiroRegulamento == null ? null : FileManagerService.TryGetFile(config.IdFicheiroRegulamento.Value));
        }

        /// <summary>Keeps the file as the regulation, in place of the one there was.</summary>
        public static Result SaveRegulamento(RegulamentoRequisicao regulamento, string user, string ip)
        {
            if (regulamento?.Ficheiro == null || regulamento.Ficheiro.Length == 0) return Result.FromError("Ficheiro não encontrado.");
            // The old file id is read before the new file is saved and linked, and that file is
            // deleted only after the row points at the new one, so the row never names a deleted
            // file.
            var anterior = GetConfig().Value.IdFicheiroRegulamento;
            var id = FileManagerService.SaveFile(regulamento.Nome, regulamento.Ficheiro);
            using (var db = Connections.Open("InovarGlobal"))
            {
                db.Execute(@"INSERT INTO ConfiguracaoRecursos (Id, IdFicheiroRegulamento, NomeRegulamento) VALUES (1, @id, @Nome)
                             ON CONFLICT(Id) DO UPDATE SET IdFicheiroRegulamento = @id, NomeRegulamento = @Nome", new { id, regulamento.Nome });
            }
            if (anterior != null) FileManagerService.DeleteFiles(new List<int> { anterior.Value });
            return Result.FromOk();
        }

        public static Result DeleteRegulamento(int idFicheiro, string user, string ip)
        {
            using (var db = Connections.Open("InovarGlobal"))
            {
                // Only the file that is the current regulation is unlinked; any other id matches
                // no row, returns an error and leaves the file alone.
                if (db.Execute("UPDATE ConfiguracaoRecursos SET IdFicheiroRegulamento = NULL, NomeRegulamento = NULL WHERE IdFicheiroRegulamento = @idFicheiro", new { idFicheiro }) == 0)
                    return Result.FromError("Regulamento não encontrado.");
            }
            FileManagerService.DeleteFiles(new List<int> { idFicheiro });
            return Result.FromOk();
        }
    }
}
