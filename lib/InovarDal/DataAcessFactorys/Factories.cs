/*
 * Plain Dapper reads and writes on InovarGlobal for organizations, class observations per moment
 * and the permanent log. Each call opens and disposes its own connection.
 */
using Dapper;
using System;
using InovarDal.IdentOrmModel;
using InovarServices.EnsinoBasico;
using System.Collections.Generic;
using System.Linq;

namespace InovarDal.DataAcessFactorys
{
    public static class OrganizacaoFactory
    {
        /// <summary>The year's organization of that kind; 0 when it has none.</summary>
        public static int GetIdByAnoLetivoETipo(int anoLetivo, Organizacao.TipoOrganizacao tipo)
        {
            using (var db = Connections.Open("InovarGlobal"))
            {
                // Takes the lowest Id when several match; the enum is passed as its int value, and
                // a missing row gives null, which becomes 0.
                return db.ExecuteScalar<int?>("SELECT Id FROM Organizacao WHERE AnoLetivo = @anoLetivo AND Tipo = @tipo ORDER BY Id LIMIT 1",
                    new { anoLetivo, tipo = (int)tipo }) ?? 0;
            }
        }
    }

    /// <summary>A class's observations per assessment moment.</summary>
    public static class ObsTurmaMomentoFactory
    {
        public static List<ObsTurmaMomento> GetByTurma(int idTurma)
        {
            using (var db = Connections.Open("InovarGlobal"))
            {
                // Ordered by IdMomento; the list is empty when the class has no observations.
                return db.Query<ObsTurmaMomento>("SELECT Id, IdTurma, IdMomento, Observacao, User FROM ObsTurmaMomento WHERE IdTurma = @idTurma ORDER BY IdMomento",
                    new { idTurma }).ToList();
            }
        }

        /// <summary>Updates the observations that have an id and adds the others.</summary>
        public static void Save(List<ObsTurmaMomento> observacoes)
        {
            // All the writes share one transaction. If any statement throws, Commit is never
            // reached and disposing the transaction undoes the earlier writes.
            using (var db = Connections.Open("InovarGlobal"))
            using (var transaction = db.BeginTransaction())
            {
                foreach (var o in observacoes)
                {
                    // An Id above zero updates that row, and zero or less inserts a new one;
                    // inserted objects keep their old Id in memory.
                    if (o.Id > 0)
                        db.Execute("UPDATE ObsTurmaMomento SET IdTurma = @IdTurma, IdMomento = @IdMomento, Observacao = @Observacao, User = @User WHERE Id = @Id", o, transaction);
                    else
                        db.Execute("INSERT INTO ObsTurmaMomento (IdTurma, IdMomento, Observacao, User) VALUES (@IdTurma, @IdMomento, @Observacao, @User)", o, transaction);
                }
                transaction.Commit();
            }
        }
    }
}

namespace InovarDal.DataAcessFactorys
{
    /// <summary>An entry of the permanent log.</summary>
    public class LogPermanente
    {
        public int Id { get; set; }
        public string LogType { get; set; }
        public string CreatedBy { get; set; }
        public DateTime? CreatedOn { get; set; }
        public string LogValue { get; set; }
    }

    /// <summary>The permanent log, kept per kind of entry.</summary>
    public static class LogPermanenteFactory
    {
        /// <summary>
        /// Only entries of the given kind are returned, in no stated order.
        /// </summary>
        public static List<LogPermanente> GetAll(string logType)
        {
            using (var db = Connections.Open("InovarGlobal"))
            {
                return db.Query<LogPermanente>("SELECT Id, LogType, CreatedBy, CreatedOn, LogValue FROM LogPermanente WHERE LogType = @logType",
                    new { logType }).ToList();
            }
        }

        public static void Save(string createdBy, string logValue, string logType)
        {
            using (var db = Connections.Open("InovarGlobal"))
            {
                // CreatedOn is set here from the local clock, not by the caller.
                db.Execute("INSERT INTO LogPermanente (LogType, CreatedBy, CreatedOn, LogValue) VALUES (@logType, @createdBy, @createdOn, @logValue)",
                    new { logType, createdBy, createdOn = DateTime.Now, logValue });
            }
        }
    }
}
