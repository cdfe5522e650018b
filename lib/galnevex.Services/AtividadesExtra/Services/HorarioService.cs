using Dapper;
using galnevex.Services.AtividadesExtra.Models;
using galnevex.Services.Models;
using galnevex.Services.Responses;
using InovarDal;
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;

namespace galnevex.Services.AtividadesExtra.Services
{
    /// <summary>The dated sessions of the activities, and the rooms they take.</summary>
    public static class HorarioService
    {
        const string Colunas = "h.Id, h.IdAtividade, a.Nome AS NomeAtividade, h.IdSala, h.Inicio, h.Fim";
        /// <summary>
        /// Callers append their own WHERE, using the h and a aliases.
        /// </summary>
        const string Eventos = "SELECT " + Colunas + " FROM AtividadeExtraHorario h JOIN AtividadeExtra a ON a.Id = h.IdAtividade";

        static void Log(string userName, string ip, string mensagem)
        {
            new InovarServices.EnsinoBasico.LogService(userName, ip).SetLog("AtividadesExtra", mensagem);
        }

        /// <summary>True when another session takes the room at that time.</summary>
        static bool SalaOcupada(IDbConnection db, int idSala, DateTime inicio, DateTime fim, int idEvento = 0)
        {
            // Only overlapping times clash, so a session ending at 11:00 leaves the room free for
            // one starting at 11:00. A room id of 0 or less never clashes, and idEvento leaves the
            // session being moved out of the check.
            return idSala > 0 && db.ExecuteScalar<int>("SELECT COUNT(*) FROM AtividadeExtraHorario WHERE IdSala = @idSala AND Id <> @idEvento AND Inicio < @fim AND Fim > @inicio",
                new { idSala, idEvento, inicio, fim }) > 0;
        }

        static HashSet<DateTime> DiasSemAtividades(IDbConnection db, IDbTransaction transaction = null)
        {
            // Days of every term, without the time, so Contains matches any session on that day.
            return new HashSet<DateTime>(db.Query<DateTime>("SELECT Data FROM AtividadeExtraExcecao", transaction: transaction).Select(d => d.Date));
        }

        public static Result<AtividadeExtraHorario> GetById(int idHorario)
        {
            using (var db = Connections.Open("InovarGlobal"))
            {
                var evento = db.QueryFirstOrDefault<AtividadeExtraHorario>(Eventos + " WHERE h.Id = @idHorario", new { idHorario });
                return evento == null ? Result<AtividadeExtraHorario>.FromError("") : Result<AtividadeExtraHorario>.FromOk(evento);
            }
        }

        /// <summary>Adds the session (id 0) or moves it; its room must be free.</summary>
        public static Result Save(AtividadeExtraHorario evento, string userName, string ip)
        {
            // A session must end after it starts, so equal times are rejected.
            if (evento == null || evento.IdAtividade <= 0 || evento.Fim <= evento.Inicio)
                return Result.FromError("Indique a atividade e um fim posterior ao início.");

            using (var db = Connections.Open("InovarGlobal"))
            {
                // Passes the session's own Id so moving it within its own time is allowed.
                if (SalaOcupada(db, evento.IdSala, evento.Inicio, evento.Fim, evento.Id))
                    return Result.FromError("A sala está ocupada nesse período.");
                if (evento.Id == 0)
                    db.Execute("INSERT INTO AtividadeExtraHorario (IdAtividade, IdSala, Inicio, Fim) VALUES (@IdAtividade, @IdSala, @Inicio, @Fim)", evento);
                else if (db.Execute("UPDATE AtividadeExtraHorario SET IdAtividade = @IdAtividade, IdSala = @IdSala, Inicio = @Inicio, Fim = @Fim WHERE Id = @Id", evento) == 0)
                    return Result.FromError("");
            }
            Log(userName, ip, "Sessão gravada: atividade " + evento.IdAtividade + " " + evento.Inicio.ToString("yyyy-MM-dd HH:mm"));
            return Result.FromOk();
        }

