/*
 * Keeps student behaviour records in the MatriculaComportamentoAluno table. It reads them with the
 * student, class and teacher names joined in, checks their data and the user's rights with static
 * validators, and saves or deletes them through Dapper, opening a new InovarGlobal connection on
 * each call. The validators never touch the database, and the save and delete methods do not call
 * them, so a caller runs the data and permission checks before writing. Deleting a record the
 * direction knew of is bound to an email inside one transaction. Lookups of the classes a teacher
 * directs, a teacher lookup and summary deletion by type sit alongside.
 */
using Dapper;
using InovarDal;
using InovarDal.DataStructRegular.ConfigTurmaComportamento;
using InovarMais.Core.Shared;
using InovarServices.DALDTOs;
using InovarServices.EnsinoBasico;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Net.Mail;

namespace InovarServices.DALDTOs
{
    /// <summary>A record of a student's behaviour.</summary>
    public class DTOComportamentoAluno
    {
        /// <summary>
        /// Key of the stored record; a value of 0 marks a new record, which the edit check lets
        /// anyone write and which the save method inserts instead of updating.
        /// </summary>
        public int Pk_MatriculaComportamentoAluno { get; set; }
        public int Fk_Matricula { get; set; }
        public int FK_Aluno { get; set; }
        public int FK_Turma { get; set; }
        public int FK_Disciplina { get; set; }
        public int Fk_Professor { get; set; }
        /// <summary>
        /// Sent to the database as its integer value on save, and used as the dictionary key when
        /// GetComportamentosAlunosPorUtilizador matches records to the allowed classes.
        /// </summary>
        public AppItem AppItem { get; set; }
        public int AnoLetivo { get; set; }
        /// <summary>
        /// The default DateTime.MinValue counts as "no date" and fails the data check.
        /// </summary>
        public DateTime Data { get; set; }
        public string HoraInicio { get; set; }
        public string HoraTermo { get; set; }
        public string Local { get; set; }
        /// <summary>
        /// The author's user id: it decides who may edit or delete the record, and on save it finds
        /// the Professor row whose Fk_Utilizador matches, which becomes Fk_Professor.
        /// </summary>
        public int IdUtilizador { get; set; }
        public string Comportamento { get; set; }
        /// <summary>
        /// Must be greater than 0 to pass the data check.
        /// </summary>
        public int Grau { get; set; }
        /// <summary>
        /// The grade's description and positive flag are stored with the record, so it keeps them
        /// whatever later happens to the scale.
        /// </summary>
        public string Grau_Descricao { get; set; }
        public bool Grau_Positivo { get; set; }
        /// <summary>
        /// When true, deleting the record requires that an email can be sent to the direction, or
        /// the deletion is undone.
        /// </summary>
        public bool ConhecimentoDirecao { get; set; }
        public bool DisponivelEE { get; set; }
        /// <summary>
        /// Replaced on every save by UtilService.BuildBySubSonic(user, ip, 250), so any value set
        /// by the caller is ignored.
        /// </summary>
        public string Utilizador { get; set; }
        /// <summary>
        /// This field and the ones below come only from the joins in the shared SELECT and are
        /// never written; AlunoNome and Turma go into the deletion email.
        /// </summary>
        public string AlunoNome { get; set; }
        public int AlunoProcesso { get; set; }
        public string Turma { get; set; }
        public string TurmaAno { get; set; }
        public string ProfessorNomeReduzido { get; set; }
    }
}

namespace InovarServices
{
    /// <summary>Students' behaviour records: reading, the rules for writing and deleting, and the writes.</summary>
    public class ComportamentoAlunoService
    {
        /// <summary>
        /// The joins are LEFT JOINs, so a record whose student, class or teacher row is gone is
        /// still returned, just without those names; c.* fills the DTO by matching column names.
        /// </summary>
        const string Select = @"SELECT c.*, a.Nome AS AlunoNome, a.Processo AS AlunoProcesso, t.NomeTurma AS Turma, t.AnoEscolar AS TurmaAno,
                p.Nome AS ProfessorNomeReduzido
            FROM MatriculaComportamentoAluno c LEFT JOIN Aluno a ON a.Pk_Aluno = c.FK_Aluno LEFT JOIN Turma t ON t.Pk_Turma = c.FK_Turma
            LEFT JOIN Professor p ON p.Pk_Professor = c.Fk_Professor";

        /// <summary>
        /// Returns the joined record with that key, or null when none exists.
        /// </summary>
        public DTOComportamentoAluno GetComportamentoById(int id)
        {
            using (var db = Connections.Open("InovarGlobal"))
            {
                return db.Query<DTOComportamentoAluno>(Select + " WHERE c.Pk_MatriculaComportamentoAluno = @id", new { id }).FirstOrDefault();
            }
        }

