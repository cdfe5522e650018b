/*
 * Serves the drill-down used to browse base timetables, filtered through AgseDocente. The steps
 * are school, then the recruitment groups with teachers there, then those teachers, their
 * timetables and one timetable's events. It also returns a teacher's latest load map through
 * ManchaHorariaEdicaoService.Get. It adds single extra hours to a timetable after checking them
 * against the events already stored.
 */
using Dapper;
using galnevex.Integrations.AGSE.Models;
using galnevex.Services.Models;
using galnevex.Services.Responses;
using InovarDal;
using System.Collections.Generic;
using System.Linq;

namespace galnevex.Integrations.AGSE
{
    /// <summary>The teachers' base timetables: schools, groups, teachers, their timetables and events, the load map and its extra hours.</summary>
    public static class HorarioBaseService
    {
        public static Result<List<NamedItem<string>>> GetEscolas(int app)
        {
            using (var db = Connections.Open("InovarGlobal"))
            {
                // Ids are cast to text because AgseDocente and Aula keep the school id as a
                // string.
                return Result<List<NamedItem<string>>>.FromOk(db.Query<NamedItem<string>>("SELECT CAST(Pk_Escola AS TEXT) AS Id, NomeImpressao AS Name FROM Escola ORDER BY NomeImpressao").ToList());
            }
        }

        public static Result<List<NamedItem<string>>> GetGrupos(string idEscola, int app)
        {
            using (var db = Connections.Open("InovarGlobal"))
            {
                // Lists only groups with at least one teacher in the school, once each.
                return Result<List<NamedItem<string>>>.FromOk(db.Query<NamedItem<string>>(@"SELECT DISTINCT g.Codigo AS Id, g.Nome AS Name FROM AgseDocente d
                    JOIN AgseGrupoRecrutamento g ON g.Codigo = d.CodigoGrupo WHERE d.IdEscola = @idEscola ORDER BY g.Codigo", new { idEscola }).ToList());
            }
        }

        public static Result<List<NamedItem<int>>> GetDocentes(string idEscola, string idGrupo, int app)
        {
            using (var db = Connections.Open("InovarGlobal"))
            {
                // Teachers whose AgseDocente row places them in both the school and the group,
                // ordered by name.
                return Result<List<NamedItem<int>>>.FromOk(db.Query<NamedItem<int>>(@"SELECT p.Pk_Professor AS Id, p.Nome AS Name FROM AgseDocente d JOIN Professor p ON p.Pk_Professor = d.IdProfessor
                    WHERE d.IdEscola = @idEscola AND d.CodigoGrupo = @idGrupo ORDER BY p.Nome", new { idEscola, idGrupo }).ToList());
            }
        }

        public static Result<List<HorarioDocente>> GetHorarios(int idDocente, string idEscola, string idGrupo, int app)
        {
            using (var db = Connections.Open("InovarGlobal"))
            {
                // Returns nothing unless the teacher belongs to the given school and group. The
                // newest timetable comes first.
                return Result<List<HorarioDocente>>.FromOk(db.Query<HorarioDocente>(@"SELECT h.Id, h.IdProfessor, h.AnoLetivo, h.Nome, h.Inicio FROM AgseHorario h
                    JOIN AgseDocente d ON d.IdProfessor = h.IdProfessor WHERE h.IdProfessor = @idDocente AND d.IdEscola = @idEscola AND d.CodigoGrupo = @idGrupo
                    ORDER BY h.Inicio DESC", new { idDocente, idEscola, idGrupo }).ToList());
            }
        }

        public static Result<List<ManchaEvento>> GetEventos(string idEscola, string idGrupo, int idDocente, string idHorario, int app)
        {
            // Reuses GetHorarios to confirm the timetable belongs to this teacher, school and
            // group. An id from another teacher's timetable is therefore answered as not found.
            if (!GetHorarios(idDocente, idEscola, idGrupo, app).Value.Any(h => h.Id == idHorario))
                return Result<List<ManchaEvento>>.FromError("Horário não encontrado.");
            using (var db = Connections.Open("InovarGlobal"))
            {
                return Result<List<ManchaEvento>>.FromOk(db.Query<ManchaEvento>("SELECT " + Agse.ColunasEvento + "WHERE e.IdHorario = @idHorario ORDER BY e.DiaSemana, e.HoraInicio", new { idHorario }).ToList());
            }
        }

        /// <summary>The teacher's load map: their latest timetable.</summary>
        public static Result<ManchaHoraria> GetManchaHoraria(int id, int app)
        {
            using (var db = Connections.Open("InovarGlobal"))
            {
                // Picks the latest by Inicio, which is the week's Monday for imported timetables.
                var horario = db.Query<HorarioDocente>("SELECT Id, IdProfessor, AnoLetivo, Nome, Inicio FROM AgseHorario WHERE IdProfessor = @id ORDER BY Inicio DESC LIMIT 1", new { id }).FirstOrDefault();
                if (horario == null) return Result<ManchaHoraria>.FromError("O docente não tem horário.");
                // The year comes from the row just read, so Get looks up that same timetable.
                return ManchaHorariaEdicaoService.Get(horario.Id, horario.AnoLetivo, app);
            }
        }

        public static Result<int> GuardarHoraExtra(GuardarHoraExtraRequest model)
        {
            using (var db = Connections.Open("InovarGlobal"))
            {
                // The request object is the parameter set, and Dapper takes only the properties
                // the SQL names.
                if (db.ExecuteScalar<int>("SELECT COUNT(*) FROM AgseHorario WHERE Id = @IdHorario", model) == 0) return Result<int>.FromError("Horário não encontrado.");
                var eventos = db.Query<ManchaEvento>("SELECT " + Agse.ColunasEvento + "WHERE e.IdHorario = @IdHorario", model).ToList();
                var extra = new ManchaEvento { DiaSemana = model.DiaSemana, HoraInicio = model.HoraInicio, HoraFim = model.HoraFim, Tipo = "Extra", Descricao = model.Descricao };
                // Validates the new hour together with the stored events. It must fall on days 2
                // to 7, last more than zero hours and overlap nothing. A fault already present
                // among the stored events also blocks it.
                var erro = Agse.Validar(eventos.Concat(new[] { extra }));
                if (erro != null) return Result<int>.FromError(erro);
                // The type is fixed to Extra in the SQL. last_insert_rowid on the same connection
                // returns the new event's id.
                return Result<int>.FromOk(db.ExecuteScalar<int>(@"INSERT INTO AgseManchaEvento (IdHorario, DiaSemana, HoraInicio, HoraFim, Tipo, Descricao)
                    VALUES (@IdHorario, @DiaSemana, @HoraInicio, @HoraFim, 'Extra', @Descricao); SELECT last_insert_rowid()", model));
            }
        }
    }
}
