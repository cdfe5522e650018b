/*
 * Serves the student-facing side of extracurricular activities. It finds a student's current
 * class, lists the activities and pathways open to a grade with their free places and whether the
 * student is registered, and lists and saves registrations. SaveInscricoes reads the year's
 * settings from ConfiguracoesService and checks the registration days and the per-student maximum
 * against the registrations already held. It then registers activity by activity through
 * AlunosService, and registers pathways in one call to PercursosService, gathering their messages
 * and counts. MostraProximoAnoLetivo applies the same day check to the following year.
 */
using Dapper;
using galnevex.Services.AtividadesExtra.Models;
using galnevex.Services.Responses;
using InovarDal;
using System;
using System.Collections.Generic;
using System.Linq;

namespace galnevex.Services.AtividadesExtra.Services
{
    public static class AlunoTurmaService
    {
        /// <summary>The student's class in the year; an empty one when the student has none.</summary>
        public static AlunoTurma GetTurmaAluno(int idAluno, int anoLetivo)
        {
            using (var db = Connections.Open("InovarGlobal"))
            {
                // Cancelled enrolments, those with DataAnulacao set, are skipped, and among
                // several active ones the highest Pk_Matricula wins. No match gives a new
                // AlunoTurma with default values instead of null.
                return db.QueryFirstOrDefault<AlunoTurma>(@"SELECT t.Pk_Turma AS IdTurma, t.FK_Ano AS IdAno FROM Matricula m JOIN Turma t ON t.Pk_Turma = m.FK_Turma
                    WHERE m.FK_Aluno = @idAluno AND t.AnoLectivo = @anoLetivo AND m.DataAnulacao IS NULL ORDER BY m.Pk_Matricula DESC", new { idAluno, anoLetivo }) ?? new AlunoTurma();
            }
        }
    }