        /// <summary>Every record of the year between the two days.</summary>
        public List<DTOComportamentoAluno> GetComportamentosAlunosPorAnoLetivo(int anoLetivo, DateTime? inicio, DateTime? fim)
        {
            using (var db = Connections.Open("InovarGlobal"))
            {
                // date() compares calendar days only, and BETWEEN includes both ends, so records
                // on the start and end days are returned; with SQLite a null start or end makes
                // date() null and no row matches. Results come newest first.
                return db.Query<DTOComportamentoAluno>(Select + @" WHERE c.AnoLetivo = @anoLetivo AND date(c.Data) BETWEEN date(@inicio) AND date(@fim)
                    ORDER BY c.Data DESC", new { anoLetivo, inicio, fim }).ToList();
            }
        }

        /// <summary>The user's own records of the year, and those of the classes given per application.</summary>
        public List<DTOComportamentoAluno> GetComportamentosAlunosPorUtilizador(int anoLetivo, int idUtilizador, DateTime? inicio, DateTime? fim, Dictionary<AppItem, List<int>> idsTurmas)
        {
            // Loads the whole date range, then filters in memory. A record passes when the user
            // wrote it, or when idsTurmas has its AppItem with a list holding its class. Example:
            // idsTurmas {A: [5, 7]} keeps another user's record of app A in class 7 but drops one
            // of app B in class 7; a null idsTurmas keeps only the user's own records.
            return GetComportamentosAlunosPorAnoLetivo(anoLetivo, inicio, fim)
                .Where(c => c.IdUtilizador == idUtilizador || (idsTurmas != null && idsTurmas.TryGetValue(c.AppItem, out var turmas) && turmas.Contains(c.FK_Turma)))
                .ToList();
        }

        /// <summary>The class's own behaviour scale, or the school's when it has none.</summary>
        public ConfiguracaoTurmaComportamento GetConfigDadosExtraTurmaComportamento(AppItem app, int idTurma)
        {
            // The cast is needed because Get is implemented explicitly; the result is the class's
            // stored setting, or a new default one when the class has none.
            var config = ((IDadosExtraTurmaService)new DadosExtraTurmaService()).Get<ConfiguracaoTurmaComportamento>(idTurma);
            // A class with at least one grade keeps its own scale; otherwise only Graus is
            // replaced, and the class's other settings stay as loaded.
            if (config.Graus.Any()) return config;
            using (var db = Connections.Open("InovarGlobal"))
            {
                // The application's scale in grade order, inactive grades included, since Ativo is
                // read but not filtered on.
                config.Graus = db.Query<GrauComportamento>("SELECT Grau, Descricao, Positiva, Ativo FROM GrauComportamento WHERE App = @app ORDER BY Grau",
                    new { app = (int)app }).ToList();
            }
            return config;
        }

        /// <summary>
        /// Checks run in order and only the first failure is returned: positive enrolment and class
        /// keys, a date set, a positive grade, then a non-blank description. FK_Aluno and
        /// FK_Disciplina are not checked.
        /// </summary>
        public static ValidationResult ValidaDadosComportamentoAlunoParaGravar(DTOComportamentoAluno dto)
        {
            if (dto.Fk_Matricula <= 0 || dto.FK_Turma <= 0) return ValidationResult.Erro("O aluno e a turma são obrigatórios.");
            if (dto.Data == DateTime.MinValue) return ValidationResult.Erro("A data é obrigatória.");
            if (dto.Grau <= 0) return ValidationResult.Erro("O grau é obrigatório.");
            if (string.IsNullOrWhiteSpace(dto.Comportamento)) return ValidationResult.Erro("A descrição do comportamento é obrigatória.");
            return ValidationResult.Ok();
        }

        /// <summary>An administrator edits any record; anyone else only a new record or their own.</summary>
        public static ValidationResult ValidaPermissoesComportamentoAlunoParaEditar(bool isAdmin, int idProfessor, DTOComportamentoAluno dto, int idUtilizador)
        {
            // Example: a non-admin user 12 may edit record 40 written by 12, or any new record
            // with key 0, but not record 40 written by user 15.
            return isAdmin || dto.Pk_MatriculaComportamentoAluno == 0 || dto.IdUtilizador == idUtilizador
                ? ValidationResult.Ok()
                : ValidationResult.Erro("Só quem registou o comportamento o pode alterar.");
        }

        /// <summary>An administrator, the class's director or the record's author may delete it.</summary>
        public static ValidationResult ValidaPodeApagarComportamentoAluno(DTOComportamentoAluno dto, int idProfessor, bool isAdmin, bool isDiretorTurma, int idUtilizador)
        {
            // Whether the user directs the class is decided by the caller through isDiretorTurma;
            // this method does not look at the record's class.
            return isAdmin || isDiretorTurma || dto.IdUtilizador == idUtilizador
                ? ValidationResult.Ok()
                : ValidationResult.Erro("Não tem permissão para apagar este registo.");
        }

        /// <summary>Adds or updates the record; the teacher is the one whose login wrote it.</summary>
        public int GravaMatriculaComportamentoAluno(DTOComportamentoAluno dto, string user, string ip)
        {
            using (var db = Connections.Open("InovarGlobal"))
            {
                // Parameters start from every property of dto; the Add calls below replace AppItem
                // with its integer, Utilizador with the built text and Fk_Professor with the
                // looked-up key.
                var parametros = new DynamicParameters(dto);
                parametros.Add("AppItem", (int)dto.AppItem);
                parametros.Add("Utilizador", UtilService.BuildBySubSonic(user, ip, 250));
                // Bound from dto.IdUtilizador; a user with no Professor row gives 0.
                parametros.Add("Fk_Professor", db.ExecuteScalar<int?>("SELECT Pk_Professor FROM Professor WHERE Fk_Utilizador = @IdUtilizador", dto) ?? 0);
                // A positive key updates the row; 0 or a negative key inserts a new one.
                if (dto.Pk_MatriculaComportamentoAluno > 0)
                {
                    db.Execute(@"UPDATE MatriculaComportamentoAluno SET Fk_Matricula = @Fk_Matricula, FK_Aluno = @FK_Aluno, FK_Turma = @FK_Turma,
                                 FK_Disciplina = @FK_Disciplina, AppItem = @AppItem, AnoLetivo = @AnoLetivo, Data = @Data, HoraInicio = @HoraInicio,
                                 HoraTermo = @HoraTermo, Local = @Local, Comportamento = @Comportamento, Grau = @Grau, Grau_Descricao = @Grau_Descricao,
                                 Grau_Positivo = @Grau_Positivo, ConhecimentoDirecao = @ConhecimentoDirecao, DisponivelEE = @DisponivelEE, Utilizador = @Utilizador
                                 WHERE Pk_MatriculaComportamentoAluno = @Pk_MatriculaComportamentoAluno", parametros);
                    // The UPDATE sets neither Fk_Professor nor IdUtilizador, so author and teacher
                    // stay as first inserted; the given key is returned even if no row matched.
                    return dto.Pk_MatriculaComportamentoAluno;
                }
                // The INSERT and last_insert_rowid() run as one command on the same connection, so
                // the returned key is the new row's.
                return db.ExecuteScalar<int>(@"INSERT INTO MatriculaComportamentoAluno (Fk_Matricula, FK_Aluno, FK_Turma, FK_Disciplina, Fk_Professor, AppItem,
                             AnoLetivo, Data, HoraInicio, HoraTermo, Local, IdUtilizador, Comportamento, Grau, Grau_Descricao, Grau_Positivo,
                             ConhecimentoDirecao, DisponivelEE, Utilizador)
                             VALUES (@Fk_Matricula, @FK_Aluno, @FK_Turma, @FK_Disciplina, @Fk_Professor, @AppItem, @AnoLetivo, @Data, @HoraInicio,
                             @HoraTermo, @Local, @IdUtilizador, @Comportamento, @Grau, @Grau_Descricao, @Grau_Positivo, @ConhecimentoDirecao,
                             @DisponivelEE, @Utilizador);
                             SELECT last_insert_rowid()", parametros);
            }
        }

        /// <summary>
        /// Deletes the record; a record the direction was told of is deleted only when the
        /// direction can be told of the deletion by email.
        /// </summary>
        public ValidationResult TryApagaComportamentoAlunoComEmailDirecao(DTOComportamentoAluno dto, int idProfessor, bool isAdmin, bool isDiretorTurma,
            EmailConfig emailConfig, int idUtilizador, string user, string ip)
        {
            // The delete runs inside a transaction so it can be undone when the email cannot be
            // sent.
            using (var db = Connections.Open("InovarGlobal"))
            using (var transaction = db.BeginTransaction())
            {
                // Only the key is read from the row; ConhecimentoDirecao and the email text come
                // from dto, so the caller must pass a fully loaded record, as GetComportamentoById
                // returns.
                db.Execute("DELETE FROM MatriculaComportamentoAluno WHERE Pk_MatriculaComportamentoAluno = @Pk_MatriculaComportamentoAluno", dto, transaction);
                if (dto.ConhecimentoDirecao)
                {
                    // Returning here leaves the transaction uncommitted, so disposing it rolls the
                    // delete back and the record stays.
                    if (string.IsNullOrWhiteSpace(emailConfig?.EmailDirecao) || string.IsNullOrWhiteSpace(emailConfig.Remetente))
                        return ValidationResult.Erro("O email da direção não está configurado.");
                    try
                    {
                        // Sent from Remetente to EmailDirecao, with the deleting user, student
                        // name, class, day as dd-MM-yyyy and the behaviour text.
                        GLOBAL_.EmailService.Envia(new MailMessage(emailConfig.Remetente, emailConfig.EmailDirecao,
                            "Registo de comportamento apagado",
                            string.Format("{0} apagou o registo de comportamento de {1} ({2}) de {3:dd-MM-yyyy}: {4}",
                                user, dto.AlunoNome, dto.Turma, dto.Data, dto.Comportamento)));
                    }
                    catch (Exception ex) when (ex is SmtpException || ex is InvalidOperationException)
                    {
                        // Only SmtpException and InvalidOperationException become this error; any
                        // other exception propagates, and in both cases the uncommitted delete is
                        // rolled back.
                        return ValidationResult.Erro("Não foi possível enviar o email à direção.");
                    }
                }
                // Reached only when the record needed no email or the email was sent.
                transaction.Commit();
                return ValidationResult.Ok();
            }
        }
    }

    public class TurmaWebService
    {
        /// <summary>The professional courses' classes that the teacher directs in the year.</summary>
        public List<int> GetTurmasDirectorTurmaNoAnoLectivo(int anoLetivo, int idProfessor)
        {
            using (var db = Connections.Open("InovarGlobal"))
            {
                // Only classes whose ModalidadeEnsino is Profissional; DaListaPKTurmasProfDT uses
                // <> on the same value, so together they cover every class the teacher directs in
                // that year.
                return db.Query<int>("SELECT Pk_Turma FROM Turma WHERE AnoLectivo = @anoLetivo AND FK_DirectorTurma = @idProfessor AND ModalidadeEnsino = @profissional",
                    new { anoLetivo, idProfessor, profissional = (int)ModalidadeDeEnsino.Profissional }).ToList();
            }
        }
    }
}

namespace InovarServices.EnsinoBasico
{
    public partial class ProfessorService
    {
        /// <summary>Deletes a lesson summary, and any summary's signatures with it.</summary>
        public void ApagaSumario(int idSumario, string user, string ip)
        {
            // Deletes only a Sumario row with this id whose Tipo is the lesson type; an id of
            // another type deletes nothing and raises no error.
            ApagaSumarioDoTipo(idSumario, Professor.PresencaService.TipoSumario.SumarioLectivo);
        }

