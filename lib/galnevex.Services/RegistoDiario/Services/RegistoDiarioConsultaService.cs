/*
 * The guardians' side of the daily record. Every query is limited to published records of the
 * class that the given enrolment belongs to, through the shared Publicados fragment. From it come
 * the list of records, one record with the student's answers, notices and reaction, the saving of
 * a reaction, and monthly answer counts per descriptor. Descriptor texts are taken from
 * QuestionarioService. Notices are taken from RegistoDiarioCartazService.
 */
using Dapper;
using galnevex.Services.RegistoDiario.Models;
using galnevex.Services.Responses;
using InovarDal;
using System;
using System.Collections.Generic;
using System.Linq;

namespace galnevex.Services.RegistoDiario.Services
{
    /// <summary>The guardians' side: the published records of a student's class, their notices and reactions.</summary>
    public static class RegistoDiarioConsultaService
    {
        /// <summary>
        /// The join ties records to the enrolment's class, and only published ones pass. The
        /// fragment has a single "WHERE", so callers splice extra joins in by replacing it. The
        /// trailing space lets more conditions follow.
        /// </summary>
        const string Publicados = @"FROM RegistoDiario d JOIN Matricula m ON m.FK_Turma = d.IdTurma WHERE m.Pk_Matricula = @idMatricula AND d.Publicado = 1 ";

        public static List<RegistoDiarioPublicado> GetRegistosDiariosPublicadosByIdMatricula(int idMatricula)
        {
            using (var db = Connections.Open("InovarGlobal"))
            {
                // The subquery gives this student's reaction per record, or null when there is
                // none. Records come newest first.
                return db.Query<RegistoDiarioPublicado>(@"SELECT d.Id, d.Data, d.Resumo,
                    (SELECT IdReacao FROM RegistoDiarioReacao r WHERE r.IdRegistoDiario = d.Id AND r.IdMatricula = @idMatricula) AS IdReacao "
                    + Publicados + "ORDER BY d.Data DESC", new { idMatricula }).ToList();
            }
        }

