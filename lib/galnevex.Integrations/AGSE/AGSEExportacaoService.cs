/*
 * Builds export documents for the AGSE timetabling program, stores each as JSON in AgseExportacao
 * with a text report, and reads back an export's list entry, report or JSON. Each Exportar method
 * queries its data, returns an error result when there is nothing to export, and otherwise hands
 * the document and report lines to Guardar. Guardar inserts the row, writes an audit log entry and
 * returns the new id. The stored JSON has whatever shape the calling method built, so each export
 * kind has its own layout.
 */
using Dapper;
using galnevex.Integrations.AGSE.Models;
using galnevex.Services.Responses;
using InovarDal;
using InovarServices.EnsinoBasico;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;

namespace galnevex.Integrations.AGSE
{
    /// <summary>The exports for the timetabling program: each a stored JSON document with its report.</summary>
    public static class AGSEExportacaoService
    {
        /// <summary>
        /// Report lines are joined with the platform newline, and the new key comes from
        /// last_insert_rowid on the same connection. The log entry is written before the id is
        /// returned.
        /// </summary>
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
                // Ordered by teacher, then start, which is the order of timetables in the
                // document.
                var horarios = db.Query<HorarioDocente>("SELECT Id, IdProfessor, AnoLetivo, Nome, Inicio FROM AgseHorario WHERE AnoLetivo = @anoLetivo ORDER BY IdProfessor, Inicio", new { anoLetivo }).ToList();
                if (!horarios.Any()) return Result<int>.FromError("Não há manchas horárias no ano letivo.");
                // Two more queries run per timetable, for the teacher's group code and the
                // timetable's events. ToList forces them while the connection is still open.
                var documento = horarios.Select(h => new
                {
                    h.Id, h.IdProfessor, h.Nome, h.Inicio,
                    Grupo = db.ExecuteScalar<string>("SELECT CodigoGrupo FROM AgseDocente WHERE IdProfessor = @IdProfessor", h),
                    Eventos = db.Query<ManchaEvento>("SELECT " + Agse.ColunasEvento + "WHERE e.IdHorario = @Id ORDER BY e.DiaSemana, e.HoraInicio", h).ToList()
                }).ToList();
                // First report line counts timetables and events; e.g. two timetables with 3 and 5
                // events give 2 horários, 8 eventos.
                var relatorio = new List<string> { $"{documento.Count} horários, {documento.Sum(d => d.Eventos.Count)} eventos." };
                // A timetable whose teacher has no group code gets one warning line but is still
                // exported.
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
                // Chave joins class id, subject id, day and start time with bars, e.g. class 12,
                // subject 7, day 2 gives 12|7|2| followed by the start time.
                var documento = aulas.Select(a => new { Chave = $"{a.IdTurma}|{a.IdDisciplina}|{a.DiaSemana}|{a.HoraInicio}", a.Turma, a.Disciplina, a.DiaSemana, a.HoraInicio, a.HoraTermo, a.IdProfessor, a.CodigoGrupo }).ToList();
                // Lessons with no teacher or no group are only counted here; they stay in the
                // document.
                var relatorio = new List<string> { $"{documento.Count} aulas.", $"{aulas.Count(a => a.IdProfessor == null)} aulas sem docente.", $"{aulas.Count(a => a.CodigoGrupo == null)} aulas sem grupo de recrutamento." };
                return Guardar(anoLetivo, "ChaveAula", documento, relatorio, user, ip);
            }
        }

        /// <summary>A skeleton export: the year's schools, groups and teachers, with no events.</summary>
        public static Result<int> CriarDadosDummy(int anoLetivo, string user, string ip)
        {
            using (var db = Connections.Open("InovarGlobal"))
            {
                // The query has no year filter; anoLetivo only labels the stored export.
                var docentes = db.Query<(int IdProfessor, string Nome, string IdEscola, string CodigoGrupo)>(
                    "SELECT d.IdProfessor, p.Nome, d.IdEscola, d.CodigoGrupo FROM AgseDocente d JOIN Professor p ON p.Pk_Professor = d.IdProfessor ORDER BY p.Nome")
                    .Select(d => new { d.IdProfessor, d.Nome, d.IdEscola, d.CodigoGrupo, Eventos = new object[0] }).ToList();
                // There is no empty check here, so zero teachers still stores an export with a
                // report of 0 docentes.
                return Guardar(anoLetivo, "Dummy", docentes, new List<string> { $"{docentes.Count} docentes sem eventos." }, user, ip);
            }
        }

        public static Result<List<ExportacaoResumo>> GetLista(int anoLetivo)
        {
            using (var db = Connections.Open("InovarGlobal"))
            {
                // Newest first by key; the JSON column is left out of the list.
                return Result<List<ExportacaoResumo>>.FromOk(db.Query<ExportacaoResumo>("SELECT Id, Tipo, Data, Utilizador, Relatorio FROM AgseExportacao WHERE AnoLetivo = @anoLetivo ORDER BY Id DESC",
                    new { anoLetivo }).ToList());
            }
        }

        public static Result<string> GetRelatorio(int id)
        {
            using (var db = Connections.Open("InovarGlobal"))
            {
                var texto = db.ExecuteScalar<string>("SELECT Relatorio FROM AgseExportacao WHERE Id = @id", new { id });
                // A null report is read as no export with that id.
                return texto == null ? Result<string>.FromError("Exportação não encontrada.") : Result<string>.FromOk(texto);
            }
        }

        public static Result<string> GetJson(int id)
        {
            using (var db = Connections.Open("InovarGlobal"))
            {
                var json = db.ExecuteScalar<string>("SELECT Json FROM AgseExportacao WHERE Id = @id", new { id });
                // Guardar serializes every document to a string, so a null here likewise means no
                // such export.
                return json == null ? Result<string>.FromError("Exportação não encontrada.") : Result<string>.FromOk(json);
            }
        }
    }
}