        /// <summary>
        /// Same deletion, restricted to rows of the individual support type.
        /// </summary>
        public void ApagaSumarioApoioIndividual(int idSumario, string user, string ip)
        {
            ApagaSumarioDoTipo(idSumario, Professor.PresencaService.TipoSumario.ApoioIndividualizado);
        }

        /// <summary>
        /// Same deletion, restricted to rows of the non-teaching activity type.
        /// </summary>
        public void ApagarSumarioActividadeNaoLectiva(int idSumario, string user, string ip)
        {
            ApagaSumarioDoTipo(idSumario, Professor.PresencaService.TipoSumario.ActividadeNaoLectiva);
        }

        /// <summary>
        /// Matching both Id and Tipo keeps one entry point from deleting another kind's summary;
        /// the enum is stored as its integer, and a missing row is a silent no-op.
        /// </summary>
        internal static void ApagaSumarioDoTipo(int idSumario, Professor.PresencaService.TipoSumario tipo)
        {
            using (var db = Connections.Open("InovarGlobal"))
            {
                db.Execute("DELETE FROM Sumario WHERE Id = @idSumario AND Tipo = @tipo", new { idSumario, tipo = (int)tipo });
            }
        }

        /// <summary>
        /// Returns the teacher's key, name, NumeroContribuinte and NumID, or null when no row has
        /// that key.
        /// </summary>
        public static DTOProfessores GetProfessor(int idProfessor)
        {
            using (var db = Connections.Open("InovarGlobal"))
            {
                return db.Query<DTOProfessores>("SELECT Pk_Professor, Nome, NumeroContribuinte, NumID FROM Professor WHERE Pk_Professor = @idProfessor",
                    new { idProfessor }).FirstOrDefault();
            }
        }

        /// <summary>The regular classes that the teacher directs in the year.</summary>
        public List<int> DaListaPKTurmasProfDT(int idProfessor, int anoLetivo)
        {
            using (var db = Connections.Open("InovarGlobal"))
            {
                // Excludes the Profissional modality, the complement of
                // TurmaWebService.GetTurmasDirectorTurmaNoAnoLectivo.
                return db.Query<int>("SELECT Pk_Turma FROM Turma WHERE AnoLectivo = @anoLetivo AND FK_DirectorTurma = @idProfessor AND ModalidadeEnsino <> @profissional",
                    new { anoLetivo, idProfessor, profissional = (int)ModalidadeDeEnsino.Profissional }).ToList();
            }
        }
    }
}
