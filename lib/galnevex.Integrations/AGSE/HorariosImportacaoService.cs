/*
 * Rebuilds, in one transaction, the load maps of the week containing a given date from the year's
 * class timetables. Each teacher's lessons become Letiva events of a timetable whose id combines
 * teacher, year and that week's Monday.
 */
using Dapper;
using galnevex.Services.Responses;
using InovarDal;
using InovarServices.EnsinoBasico;
using System;
using System.Linq;

namespace galnevex.Integrations.AGSE
{
    /// <summary>Recreates the teachers' load maps of a week from the classes' timetables.</summary>
    public static class HorariosImportacaoService
    {
        public static Result<int> ImportSemana(int anoLetivo, DateTime data, bool incluirSemDocenteAtribuido, string user, string ip)
        {
            // Steps back to Monday, since (DayOfWeek + 6) % 7 is the number of days since Monday.
            // For example, Wednesday (3) gives 2 and Sunday (0) gives 6.
            var segunda = data.Date.AddDays(-(((int)data.DayOfWeek + 6) % 7));
            using (var db = Connections.Open("InovarGlobal"))
            {
                var aulas = Aula.DoAno(db, anoLetivo).Where(a => a.IdProfessor != null || incluirSemDocenteAtribuido).ToList();
                using (var transaction = db.BeginTransaction())
                {
                    // Unassigned lessons, when included, share one timetable under teacher 0.
                    foreach (var docente in aulas.GroupBy(a => a.IdProfessor ?? 0))
                    {
                        // The same teacher, year and week give the same id, so rerunning an import
                        // replaces that timetable instead of adding another.
                        var id = $"{docente.Key}-{anoLetivo}-{segunda:yyyyMMdd}";
                        // Events are deleted before their timetable. Timetables of teachers absent
                        // from this import are left as they are.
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
                // Counts lesson rows, which repeat a slot taught by several teachers.
                return Result<int>.FromOk(aulas.Count);
            }
        }
    }
}
