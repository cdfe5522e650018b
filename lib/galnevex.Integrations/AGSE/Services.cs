using Dapper;
using galnevex.Integrations.AGSE.Models;
using galnevex.Services.Models;
using galnevex.Services.Responses;
using InovarDal;
using InovarServices.EnsinoBasico;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;

namespace galnevex.Integrations.AGSE
{
    /// <summary>The year's lessons from the classes' timetables, with their subject, teachers and recruitment group.</summary>
    internal class Aula
    {
        public int Id { get; set; }
        public int IdTurma { get; set; }
        public string Turma { get; set; }
        public string IdEscola { get; set; }
        public int IdDisciplina { get; set; }
        public string Disciplina { get; set; }
        public int DiaSemana { get; set; }
        public string HoraInicio { get; set; }
        public string HoraTermo { get; set; }
        public int? IdProfessor { get; set; }
        public string CodigoGrupo { get; set; }

        public decimal Horas => Agse.Horas(HoraInicio, HoraTermo);

        internal static List<Aula> DoAno(IDbConnection db, int anoLetivo)
        {
            return db.Query<Aula>(@"SELECT h.Id, h.IdTurma, t.NomeTurma AS Turma, CAST(t.Fk_Escola AS TEXT) AS IdEscola, o.IdDisciplina, d.NomeExtenso AS Disciplina,
                    h.DiaSemana, h.HoraInicio, h.HoraTermo, p.IdProfessor,
                    IFNULL((SELECT g.CodigoGrupo FROM AgseGrupoRecrutamentoDisciplina g WHERE g.AnoLetivo = t.AnoLectivo AND g.IdDisciplina = o.IdDisciplina AND g.IdTurma IN (0, h.IdTurma) ORDER BY g.IdTurma DESC LIMIT 1),
                           (SELECT a.CodigoGrupo FROM AgseDocente a WHERE a.IdProfessor = p.IdProfessor)) AS CodigoGrupo
                FROM HorarioTurma h JOIN Turma t ON t.Pk_Turma = h.IdTurma JOIN OfertaTurno o ON o.Id = h.Fk_OfertaTurno
                JOIN Disciplina d ON d.Pk_Disciplina = o.IdDisciplina LEFT JOIN OfertaTurnoProfessor p ON p.IdOfertaTurno = o.Id
                WHERE t.AnoLectivo = @anoLetivo ORDER BY h.DiaSemana, h.HoraInicio", new { anoLetivo }).ToList();
        }
    }

    internal static class Agse
    {
        internal const string ColunasEvento = @"e.Id, e.DiaSemana, e.HoraInicio, e.HoraFim, e.Tipo, e.IdTurma, t.NomeTurma AS Turma, e.IdDisciplina, d.NomeExtenso AS Disciplina, e.Descricao
            FROM AgseManchaEvento e LEFT JOIN Turma t ON t.Pk_Turma = e.IdTurma LEFT JOIN Disciplina d ON d.Pk_Disciplina = e.IdDisciplina ";

        internal static decimal Horas(string inicio, string fim)
        {
            return TimeSpan.TryParse(inicio, CultureInfo.InvariantCulture, out var i) && TimeSpan.TryParse(fim, CultureInfo.InvariantCulture, out var f)
                ? Math.Round((decimal)(f - i).TotalHours, 2) : 0;
        }

        /// <summary>The first fault of the events: a day out of the week, an end before the start, or two events at once.</summary>
        internal static string Validar(IEnumerable<ManchaEvento> eventos)
        {
            var lista = eventos.ToList();
            foreach (var e in lista)
            {
                if (e.DiaSemana < 2 || e.DiaSemana > 7) return "Dia da semana inválido.";
                if (Horas(e.HoraInicio, e.HoraFim) <= 0) return $"Horas inválidas: {e.HoraInicio}-{e.HoraFim}.";
                if (lista.Any(o => o != e && o.DiaSemana == e.DiaSemana && Horas(o.HoraInicio, e.HoraFim) > 0 && Horas(e.HoraInicio, o.HoraFim) > 0))
                    return $"Há eventos sobrepostos no dia {e.DiaSemana} às {e.HoraInicio}.";
            }
            return null;
        }

        internal static Dictionary<string, decimal> HorasPorTipo(IEnumerable<ManchaEvento> eventos)
        {
            return eventos.GroupBy(e => e.Tipo).ToDictionary(g => g.Key, g => g.Sum(e => Horas(e.HoraInicio, e.HoraFim)));
        }
    }