        public static Result DeleteEvento(AtividadeExtraHorario evento, string userName, string ip)
        {
            if (evento == null)
                return Result.FromError("");

            using (var db = Connections.Open("InovarGlobal"))
            {
                if (db.Execute("DELETE FROM AtividadeExtraHorario WHERE Id = @Id", evento) == 0)
                    return Result.FromError("");
            }
            Log(userName, ip, "Sessão apagada: " + evento.Id);
            return Result.FromOk();
        }

        /// <summary>Deletes the activity's sessions between the two days; returns how many.</summary>
        public static Result<int> DeleteHorarioEntreDatas(EventoToDelete model, string userName, string ip)
        {
            if (model == null)
                return Result<int>.FromError("");

            int apagados;
            using (var db = Connections.Open("InovarGlobal"))
            {
                // date() compares days, so sessions at any hour on the last day are deleted.
                apagados = db.Execute("DELETE FROM AtividadeExtraHorario WHERE IdAtividade = @IdAtividade AND date(Inicio) BETWEEN date(@Inicio) AND date(@Fim)", model);
            }
            Log(userName, ip, "Sessões apagadas: atividade " + model.IdAtividade + ", " + apagados);
            return Result<int>.FromOk(apagados);
        }

        public static Result<List<NamedItem<int>>> GetSalasAtivas()
        {
            using (var db = Connections.Open("InovarGlobal"))
            {
                return Result<List<NamedItem<int>>>.FromOk(db.Query<NamedItem<int>>("SELECT Pk_Sala AS Id, Abreviatura AS Name FROM Sala WHERE Activa = 1 ORDER BY Abreviatura").ToList());
            }
        }

        /// <summary>The rooms (only the active ones when asked) that no session takes at that time.</summary>
        public static Result<List<NamedItem<int>>> GetSalasDisponiveis(DateTime inicio, DateTime fim, bool ativas)
        {
            using (var db = Connections.Open("InovarGlobal"))
            {
                // An @ativas of 0 lists every room. The overlap rule is the same as in
                // SalaOcupada.
                return Result<List<NamedItem<int>>>.FromOk(db.Query<NamedItem<int>>(@"SELECT Pk_Sala AS Id, Abreviatura AS Name FROM Sala s WHERE (@ativas = 0 OR Activa = 1)
                    AND NOT EXISTS (SELECT 1 FROM AtividadeExtraHorario h WHERE h.IdSala = s.Pk_Sala AND h.Inicio < @fim AND h.Fim > @inicio) ORDER BY Abreviatura",
                    new { inicio, fim, ativas }).ToList());
            }
        }

        /// <summary>The activities of the year that sessions can be given for.</summary>
        public static Result<List<AtividadeExtraSimples>> GetConfigAtividades(int anoLetivo)
        {
            return AtividadeService.GetAll(anoLetivo);
        }

        /// <summary>
        /// One session on each such weekday between the two days, but for the days without
        /// activities of the terms and those the room is taken; returns how many were made.
        /// </summary>
        public static Result<int> GerarHorario(AtividadeExtraGerarHorario model, string userName, string ip)
        {
            // The hours must be two-digit "hh:mm": "09:30" passes, "9:30" does not. The end must
            // come after the start on the same day.
            if (model == null || model.IdAtividade <= 0 || model.Fim < model.Inicio
                || !TimeSpan.TryParseExact(model.HoraInicio, @"hh\:mm", CultureInfo.InvariantCulture, out var horaInicio)
                || !TimeSpan.TryParseExact(model.HoraFim, @"hh\:mm", CultureInfo.InvariantCulture, out var horaFim) || horaFim <= horaInicio)
                return Result<int>.FromError("Indique a atividade, as datas e as horas da sessão.");

            var criados = 0;
            using (var db = Connections.Open("InovarGlobal"))
            using (var transaction = db.BeginTransaction())
            {
                var excecoes = DiasSemAtividades(db, transaction);
                // Both days are included: one Monday to the Monday two weeks later gives three
                // Monday sessions.
                for (var dia = model.Inicio.Date; dia <= model.Fim.Date; dia = dia.AddDays(1))
                {
                    // A blocked day is skipped rather than failing the whole run.
                    if (dia.DayOfWeek != model.DiaSemana || excecoes.Contains(dia) || SalaOcupada(db, model.IdSala, dia + horaInicio, dia + horaFim))
                        continue;
                    criados += db.Execute("INSERT INTO AtividadeExtraHorario (IdAtividade, IdSala, Inicio, Fim) VALUES (@IdAtividade, @IdSala, @inicio, @fim)",
                        new { model.IdAtividade, model.IdSala, inicio = dia + horaInicio, fim = dia + horaFim }, transaction);
                }
                // All generated sessions are saved together, or none.
                transaction.Commit();
            }
            Log(userName, ip, "Horário gerado: atividade " + model.IdAtividade + ", " + criados + " sessões");
            return Result<int>.FromOk(criados);
        }

