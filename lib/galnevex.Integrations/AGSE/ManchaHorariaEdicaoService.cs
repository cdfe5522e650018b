/*
 * Reads and rewrites one timetable's load map. Get returns the timetable, its events, the hours
 * per type and the teacher's name. Guardar validates a full event list and swaps it in for the
 * stored one inside a transaction. The two option methods feed the editor's pickers with classes,
 * subjects, days and event types.
 */
using Dapper;
using galnevex.Integrations.AGSE.Models;
using galnevex.Services.Models;
using galnevex.Services.Responses;
using InovarDal;
using InovarServices.EnsinoBasico;
using System;
using System.Globalization;
using System.Linq;

namespace galnevex.Integrations.AGSE
{
    /// <summary>Editing a timetable's load map.</summary>
    public static class ManchaHorariaEdicaoService
    {
        /// <summary>
        /// The only types Guardar accepts; the dashboard reads hours under these same keys.
        /// </summary>
        public static readonly string[] TiposEvento = { "Letiva", "NaoLetiva", "Extra" };

        public static Result<ManchaHoraria> Get(string idHorario, int anoLetivo, int app)
        {
            using (var db = Connections.Open("InovarGlobal"))
            {
                // A timetable of another year is reported as not found.
                var horario = db.Query<HorarioDocente>("SELECT Id, IdProfessor, AnoLetivo, Nome, Inicio FROM AgseHorario WHERE Id = @idHorario AND AnoLetivo = @anoLetivo",
                    new { idHorario, anoLetivo }).FirstOrDefault();
                if (horario == null) return Result<ManchaHoraria>.FromError("Horário não encontrado.");
                var eventos = db.Query<ManchaEvento>("SELECT " + Agse.ColunasEvento + "WHERE e.IdHorario = @idHorario ORDER BY e.DiaSemana, e.HoraInicio", new { idHorario }).ToList();
                // Teacher 0, used for unassigned imports, has no Professor row, so the name falls
                // back to Sem docente atribuído.
                return Result<ManchaHoraria>.FromOk(new ManchaHoraria
                {
                    Horario = horario, Eventos = eventos, HorasPorTipo = Agse.HorasPorTipo(eventos),
                    Docente = db.ExecuteScalar<string>("SELECT Nome FROM Professor WHERE Pk_Professor = @IdProfessor", horario) ?? "Sem docente atribuído"
                });
            }
        }

        /// <summary>Replaces the timetable's events.</summary>
        public static Result Guardar(GuardarManchaHorariaRequest model, string user, string ip)
        {
            // The type check and Validar both run before the database is opened, so a rejected
            // list writes nothing.
            if (model.Eventos.Any(e => !TiposEvento.Contains(e.Tipo))) return Result.FromError("Tipo de evento inválido.");
            var erro = Agse.Validar(model.Eventos);
            if (erro != null) return Result.FromError(erro);
            using (var db = Connections.Open("InovarGlobal"))
            using (var transaction = db.BeginTransaction())
            {
                // The id and year must match a stored timetable.
                if (db.ExecuteScalar<int>("SELECT COUNT(*) FROM AgseHorario WHERE Id = @IdHorario AND AnoLetivo = @AnoLetivo", model, transaction) == 0)
                    return Result.FromError("Horário não encontrado.");
                // Full replacement: every stored event is deleted and the list inserted anew. An
                // empty list therefore clears the map, and events get new ids. Turma and
                // Disciplina names are not stored; they come from joins on read.
                db.Execute("DELETE FROM AgseManchaEvento WHERE IdHorario = @IdHorario", model, transaction);
                db.Execute(@"INSERT INTO AgseManchaEvento (IdHorario, DiaSemana, HoraInicio, HoraFim, Tipo, IdTurma, IdDisciplina, Descricao)
                    VALUES (@idHorario, @DiaSemana, @HoraInicio, @HoraFim, @Tipo, @IdTurma, @IdDisciplina, @Descricao)",
                    model.Eventos.Select(e => new { idHorario = model.IdHorario, e.DiaSemana, e.HoraInicio, e.HoraFim, e.Tipo, e.IdTurma, e.IdDisciplina, e.Descricao }), transaction);
                transaction.Commit();
            }
            new LogService(user, ip).SetLog("AGSE", $"Mancha horária {model.IdHorario} gravada ({model.Eventos.Count} eventos).");
            return Result.FromOk();
        }

        /// <summary>What an event of the teacher may name: the classes and subjects they teach, and the subjects of their group.</summary>
        public static Result<object> GetOpcoesEvento(int idDocente, int anoLetivo, string grupoRecrutamento, int app)
        {
            using (var db = Connections.Open("InovarGlobal"))
            {
                var aulas = Aula.DoAno(db, anoLetivo);
                // DoAno repeats a slot for each of its teachers, so this keeps only this teacher's
                // own rows.
                var doDocente = aulas.Where(a => a.IdProfessor == idDocente).ToList();
                // Classes follow the lessons' day-and-time order, not name order. Subjects come
                // from the teacher's lessons plus any lesson resolved to the given group, taken
                // once per subject id and sorted by name.
                return Result<object>.FromOk(new
                {
                    Turmas = doDocente.GroupBy(a => a.IdTurma).Select(g => new NamedItem<int>(g.Key, g.First().Turma)).ToList(),
                    Disciplinas = doDocente.Concat(aulas.Where(a => a.CodigoGrupo == grupoRecrutamento)).GroupBy(a => a.IdDisciplina)
                        .Select(g => new NamedItem<int>(g.Key, g.First().Disciplina)).OrderBy(d => d.Name).ToList(),
                    TiposEvento
                });
            }
        }

        public static Result<object> GetListasAuxiliares()
        {
            // Days 2 to 7 map to DayOfWeek (d - 1) % 7, so 2 is Monday (1) and 7 is Saturday (6),
            // named in pt-PT.
            var dias = Enumerable.Range(2, 6).Select(d => new NamedItem<int>(d, CultureInfo.GetCultureInfo("pt-PT").DateTimeFormat.GetDayName((DayOfWeek)((d - 1) % 7)))).ToList();
            return Result<object>.FromOk(new { DiasSemana = dias, TiposEvento });
        }
    }
}