    /// <summary>What students (and their guardians) see and register for.</summary>
    public static class ConsultaService
    {
        public static Result<List<AtividadeExtraParaInscrever>> GetAtividadesParaInscrever(int anoLetivo, int idAluno, int idAno)
        {
            using (var db = Connections.Open("InovarGlobal"))
            {
                // Pathways are excluded (IsPercurso = 0). Vagas 0 gives VagasLivres -1; otherwise
                // it is places minus registrations, floored at 0 by SQLite's two-argument MAX. For
                // example, 20 places with 5 registrations give 15, and 20 with 23 give 0. An
                // activity with no grade rows is offered to every grade, and one with grade rows
                // only to a listed idAno.
                return Result<List<AtividadeExtraParaInscrever>>.FromOk(db.Query<AtividadeExtraParaInscrever>(@"SELECT a.Id, a.Nome, a.Vagas,
                        CASE WHEN a.Vagas = 0 THEN -1 ELSE MAX(a.Vagas - (SELECT COUNT(*) FROM AtividadeExtraInscricao i WHERE i.IdAtividade = a.Id), 0) END AS VagasLivres,
                        EXISTS (SELECT 1 FROM AtividadeExtraInscricao i WHERE i.IdAtividade = a.Id AND i.IdAluno = @idAluno) AS Inscrito
                    FROM AtividadeExtra a WHERE a.AnoLetivo = @anoLetivo AND a.IsPercurso = 0
                      AND (NOT EXISTS (SELECT 1 FROM AtividadeExtraAno y WHERE y.IdAtividade = a.Id) OR EXISTS (SELECT 1 FROM AtividadeExtraAno y WHERE y.IdAtividade = a.Id AND y.Ano = @idAno))
                    ORDER BY a.Nome", new { anoLetivo, idAluno, idAno }).ToList());
            }
        }

        public static Result<List<AtividadeExtraParaInscrever>> GetPercursosParaInscrever(int anoLetivo, int idAluno, int idAno)
        {
            using (var db = Connections.Open("InovarGlobal"))
            {
                // Pathways carry no places here: Vagas is fixed at 0 and VagasLivres at -1, the
                // same shape as an activity with Vagas 0.
                return Result<List<AtividadeExtraParaInscrever>>.FromOk(db.Query<AtividadeExtraParaInscrever>(@"SELECT p.Id, p.Nome, 0 AS Vagas, -1 AS VagasLivres,
                        EXISTS (SELECT 1 FROM AtividadeExtraPercursoInscricao i WHERE i.IdPercurso = p.Id AND i.IdAluno = @idAluno) AS Inscrito
                    FROM AtividadeExtraPercurso p WHERE p.AnoLetivo = @anoLetivo ORDER BY p.Nome", new { anoLetivo, idAluno }).ToList());
            }
        }

        /// <summary>The next year's activities for the grade the student moves on to.</summary>
        public static Result<List<AtividadeExtraParaInscrever>> GetAtividadesParaInscreverProximoAno(int anoLetivo, int idAluno, int idAno)
        {
            // Only the grade moves up by one; anoLetivo is passed on unchanged, so the caller
            // supplies the year to read.
            return GetAtividadesParaInscrever(anoLetivo, idAluno, idAno + 1);
        }

        public static Result<List<AtividadeExtraParaInscrever>> GetPercursosParaInscreverProximoAno(int anoLetivo, int idAluno, int idAno)
        {
            return GetPercursosParaInscrever(anoLetivo, idAluno, idAno + 1);
        }

        /// <summary>
        /// {0} takes the comparison operator for the year. Activity registrations take Matriculado
        /// from AtividadeExtraMatricula, while pathway registrations report IsPercurso and
        /// Matriculado as 1. UNION ALL keeps both sets, and ORDER BY 1 DESC, 3 sorts by year
        /// descending, then by name.
        /// </summary>
        const string Inscricoes = @"SELECT a.AnoLetivo, a.Id AS IdAtividade, a.Nome, 0 AS IsPercurso,
                EXISTS (SELECT 1 FROM AtividadeExtraMatricula m WHERE m.IdAtividade = a.Id AND m.IdAluno = i.IdAluno) AS Matriculado
            FROM AtividadeExtraInscricao i JOIN AtividadeExtra a ON a.Id = i.IdAtividade WHERE i.IdAluno = @idAluno AND a.AnoLetivo {0} @anoLetivo
            UNION ALL SELECT p.AnoLetivo, p.Id, p.Nome, 1, 1 FROM AtividadeExtraPercursoInscricao i JOIN AtividadeExtraPercurso p ON p.Id = i.IdPercurso
            WHERE i.IdAluno = @idAluno AND p.AnoLetivo {0} @anoLetivo ORDER BY 1 DESC, 3";

        /// <summary>The student's registrations of the years before.</summary>
        public static Result<List<AtividadeExtraInscricaoAluno>> GetHistoricoInscricoes(int idAluno, int anoLetivo)
        {
            using (var db = Connections.Open("InovarGlobal"))
            {
                // "<" selects the registrations of every earlier year.
                return Result<List<AtividadeExtraInscricaoAluno>>.FromOk(db.Query<AtividadeExtraInscricaoAluno>(string.Format(Inscricoes, "<"), new { idAluno, anoLetivo }).ToList());
            }
        }

        public static Result<List<AtividadeExtraInscricaoAluno>> GetTodasInscricoesAluno(int idAluno, int anoLetivo)
        {
            using (var db = Connections.Open("InovarGlobal"))
            {
                // "=" keeps only the given year, for activities and pathways alike.
                return Result<List<AtividadeExtraInscricaoAluno>>.FromOk(db.Query<AtividadeExtraInscricaoAluno>(string.Format(Inscricoes, "="), new { idAluno, anoLetivo }).ToList());
            }
        }

        /// <summary>True while the next year's registrations are open: it has settings, and today lies in its registration days.</summary>
        public static Result<bool> MostraProximoAnoLetivo(int anoLetivo)
        {
            using (var db = Connections.Open("InovarGlobal"))
            {
                // A year with no settings row is treated as closed, whatever dates GetConfig's
                // fallback model carries.
                var existe = db.ExecuteScalar<int>("SELECT COUNT(*) FROM AtividadeExtraConfig WHERE AnoLetivo = @proximo", new { proximo = anoLetivo + 1 }) > 0;
                return Result<bool>.FromOk(existe && DentroDasDatas(ConfiguracoesService.GetConfig(anoLetivo + 1).Value));
            }
        }

        static bool DentroDasDatas(AtividadeExtraConfigGeralModel config)
        {
            // A null bound leaves that side open. Both ends are compared by date and are
            // inclusive, so registrations stay open through the whole last day.
            return (config.InscricoesInicio == null || config.InscricoesInicio.Value.Date <= DateTime.Today)
                && (config.InscricoesFim == null || DateTime.Today <= config.InscricoesFim.Value.Date);
        }

        /// <summary>
        /// Registers the student for the activities (places and clashes as for any registration)
        /// and pathways, while the year's registrations are open and within its most activities a
        /// student may take.
        /// </summary>
        public static AtividadeExtraInscreverResult SaveInscricoes(AtividadeExtraInscreverAlunoObj model, string userName, string ip)
        {
            if (model == null || model.IdAluno <= 0)
                return new AtividadeExtraInscreverResult(false, "", 0);
            // Unlike MostraProximoAnoLetivo, no settings row is required here; GetConfig's
            // fallback model goes straight to the day check.
            var config = ConfiguracoesService.GetConfig(model.AnoLetivo).Value;
            if (!DentroDasDatas(config))
                return new AtividadeExtraInscreverResult(false, "As inscrições não estão abertas.", 0);

            // Duplicate ids in the request are counted and registered once.
            var atividades = (model.Atividades ?? new List<int>()).Distinct().ToList();
            var maximo = config.MaxAtividadesPorAluno;
            // Only activity registrations count towards the maximum; pathways are left out.
            var atuais = GetTodasInscricoesAluno(model.IdAluno, model.AnoLetivo).Value.Where(i => !i.IsPercurso).Select(i => i.IdAtividade);
            // The union counts the activities held plus the new ones without double-counting. With
            // activities 3 and 5 held, 5 and 7 requested and a maximum of 2, the union has 3 ids
            // and the request fails. A maximum of 0 or less sets no limit.
            if (maximo > 0 && atuais.Union(atividades).Count() > maximo)
                return new AtividadeExtraInscreverResult(false, "Só pode inscrever-se em " + maximo + " atividades.", 0);

            var mensagens = new List<string>();
            var inscritos = 0;
            foreach (var idAtividade in atividades)
            {
                // Each activity is registered on its own for this one student, so one refusal does
                // not stop the rest; its count and any message are collected.
                var resultado = AlunosService.InscreverAlunosAtividade(new AtividadeExtraInscreverAtividadeObj { IdAtividade = idAtividade, Alunos = new List<int> { model.IdAluno } }, userName, ip);
                inscritos += resultado.Inscritos;
                if (!string.IsNullOrEmpty(resultado.Message))
                    mensagens.Add(resultado.Message);
            }
            // Pathways are registered in a single call after the activities, and only their count
            // is kept, not any message.
            if (model.Percursos != null && model.Percursos.Any())
                inscritos += PercursosService.SavePercursoInscricao(model.Percursos.Select(p => new AtividadeExtraPercursoInscricao { IdPercurso = p, IdAluno = model.IdAluno }).ToList(), userName, ip).Inscritos;
            // Success means no activity returned a message, even when some were registered; the
            // messages are joined one per line.
            return new AtividadeExtraInscreverResult(!mensagens.Any(), string.Join(Environment.NewLine, mensagens), inscritos);
        }
    }
}