        /// <summary>A published record as the student's guardian sees it: the student's answers, the notices for them, the reaction.</summary>
        public static Result<RegistoDiarioConsulta> Get(int idRegistoDiario, int idMatricula, int alunoId)
        {
            using (var db = Connections.Open("InovarGlobal"))
            {
                // A left join to the reaction keeps records that have no reaction yet. An
                // unpublished record, or one from another class, yields no row and so "not found".
                var consulta = db.Query<RegistoDiarioConsulta>("SELECT d.Id, d.Data, d.Resumo, r.IdReacao, r.Comentario " + Publicados.Replace("WHERE", @"
                    LEFT JOIN RegistoDiarioReacao r ON r.IdRegistoDiario = d.Id AND r.IdMatricula = m.Pk_Matricula WHERE") + "AND d.Id = @idRegistoDiario",
                    new { idMatricula, idRegistoDiario }).FirstOrDefault();
                if (consulta == null) return Result<RegistoDiarioConsulta>.FromError("Registo diário não encontrado.");
                // The name is read by alunoId, separately from the enrolment.
                consulta.Aluno = db.ExecuteScalar<string>("SELECT Nome FROM Aluno WHERE Pk_Aluno = @alunoId", new { alunoId });
                // Descriptors come from the questionnaire stored on the record. If it cannot be
                // loaded, perguntas is null and answers show their raw descriptor ids.
                var perguntas = QuestionarioService.GetQuestionarioById(db.ExecuteScalar<string>("SELECT IdQuestionario FROM RegistoDiario WHERE Id = @idRegistoDiario", new { idRegistoDiario })).Value?.Perguntas;
                consulta.Respostas = db.Query<RegistoDiarioResposta>("SELECT IdDescritor, Valor FROM RegistoDiarioResposta WHERE IdRegistoDiario = @idRegistoDiario AND IdMatricula = @idMatricula",
                    new { idRegistoDiario, idMatricula }).Select(r => new RespostaConsulta { Descritor = perguntas?.FirstOrDefault(p => p.Id == r.IdDescritor)?.Texto ?? r.IdDescritor, Valor = r.Valor }).ToList();
                // Notice ids for this enrolment across all records. The next line keeps only those
                // belonging to this record.
                var cartazes = db.Query<int>("SELECT IdCartaz FROM RegistoDiarioCartazAluno WHERE IdMatricula = @idMatricula", new { idMatricula }).ToList();
                consulta.Cartazes = RegistoDiarioCartazService.GetCartazes(idRegistoDiario).Where(c => cartazes.Contains(c.Id)).ToList();
                return Result<RegistoDiarioConsulta>.FromOk(consulta);
            }
        }

        /// <summary>Records the guardian's reaction to a published record of the student's class (one per student, replaced).</summary>
        public static Result SaveReacao(int idRegistoDiario, int idMatricula, int idReacao, string comentario, string user, string ip)
        {
            using (var db = Connections.Open("InovarGlobal"))
            {
                // The reaction is accepted only for a published record of the student's class.
                // Otherwise, not found.
                if (db.ExecuteScalar<int>("SELECT COUNT(*) " + Publicados + "AND d.Id = @idRegistoDiario", new { idMatricula, idRegistoDiario }) == 0)
                    return Result.FromError("Registo diário não encontrado.");
                // SQLite's INSERT OR REPLACE overwrites a row that clashes on a unique constraint
                // instead of failing. The time stored is local server time.
                db.Execute(@"INSERT OR REPLACE INTO RegistoDiarioReacao (IdRegistoDiario, IdMatricula, IdReacao, Comentario, Utilizador, Data)
                    VALUES (@idRegistoDiario, @idMatricula, @idReacao, @comentario, @user, @agora)", new { idRegistoDiario, idMatricula, idReacao, comentario, user, agora = DateTime.Now });
                return Result.FromOk();
            }
        }

        /// <summary>For each descriptor, how often each answer was given to the student in the month's published records.</summary>
        public static Result<List<GraficoDescritor>> GetDadosGraficoByMes(int idMatricula, int mes, int ano)
        {
            // The window is [first of month, first of next month). For example, mes 12 covers the
            // first of December up to, but not including, the first of January. A mes outside 1–12
            // makes the DateTime constructor throw.
            var inicio = new DateTime(ano, mes, 1);
            using (var db = Connections.Open("InovarGlobal"))
            {
                // The inner join keeps only records where this student has answers, within the
                // month's published records.
                var respostas = db.Query<(string IdQuestionario, string IdDescritor, string Valor)>("SELECT d.IdQuestionario, r.IdDescritor, r.Valor " + Publicados.Replace("WHERE", @"
                    JOIN RegistoDiarioResposta r ON r.IdRegistoDiario = d.Id AND r.IdMatricula = m.Pk_Matricula WHERE") + "AND d.Data >= @inicio AND d.Data < @fim",
                    new { idMatricula, inicio, fim = inicio.AddMonths(1) }).ToList();
                // Each distinct questionnaire is loaded once. Missing ones contribute no
                // descriptors.
                var perguntas = respostas.Select(r => r.IdQuestionario).Distinct()
                    .SelectMany(id => QuestionarioService.GetQuestionarioById(id).Value?.Perguntas ?? new List<InovarDal.QuestionariosCommonObjects.QPergunta>()).ToList();
                // Answers are grouped by descriptor id across all questionnaires, then counted per
                // value. For example, three answers "Bem", "Bem", "Mal" give Bem=2 and Mal=1. A
                // descriptor not found keeps its id as label.
                return Result<List<GraficoDescritor>>.FromOk(respostas.GroupBy(r => r.IdDescritor).Select(g => new GraficoDescritor
                {
                    Descritor = perguntas.FirstOrDefault(p => p.Id == g.Key)?.Texto ?? g.Key,
                    Valores = g.GroupBy(r => r.Valor).OrderBy(v => v.Key).ToDictionary(v => v.Key, v => v.Count())
                }).ToList());
            }
        }
    }
}