        /// <summary>
        /// Copies the activity's sessions between the two days to start on the destination day, but
        /// for the days without activities and those the room is taken; returns how many.
        /// </summary>
        public static Result<int> CopiarHorario(EventosToCopy model, string userName, string ip)
        {
            if (model == null || model.Fim < model.Inicio)
                return Result<int>.FromError("");

            // Whole days only, so the copied sessions keep their times. A start on one Monday and
            // a destination the next Monday shifts each session by 7 days.
            var desvio = model.Destino.Date - model.Inicio.Date;
            var copiados = 0;
            using (var db = Connections.Open("InovarGlobal"))
            {
                // The source sessions are read before any insert, so copies landing inside the
                // range are not copied again.
                var eventos = db.Query<AtividadeExtraHorario>(Eventos + " WHERE h.IdAtividade = @IdAtividade AND date(h.Inicio) BETWEEN date(@Inicio) AND date(@Fim)", model).ToList();
                var excecoes = DiasSemAtividades(db);
                foreach (var e in eventos)
                {
                    // Both checks use the shifted day and times.
                    if (excecoes.Contains((e.Inicio + desvio).Date) || SalaOcupada(db, e.IdSala, e.Inicio + desvio, e.Fim + desvio))
                        continue;
                    // Each copy is inserted on its own, so copies made before a failure stay.
                    copiados += db.Execute("INSERT INTO AtividadeExtraHorario (IdAtividade, IdSala, Inicio, Fim) VALUES (@IdAtividade, @IdSala, @Inicio, @Fim)",
                        new { e.IdAtividade, e.IdSala, Inicio = e.Inicio + desvio, Fim = e.Fim + desvio });
                }
            }
            Log(userName, ip, "Horário copiado: atividade " + model.IdAtividade + ", " + copiados + " sessões");
            return Result<int>.FromOk(copiados);
        }

        public static Result<List<AtividadeExtraHorario>> GetHorarioAtividade(int anoLetivo, int idAtividade, DateTime inicio, DateTime fim)
        {
            using (var db = Connections.Open("InovarGlobal"))
            {
                return Result<List<AtividadeExtraHorario>>.FromOk(db.Query<AtividadeExtraHorario>(Eventos +
                    " WHERE a.AnoLetivo = @anoLetivo AND h.IdAtividade = @idAtividade AND date(h.Inicio) BETWEEN date(@inicio) AND date(@fim) ORDER BY h.Inicio",
                    new { anoLetivo, idAtividade, inicio, fim }).ToList());
            }
        }

        /// <summary>The sessions of the teacher's activities; administrators see every session.</summary>
        public static Result<List<AtividadeExtraHorario>> GetHorarioTecnico(int anoLetivo, int idProfessor, DateTime inicio, DateTime fim, bool isAdmin = false)
        {
            using (var db = Connections.Open("InovarGlobal"))
            {
                // An @isAdmin of 1 drops the teacher filter.
                return Result<List<AtividadeExtraHorario>>.FromOk(db.Query<AtividadeExtraHorario>(Eventos +
                    @" WHERE a.AnoLetivo = @anoLetivo AND date(h.Inicio) BETWEEN date(@inicio) AND date(@fim)
                       AND (@isAdmin = 1 OR EXISTS (SELECT 1 FROM AtividadeExtraProfessor p WHERE p.IdAtividade = a.Id AND p.IdProfessor = @idProfessor)) ORDER BY h.Inicio",
                    new { anoLetivo, idProfessor, inicio, fim, isAdmin }).ToList());
            }
        }
    }
}
