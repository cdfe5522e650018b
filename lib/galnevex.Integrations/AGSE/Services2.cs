using Dapper;
using galnevex.Integrations.AGSE.Models;
using galnevex.Services.Models;
using galnevex.Services.Responses;
using InovarDal;
using InovarServices.EnsinoBasico;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;

namespace galnevex.Integrations.AGSE
{
    /// <summary>The recruitment group of each subject (for all the year's classes, or for one).</summary>
    public static class GrupoRecrutamentoDisciplinaService
    {
        public static Result<List<GrupoRecrutamentoDisciplina>> GetAll(int anoLetivo)
        {
            using (var db = Connections.Open("InovarGlobal"))
            {
                return Result<List<GrupoRecrutamentoDisciplina>>.FromOk(db.Query<GrupoRecrutamentoDisciplina>(@"SELECT m.Id, m.IdDisciplina, d.NomeExtenso AS Disciplina, m.IdTurma,
                    t.NomeTurma AS Turma, m.CodigoGrupo, g.Nome AS Grupo FROM AgseGrupoRecrutamentoDisciplina m JOIN Disciplina d ON d.Pk_Disciplina = m.IdDisciplina
                    LEFT JOIN Turma t ON t.Pk_Turma = m.IdTurma LEFT JOIN AgseGrupoRecrutamento g ON g.Codigo = m.CodigoGrupo
                    WHERE m.AnoLetivo = @anoLetivo ORDER BY d.NomeExtenso, m.IdTurma", new { anoLetivo }).ToList());
            }
        }

        public static Result<List<NamedItem<string>>> GetGruposRecrutamento()
        {
            using (var db = Connections.Open("InovarGlobal"))
            {
                return Result<List<NamedItem<string>>>.FromOk(db.Query<NamedItem<string>>("SELECT Codigo AS Id, Nome AS Name FROM AgseGrupoRecrutamento ORDER BY Codigo").ToList());
            }
        }

        /// <summary>The year's classes with the subjects their timetables hold.</summary>
        public static Result<List<TurmaDisciplinas>> GetTurmas(int anoLetivo)
        {
            using (var db = Connections.Open("InovarGlobal"))
            {
                return Result<List<TurmaDisciplinas>>.FromOk(db.Query<(int IdTurma, string Turma, string Disciplina)>(@"SELECT t.Pk_Turma, t.NomeTurma, d.NomeExtenso FROM Turma t
                    LEFT JOIN OfertaTurno o ON o.IdTurma = t.Pk_Turma LEFT JOIN Disciplina d ON d.Pk_Disciplina = o.IdDisciplina
                    WHERE t.AnoLectivo = @anoLetivo ORDER BY t.NomeTurma, d.NomeExtenso", new { anoLetivo })
                    .GroupBy(r => r.IdTurma).Select(g => new TurmaDisciplinas
                    {
                        IdTurma = g.Key, Turma = g.First().Turma, Disciplinas = g.Where(r => r.Disciplina != null).Select(r => r.Disciplina).Distinct().ToList()
                    }).ToList());
            }
        }

        /// <summary>Adds or changes mappings; a subject has one group per class (0: every class).</summary>
        public static Result Save(List<GrupoRecrutamentoDisciplina> model, string user, string ip, int anoLetivo)
        {
            if (model.GroupBy(m => new { m.IdDisciplina, m.IdTurma }).Any(g => g.Count() > 1)) return Result.FromError("Há disciplinas repetidas.");
            using (var db = Connections.Open("InovarGlobal"))
            using (var transaction = db.BeginTransaction())
            {
                var grupos = db.Query<string>("SELECT Codigo FROM AgseGrupoRecrutamento", transaction: transaction).ToList();
                if (model.Any(m => !grupos.Contains(m.CodigoGrupo))) return Result.FromError("Grupo de recrutamento desconhecido.");
                foreach (var m in model)
                {
                    var param = new { m.Id, anoLetivo, m.IdDisciplina, m.IdTurma, m.CodigoGrupo };
                    if (db.ExecuteScalar<int>("SELECT COUNT(*) FROM AgseGrupoRecrutamentoDisciplina WHERE AnoLetivo = @anoLetivo AND IdDisciplina = @IdDisciplina AND IdTurma = @IdTurma AND Id <> @Id", param, transaction) > 0)
                        return Result.FromError("A disciplina já tem grupo de recrutamento.");
                    if (m.Id == 0)
                        db.Execute("INSERT INTO AgseGrupoRecrutamentoDisciplina (AnoLetivo, IdDisciplina, IdTurma, CodigoGrupo) VALUES (@anoLetivo, @IdDisciplina, @IdTurma, @CodigoGrupo)", param, transaction);
                    else
                        db.Execute("UPDATE AgseGrupoRecrutamentoDisciplina SET IdDisciplina = @IdDisciplina, IdTurma = @IdTurma, CodigoGrupo = @CodigoGrupo WHERE Id = @Id AND AnoLetivo = @anoLetivo", param, transaction);
                }
                transaction.Commit();
            }
            new LogService(user, ip).SetLog("AGSE", $"Grupos de recrutamento das disciplinas de {anoLetivo} gravados ({model.Count}).");
            return Result.FromOk();
        }

        public static Result Eliminar(int id, int anoLetivo, string user, string ip)
        {
            using (var db = Connections.Open("InovarGlobal"))
            {
                if (db.Execute("DELETE FROM AgseGrupoRecrutamentoDisciplina WHERE Id = @id AND AnoLetivo = @anoLetivo", new { id, anoLetivo }) == 0)
                    return Result.FromError("Correspondência não encontrada.");
            }
            new LogService(user, ip).SetLog("AGSE", $"Grupo de recrutamento de disciplina {id} eliminado.");
            return Result.FromOk();
        }
    }

    /// <summary>The hours with no teacher, per school and recruitment group: computed from the timetables, adjusted by what was saved.</summary>
    public static class AgseNecessidadesService
    {
        static List<ManchaHorariaNecessidade> Todas(int anoLetivo)
        {
            using (var db = Connections.Open("InovarGlobal"))
            {
                var calculadas = Aula.DoAno(db, anoLetivo).Where(a => a.IdProfessor == null)
                    .GroupBy(a => new { a.IdEscola, CodigoGrupo = a.CodigoGrupo ?? "", a.IdTurma, a.IdDisciplina })
                    .Select(g => new ManchaHorariaNecessidade
                    {
                        AnoLetivo = anoLetivo, IdEscola = g.Key.IdEscola, CodigoGrupo = g.Key.CodigoGrupo, IdTurma = g.Key.IdTurma, Turma = g.First().Turma,
                        IdDisciplina = g.Key.IdDisciplina, Disciplina = g.First().Disciplina, HorasSemDocente = g.Sum(a => a.Horas)
                    }).ToList();
                foreach (var n in calculadas) n.Horas = n.HorasSemDocente;
                foreach (var guardada in db.Query<ManchaHorariaNecessidade>("SELECT * FROM AgseNecessidade WHERE AnoLetivo = @anoLetivo", new { anoLetivo }))
                {
                    var n = calculadas.FirstOrDefault(c => c.IdEscola == guardada.IdEscola && c.CodigoGrupo == guardada.CodigoGrupo && c.IdTurma == guardada.IdTurma && c.IdDisciplina == guardada.IdDisciplina);
                    if (n == null) calculadas.Add(n = guardada);
                    n.Horas = guardada.Horas;
                    n.Observacoes = guardada.Observacoes;
                }
                return calculadas;
            }
        }

        public static Result<List<TotalNecessidades>> GetTotaisPorGrupoRecrutamento(int anoLetivo)
        {
            using (var db = Connections.Open("InovarGlobal"))
            {
                var grupos = db.Query<NamedItem<string>>("SELECT Codigo AS Id, Nome AS Name FROM AgseGrupoRecrutamento").ToDictionary(g => g.Id, g => g.Name);
                return Result<List<TotalNecessidades>>.FromOk(Todas(anoLetivo).GroupBy(n => new { n.IdEscola, n.CodigoGrupo }).Select(g => new TotalNecessidades
                {
                    IdEscola = g.Key.IdEscola, CodigoGrupo = g.Key.CodigoGrupo, Grupo = grupos.TryGetValue(g.Key.CodigoGrupo, out var nome) ? nome : "Sem grupo",
                    Horas = g.Sum(n => n.Horas)
                }).OrderBy(t => t.IdEscola).ThenBy(t => t.CodigoGrupo).ToList());
            }
        }

        public static Result<List<ManchaHorariaNecessidade>> GetByPorGrupoRecrutamento(int anoLetivo, string idEscola, string grupo)
        {
            return Result<List<ManchaHorariaNecessidade>>.FromOk(Todas(anoLetivo).Where(n => n.IdEscola == idEscola && n.CodigoGrupo == grupo).OrderBy(n => n.Turma).ThenBy(n => n.Disciplina).ToList());
        }

        /// <summary>Keeps the hours and notes given for needs.</summary>
        public static Result Save(List<ManchaHorariaNecessidade> model, string user, string ip)
        {
            if (model.Any(n => n.Horas < 0)) return Result.FromError("As horas não podem ser negativas.");
            using (var db = Connections.Open("InovarGlobal"))
            {
                db.Execute(@"INSERT OR REPLACE INTO AgseNecessidade (AnoLetivo, IdEscola, CodigoGrupo, IdTurma, IdDisciplina, Horas, Observacoes)
                    VALUES (@AnoLetivo, @IdEscola, @CodigoGrupo, @IdTurma, @IdDisciplina, @Horas, @Observacoes)", model);
            }
            new LogService(user, ip).SetLog("AGSE", $"Necessidades gravadas ({model.Count}).");
            return Result.FromOk();
        }
    }

    /// <summary>The year's figures of the timetabling.</summary>
    public static class AgseDashboardService
    {
        public static Result<AgseDashboard> GetDashboard(int anoLetivo)
        {
            using (var db = Connections.Open("InovarGlobal"))
            {
                var eventos = db.Query<ManchaEvento>("SELECT " + Agse.ColunasEvento + "JOIN AgseHorario h ON h.Id = e.IdHorario WHERE h.AnoLetivo = @anoLetivo", new { anoLetivo }).ToList();
                var horas = Agse.HorasPorTipo(eventos);
                Func<string, decimal> tipo = t => horas.TryGetValue(t, out var h) ? h : 0;
                return Result<AgseDashboard>.FromOk(new AgseDashboard
                {
                    Docentes = db.ExecuteScalar<int>("SELECT COUNT(DISTINCT IdProfessor) FROM AgseHorario WHERE AnoLetivo = @anoLetivo AND IdProfessor > 0", new { anoLetivo }),
                    Horarios = db.ExecuteScalar<int>("SELECT COUNT(*) FROM AgseHorario WHERE AnoLetivo = @anoLetivo", new { anoLetivo }),
                    HorasLetivas = tipo("Letiva"), HorasNaoLetivas = tipo("NaoLetiva"), HorasExtra = tipo("Extra"),
                    HorasNecessidades = AgseNecessidadesService.GetTotaisPorGrupoRecrutamento(anoLetivo).Value.Sum(t => t.Horas),
                    TurmasSemCorrespondencia = GetTurmasComDisciplinasSemCorrespondencia(anoLetivo).Value.Count,
                    Exportacoes = db.ExecuteScalar<int>("SELECT COUNT(*) FROM AgseExportacao WHERE AnoLetivo = @anoLetivo", new { anoLetivo })
                });
            }
        }

        /// <summary>The classes with subjects in their timetable that have no recruitment group.</summary>
        public static Result<List<TurmaDisciplinas>> GetTurmasComDisciplinasSemCorrespondencia(int anoLetivo)
        {
            using (var db = Connections.Open("InovarGlobal"))
            {
                return Result<List<TurmaDisciplinas>>.FromOk(Aula.DoAno(db, anoLetivo).Where(a => a.CodigoGrupo == null).GroupBy(a => a.IdTurma)
                    .Select(g => new TurmaDisciplinas { IdTurma = g.Key, Turma = g.First().Turma, Disciplinas = g.Select(a => a.Disciplina).Distinct().OrderBy(d => d).ToList() })
                    .OrderBy(t => t.Turma).ToList());
            }
        }
    }

    /// <summary>The exports for the timetabling program: each a stored JSON document with its report.</summary>
    public static class AGSEExportacaoService
    {
        static Result<int> Guardar(int anoLetivo, string tipo, object documento, List<string> relatorio, string user, string ip)
        {
            using (var db = Connections.Open("InovarGlobal"))
            {
                var id = db.ExecuteScalar<int>(@"INSERT INTO AgseExportacao (AnoLetivo, Tipo, Data, Utilizador, Json, Relatorio)
                    VALUES (@anoLetivo, @tipo, @agora, @user, @json, @texto); SELECT last_insert_rowid()",
                    new { anoLetivo, tipo, agora = DateTime.Now, user, json = JsonConvert.SerializeObject(documento), texto = string.Join(Environment.NewLine, relatorio) });
                new LogService(user, ip).SetLog("AGSE", $"Exportação {tipo} de {anoLetivo}: {id}.");
                return Result<int>.FromOk(id);
            }
        }

        /// <summary>The year's load maps: each timetable with its events.</summary>
        public static Result<int> ExportarManchaHoraria(int anoLetivo, string user, string ip)
        {
            using (var db = Connections.Open("InovarGlobal"))
            {
                var horarios = db.Query<HorarioDocente>("SELECT Id, IdProfessor, AnoLetivo, Nome, Inicio FROM AgseHorario WHERE AnoLetivo = @anoLetivo ORDER BY IdProfessor, Inicio", new { anoLetivo }).ToList();
                if (!horarios.Any()) return Result<int>.FromError("Não há manchas horárias no ano letivo.");
                var documento = horarios.Select(h => new
                {
                    h.Id, h.IdProfessor, h.Nome, h.Inicio,
                    Grupo = db.ExecuteScalar<string>("SELECT CodigoGrupo FROM AgseDocente WHERE IdProfessor = @IdProfessor", h),
                    Eventos = db.Query<ManchaEvento>("SELECT " + Agse.ColunasEvento + "WHERE e.IdHorario = @Id ORDER BY e.DiaSemana, e.HoraInicio", h).ToList()
                }).ToList();
                var relatorio = new List<string> { $"{documento.Count} horários, {documento.Sum(d => d.Eventos.Count)} eventos." };
                relatorio.AddRange(documento.Where(d => d.Grupo == null).Select(d => $"Horário {d.Id}: docente sem grupo de recrutamento."));
                return Guardar(anoLetivo, "ManchaHoraria", documento, relatorio, user, ip);
            }
        }

        /// <summary>The year's lesson keys: class, subject, day, times and teacher of each lesson.</summary>
        public static Result<int> ExportarChaveAula(int anoLetivo, string user, string ip)
        {
            using (var db = Connections.Open("InovarGlobal"))
            {
                var aulas = Aula.DoAno(db, anoLetivo);
                if (!aulas.Any()) return Result<int>.FromError("Não há aulas no horário das turmas.");
                var documento = aulas.Select(a => new { Chave = $"{a.IdTurma}|{a.IdDisciplina}|{a.DiaSemana}|{a.HoraInicio}", a.Turma, a.Disciplina, a.DiaSemana, a.HoraInicio, a.HoraTermo, a.IdProfessor, a.CodigoGrupo }).ToList();
                var relatorio = new List<string> { $"{documento.Count} aulas.", $"{aulas.Count(a => a.IdProfessor == null)} aulas sem docente.", $"{aulas.Count(a => a.CodigoGrupo == null)} aulas sem grupo de recrutamento." };
                return Guardar(anoLetivo, "ChaveAula", documento, relatorio, user, ip);
            }
        }

        /// <summary>A skeleton export: the year's schools, groups and teachers, with no events.</summary>
        public static Result<int> CriarDadosDummy(int anoLetivo, string user, string ip)
        {
            using (var db = Connections.Open("InovarGlobal"))
            {
                var docentes = db.Query<(int IdProfessor, string Nome, string IdEscola, string CodigoGrupo)>(
                    "SELECT d.IdProfessor, p.Nome, d.IdEscola, d.CodigoGrupo FROM AgseDocente d JOIN Professor p ON p.Pk_Professor = d.IdProfessor ORDER BY p.Nome")
                    .Select(d => new { d.IdProfessor, d.Nome, d.IdEscola, d.CodigoGrupo, Eventos = new object[0] }).ToList();
                return Guardar(anoLetivo, "Dummy", docentes, new List<string> { $"{docentes.Count} docentes sem eventos." }, user, ip);
            }
        }

        public static Result<List<ExportacaoResumo>> GetLista(int anoLetivo)
        {
            using (var db = Connections.Open("InovarGlobal"))
            {
                return Result<List<ExportacaoResumo>>.FromOk(db.Query<ExportacaoResumo>("SELECT Id, Tipo, Data, Utilizador, Relatorio FROM AgseExportacao WHERE AnoLetivo = @anoLetivo ORDER BY Id DESC",
                    new { anoLetivo }).ToList());
            }
        }

        public static Result<string> GetRelatorio(int id)
        {
            using (var db = Connections.Open("InovarGlobal"))
            {
                var texto = db.ExecuteScalar<string>("SELECT Relatorio FROM AgseExportacao WHERE Id = @id", new { id });
                return texto == null ? Result<string>.FromError("Exportação não encontrada.") : Result<string>.FromOk(texto);
            }
        }

        public static Result<string> GetJson(int id)
        {
            using (var db = Connections.Open("InovarGlobal"))
            {
                var json = db.ExecuteScalar<string>("SELECT Json FROM AgseExportacao WHERE Id = @id", new { id });
                return json == null ? Result<string>.FromError("Exportação não encontrada.") : Result<string>.FromOk(json);
            }
        }
    }
}
