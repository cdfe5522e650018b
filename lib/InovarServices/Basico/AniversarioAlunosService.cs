/*
 * Sends birthday emails to students and keeps a log of them. EnviaEmailsAniversariosAlunos reads
 * the message settings from the student ORM database, mails each student whose month and day of
 * birth match today, and inserts one EmailEnviadoAluno row per message. GetEnviosAniversarios
 * reads those rows back for one year. A log row is written only after the send call returns, so if
 * a send throws, that student and every later one get neither mail nor row.
 */
using Dapper;
using InovarDal;
using InovarDal.AlunosOrmModel;
using ServiceStack.OrmLite;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Mail;

namespace InovarServices.Basico
{
    /// <summary>A birthday message sent to a student.</summary>
    public class DtoEmailEnviadoAluno
    {
        public int IdAluno { get; set; }
        /// <summary>
        /// Nome and Processo come from a left join, so a log row whose student is no longer in
        /// Aluno still appears.
        /// </summary>
        public string Nome { get; set; }
        public int Processo { get; set; }
        /// <summary>
        /// Holds every recipient of the message, joined with "; ".
        /// </summary>
        public string Email { get; set; }
        public DateTime Data { get; set; }
        public string Assunto { get; set; }
    }

    /// <summary>Birthday messages: sent by email (mail settings of the configuration) and logged.</summary>
    public class AniversarioAlunosService
    {
        /// <summary>
        /// Filters on the sent date's year compared as text (e.g. 2024 is passed as "2024" to match
        /// strftime('%Y')). Rows are ordered newest first, then by student name.
        /// </summary>
        public List<DtoEmailEnviadoAluno> GetEnviosAniversarios(int ano)
        {
            using (var db = Connections.Open("InovarGlobal"))
            {
                return db.Query<DtoEmailEnviadoAluno>(
                    @"SELECT e.IdAluno, a.Nome, a.Processo, e.Email, e.Data, e.Assunto FROM EmailEnviadoAluno e LEFT JOIN Aluno a ON a.Pk_Aluno = e.IdAluno
                      WHERE strftime('%Y', e.Data) = @ano ORDER BY e.Data DESC, a.Nome", new { ano = ano.ToString() }).ToList();
            }
        }

        /// <summary>
        /// Sends today's birthday message to each student born on this day (and to their guardian
        /// when the message is set for guardians), with the blind copies and attachment set.
        /// </summary>
        public void EnviaEmailsAniversariosAlunos(string userName)
        {
            ConfMsgAniversario config;
            using (var db = InovarDal.AlunosDataConnection.DBFactory.OpenDbConnection())
            {
                // Only the settings row with Id 1 is read. If it is missing, or its subject or
                // body is blank, the method throws before any mail is sent.
                config = db.FirstOrDefault<ConfMsgAniversario>(x => x.Id == 1);
            }
            if (config == null || string.IsNullOrWhiteSpace(config.Assunto) || string.IsNullOrWhiteSpace(config.Mensagem))
                throw new InvalidOperationException("A mensagem de aniversário não está configurada.");

            // The attachment is fetched once and reused for every message. When it comes back
            // null, the messages go without one.
            var anexo = config.IdAnexo == null ? null : FileManagerService.TryGetFile(config.IdAnexo.Value);
            using (var db = Connections.Open("InovarGlobal"))
            {
                var hoje = DateTime.Today;
                // Matches month and day only, so every birth year is included: a run on a day
                // formatted "03-15" picks everyone born on 15 March. Someone born on 29 February
                // is matched only in leap years. The subquery takes the director's email from the
                // class of the student's most recent school year.
                var alunos = db.Query<(int Id, string Email, string EmailEE, string EmailDT)>(
                    @"SELECT a.Pk_Aluno, a.Email, a.EmailEE,
                             (SELECT p.Email FROM Matricula m JOIN Turma t ON t.Pk_Turma = m.FK_Turma JOIN Professor p ON p.Pk_Professor = t.FK_DirectorTurma
                              WHERE m.FK_Aluno = a.Pk_Aluno ORDER BY t.AnoLectivo DESC LIMIT 1)
                      FROM Aluno a WHERE strftime('%m-%d', a.DataNascimento) = @dia", new { dia = hoje.ToString("MM-dd") });
                foreach (var aluno in alunos)
                {
                    // The guardian's address is added only when MensagemEE is set, and blank
                    // addresses are dropped. A student left with no address is skipped and gets no
                    // log row.
                    var destinos = new[] { aluno.Email, config.MensagemEE ? aluno.EmailEE : null }.Where(e => !string.IsNullOrWhiteSpace(e)).ToList();
                    if (!destinos.Any()) continue;
                    using (var mensagem = new MailMessage { Subject = config.Assunto, Body = config.Mensagem })
                    {
                        destinos.ForEach(d => mensagem.To.Add(d));
                        // The class director receives a blind copy, never a visible one.
                        if (config.BCCDocente && !string.IsNullOrWhiteSpace(aluno.EmailDT)) mensagem.Bcc.Add(aluno.EmailDT);
                        // Extra blind copies come from BCC, split on ';' or ','. Empty entries are
                        // removed and each address is trimmed, so two addresses separated by "; "
                        // give two entries.
                        if (config.OutroBCCDocente)
                            foreach (var bcc in (config.BCC ?? "").Split(new[] { ';', ',' }, StringSplitOptions.RemoveEmptyEntries))
                                mensagem.Bcc.Add(bcc.Trim());
                        // Builds a new stream for each message, because disposing the MailMessage
                        // also disposes its attachments.
                        if (anexo != null) mensagem.Attachments.Add(new Attachment(new MemoryStream(anexo), config.NomeAnexo));
                        GLOBAL_.EmailService.Envia(mensagem);
                    }
                    // Logs all recipients of the message in one row, with the current time and the
                    // user who ran the send.
                    db.Execute("INSERT INTO EmailEnviadoAluno (IdAluno, Email, Data, Assunto, Utilizador) VALUES (@IdAluno, @Email, @Data, @Assunto, @userName)",
                        new { IdAluno = aluno.Id, Email = string.Join("; ", destinos), Data = DateTime.Now, config.Assunto, userName });
                }
            }
        }
    }
}