    /// <summary>The teachers' base timetables: schools, groups, teachers, their timetables and events, the load map and its extra hours.</summary>
    public static class HorarioBaseService
    {
        public static Result<List<NamedItem<string>>> GetEscolas(int app)
        {
            using (var db = Connections.Open("InovarGlobal"))
            {
                return Result<List<NamedItem<string>>>.FromOk(db.Query<NamedItem<string>>("SELECT CAST(Pk_Escola AS TEXT) AS Id, NomeImpressao AS Name FROM Escola ORDER BY NomeImpressao").ToList());
            }
        }

        public static Result<List<NamedItem<string>>> GetGrupos(string idEscola, int app)
        {
            using (var db = Connections.Open("InovarGlobal"))
            {
                return Result<List<NamedItem<string>>>.FromOk(db.Query<NamedItem<string>>(@"SELECT DISTINCT g.Codigo AS Id, g.Nome AS Name FROM AgseDocente d
                    JOIN AgseGrupoRecrutamento g ON g.Codigo = d.CodigoGrupo WHERE d.IdEscola = @idEscola ORDER BY g.Codigo", new { idEscola }).ToList());
            }
        }

        public static Result<List<NamedItem<int>>> GetDocentes(string idEscola, string idGrupo, int app)
        {
            using (var db = Connections.Open("InovarGlobal"))
            {
                return Result<List<NamedItem<int>>>.FromOk(db.Query<NamedItem<int>>(@"SELECT p.Pk_Professor AS Id, p.Nome AS Name FROM AgseDocente d JOIN Professor p ON p.Pk_Professor = d.IdProfessor
                    WHERE d.IdEscola = @idEscola AND d.CodigoGrupo = @idGrupo ORDER BY p.Nome", new { idEscola, idGrupo }).ToList());
            }
        }

        public static Result<List<HorarioDocente>> GetHorarios(int idDocente, string idEscola, string idGrupo, int app)
        {
            using (var db = Connections.Open("InovarGlobal"))
            {
                return Result<List<HorarioDocente>>.FromOk(db.Query<HorarioDocente>(@"SELECT h.Id, h.IdProfessor, h.AnoLetivo, h.Nome, h.Inicio FROM AgseHorario h
                    JOIN AgseDocente d ON d.IdProfessor = h.IdProfessor WHERE h.IdProfessor = @idDocente AND d.IdEscola = @idEscola AND d.CodigoGrupo = @idGrupo
                    ORDER BY h.Inicio DESC", new { idDocente, idEscola, idGrupo }).ToList());
            }
        }

        public static Result<List<ManchaEvento>> GetEventos(string idEscola, string idGrupo, int idDocente, string idHorario, int app)
        {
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
                var horario = db.Query<HorarioDocente>("SELECT Id, IdProfessor, AnoLetivo, Nome, Inicio FROM AgseHorario WHERE IdProfessor = @id ORDER BY Inicio DESC LIMIT 1", new { id }).FirstOrDefault();
                if (horario == null) return Result<ManchaHoraria>.FromError("O docente não tem horário.");
                return ManchaHorariaEdicaoService.Get(horario.Id, horario.AnoLetivo, app);
            }
        }

        public static Result<int> GuardarHoraExtra(GuardarHoraExtraRequest model)
        {
            using (var db = Connections.Open("InovarGlobal"))
            {
                if (db.ExecuteScalar<int>("SELECT COUNT(*) FROM AgseHorario WHERE Id = @IdHorario", model) == 0) return Result<int>.FromError("Horário não encontrado.");
                var eventos = db.Query<ManchaEvento>("SELECT " + Agse.ColunasEvento + "WHERE e.IdHorario = @IdHorario", model).ToList();
                var extra = new ManchaEvento { DiaSemana = model.DiaSemana, HoraInicio = model.HoraInicio, HoraFim = model.HoraFim, Tipo = "Extra", Descricao = model.Descricao };
                var erro = Agse.Validar(eventos.Concat(new[] { extra }));
                if (erro != null) return Result<int>.FromError(erro);
                return Result<int>.FromOk(db.ExecuteScalar<int>(@"INSERT INTO AgseManchaEvento (IdHorario, DiaSemana, HoraInicio, HoraFim, Tipo, Descricao)
                    VALUES (@IdHorario, @DiaSemana, @HoraInicio, @HoraFim, 'Extra', @Descricao); SELECT last_insert_rowid()", model));
            }
        }
    }

    /// <summary>Editing a timetable's load map.</summary>
    public static class ManchaHorariaEdicaoService
    {
        public static readonly string[] TiposEvento = { "Letiva", "NaoLetiva", "Extra" };

        public static Result<ManchaHoraria> Get(string idHorario, int anoLetivo, int app)
        {
            using (var db = Connections.Open("InovarGlobal"))
            {
                var horario = db.Query<HorarioDocente>("SELECT Id, IdProfessor, AnoLetivo, Nome, Inicio FROM AgseHorario WHERE Id = @idHorario AND AnoLetivo = @anoLetivo",
                    new { idHorario, anoLetivo }).FirstOrDefault();
                if (horario == null) return Result<ManchaHoraria>.FromError("Horário não encontrado.");
                var eventos = db.Query<ManchaEvento>("SELECT " + Agse.ColunasEvento + "WHERE e.IdHorario = @idHorario ORDER BY e.DiaSemana, e.HoraInicio", new { idHorario }).ToList();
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
            if (model.Eventos.Any(e => !TiposEvento.Contains(e.Tipo))) return Result.FromError("Tipo de evento inválido.");
            var erro = Agse.Validar(model.Eventos);
            if (erro != null) return Result.FromError(erro);
            using (var db = Connections.Open("InovarGlobal"))
            using (var transaction = db.BeginTransaction())
            {
                if (db.ExecuteScalar<int>("SELECT COUNT(*) FROM AgseHorario WHERE Id = @IdHorario AND AnoLetivo = @AnoLetivo", model, transaction) == 0)
                    return Result.FromError("Horário não encontrado.");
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
                var doDocente = aulas.Where(a => a.IdProfessor == idDocente).ToList();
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
            var dias = Enumerable.Range(2, 6).Select(d => new NamedItem<int>(d, CultureInfo.GetCultureInfo("pt-PT").DateTimeFormat.GetDayName((DayOfWeek)((d - 1) % 7)))).ToList();
            return Result<object>.FromOk(new { DiasSemana = dias, TiposEvento });
        }
    }

    /// <summary>Recreates the teachers' load maps of a week from the classes' timetables.</summary>
    public static class HorariosImportacaoService
    {
        public static Result<int> ImportSemana(int anoLetivo, DateTime data, bool incluirSemDocenteAtribuido, string user, string ip)
        {
            var segunda = data.Date.AddDays(-(((int)data.DayOfWeek + 6) % 7));
            using (var db = Connections.Open("InovarGlobal"))
            {
                var aulas = Aula.DoAno(db, anoLetivo).Where(a => a.IdProfessor != null || incluirSemDocenteAtribuido).ToList();
                using (var transaction = db.BeginTransaction())
                {
                    foreach (var docente in aulas.GroupBy(a => a.IdProfessor ?? 0))
                    {
                        var id = $"{docente.Key}-{anoLetivo}-{segunda:yyyyMMdd}";
                        db.Execute(@"DELETE FROM AgseManchaEvento WHERE IdHorario = @id; DELETE FROM AgseHorario WHERE Id = @id;
                            INSERT INTO AgseHorario (Id, IdProfessor, AnoLetivo, Nome, Inicio) VALUES (@id, @idProfessor, @anoLetivo, @nome, @segunda)",
                            new { id, idProfessor = docente.Key, anoLetivo, nome = "Semana de " + segunda.ToString("dd/MM/yyyy"), segunda }, transaction);
                        db.Execute(@"INSERT INTO AgseManchaEvento (IdHorario, DiaSemana, HoraInicio, HoraFim, Tipo, IdTurma, IdDisciplina)
                            VALUES (@id, @DiaSemana, @HoraInicio, @HoraTermo, 'Letiva', @IdTurma, @IdDisciplina)",
                            docente.Select(a => new { id, a.DiaSemana, a.HoraInicio, a.HoraTermo, a.IdTurma, a.IdDisciplina }), transaction);
                    }
                    transaction.Commit();
                }
                new LogService(user, ip).SetLog("AGSE", $"Manchas horárias da semana de {segunda:dd/MM/yyyy} recriadas ({aulas.Count} aulas).");
                return Result<int>.FromOk(aulas.Count);
            }
        }
    }
}
