/*
 * Builds and stores data-protection log records of who viewed whose personal data. Callers can
 * build an RGPD_LOG with BuildLog, fill its people through GetEntidadeByTipo or
 * GetEntidadeFromAlunos, and pass it to SaveRGPDLog. Or they can hand a list of IdsAlunoMatricula
 * to SaveRGPDLogAlunosMatriculas, which looks up each requested kind of person and saves the log
 * itself. Every lookup goes through the private Entidade method, which picks one query per kind
 * and stamps the id and kind onto the result even when no row matches. SaveRGPDLog writes a header
 * row and one row per person in one transaction.
 */
using Dapper;
using InovarDal;
using InovarMais.Core.Shared;
using MembershipRolesProfiles.RGPD;
using Newtonsoft.Json;
using System.Collections.Generic;
using System.Data;
using System.Linq;

namespace InovarServices
{
    /// <summary>A student's enrolment with its guardian, as the data-protection log names them.</summary>
    public class IdsAlunoMatricula
    {
        public int IdAluno { get; }
        /// <summary>
        /// Enrolment entries are logged only for students whose value here is above zero.
        /// </summary>
        public int IdMatricula { get; }
        /// <summary>
        /// Used for the guardian lookup only when the student is not their own guardian and this is
        /// above zero.
        /// </summary>
        public int IdEncEdu { get; }
        /// <summary>
        /// When true the guardian entry is logged from the student's own row (IdAluno) instead of
        /// IdEncEdu.
        /// </summary>
        public bool IsEncEduProprio { get; }
        public AppItem IdAplicacao { get; }

        public IdsAlunoMatricula(int idAluno, int idMatricula, int idEncEdu, bool isEncEduProprio, AppItem idAplicacao)
        {
            IdAluno = idAluno;
            IdMatricula = idMatricula;
            IdEncEdu = idEncEdu;
            IsEncEduProprio = isEncEduProprio;
            IdAplicacao = idAplicacao;
        }
    }

    /// <summary>The data-protection log of accesses to personal data.</summary>
    public static class RGPD_Helper
    {
        /// <summary>
        /// The integer value of each member is what gets stored as RGPD_LOG_Entidade.Tipo, so
        /// reordering members changes the meaning of rows already saved.
        /// </summary>
        public enum TipoEntidadeRGPD
        {
            Aluno,
            Matricula,
            Pai,
            Mae,
            EE,
            /// <summary>
            /// Has no query of its own: Entidade reads the student's row for it, as it does for
            /// Aluno.
            /// </summary>
            EEProprio,
            Professor
        }

        /// <summary>
        /// Single-person form: wraps the entity in a one-item list and logs no details.
        /// </summary>
        public static RGPD_LOG BuildLog(string ip, string modulo, string vista, RGPD_LOG_Entidade utilizador, RGPD_LOG_Entidade entidade)
        {
            return BuildLog(ip, modulo, vista, utilizador, new List<RGPD_LOG_Entidade> { entidade }, new List<string>());
        }

        public static RGPD_LOG BuildLog(string ip, string modulo, string vista, RGPD_LOG_Entidade utilizador, List<RGPD_LOG_Entidade> entidades, List<string> detalhes)
        {
            // A null detalhes becomes an empty list, so the saved Detalhes column holds an empty
            // JSON array rather than null; Data keeps the creation time from RGPD_LOG's
            // initializer.
            return new RGPD_LOG { IP = ip, Modulo = modulo, Vista = vista, Utilizador = utilizador, Entidades = entidades, Detalhes = detalhes ?? new List<string>() };
        }

        /// <summary>The person of that kind and id as the log names them (only the id when unknown).</summary>
        public static RGPD_LOG_Entidade GetEntidadeByTipo(TipoEntidadeRGPD tipo, int id, AppItem app)
        {
            using (var db = Connections.Open("InovarGlobal"))
            {
                // Opens a connection for this one lookup; Entidade decides the query from the
                // kind.
                return Entidade(db, tipo, id);
            }
        }

        public static List<RGPD_LOG_Entidade> GetEntidadeFromAlunos(List<int> idsAlunos)
        {
            using (var db = Connections.Open("InovarGlobal"))
            {
                // One shared connection for all lookups; each id yields one entry, in input order,
                // even ids with no matching student.
                return idsAlunos.Select(id => Entidade(db, TipoEntidadeRGPD.Aluno, id)).ToList();
            }
        }

        /// <summary>
        /// Picks a query whose column aliases match RGPD_LOG_Entidade properties so Dapper fills
        /// them. Pai and Mae read the parent names from the student's row, so their id is a student
        /// key; Matricula returns the enrolled student's name and NIF.
        /// </summary>
        static RGPD_LOG_Entidade Entidade(IDbConnection db, TipoEntidadeRGPD tipo, int id)
        {
            string sql;
            switch (tipo)
            {
                case TipoEntidadeRGPD.Professor:
                    sql = "SELECT Nome, NumeroContribuinte, NumID AS NumeroIdentificacao, Email FROM Professor WHERE Pk_Professor = @id";
                    break;
                case TipoEntidadeRGPD.Matricula:
                    sql = "SELECT a.Nome, a.NIF AS NumeroContribuinte FROM Matricula m JOIN Aluno a ON a.Pk_Aluno = m.FK_Aluno WHERE m.Pk_Matricula = @id";
                    break;
                case TipoEntidadeRGPD.Pai:
                    sql = "SELECT NomePai AS Nome FROM Aluno WHERE Pk_Aluno = @id";
                    break;
                case TipoEntidadeRGPD.Mae:
                    sql = "SELECT NomeMae AS Nome FROM Aluno WHERE Pk_Aluno = @id";
                    break;
                case TipoEntidadeRGPD.EE:
                    sql = "SELECT Nome, NIF AS NumeroContribuinte, Email FROM EncarregadoEducacao WHERE Id = @id";
                    break;
                // Aluno and EEProprio both land here and read the student's own row.
                default:
                    sql = "SELECT Nome, NIF AS NumeroContribuinte, Email FROM Aluno WHERE Pk_Aluno = @id";
                    break;
            }
            // With no matching row the entity is empty apart from the Id and Tipo set below; with
            // several, the first is taken.
            var entidade = db.Query<RGPD_LOG_Entidade>(sql, new { id }).FirstOrDefault() ?? new RGPD_LOG_Entidade();
            // Id comes from the argument, not the query, so for Pai and Mae it is the student key.
            entidade.Id = id;
            entidade.Tipo = (int)tipo;
            return entidade;
        }

        public static void SaveRGPDLog(RGPD_LOG log)
        {
            using (var db = Connections.Open("InovarGlobal"))
            using (var transaction = db.BeginTransaction())
            {
                // last_insert_rowid() returns the new header's key on this connection, and each
                // entity row uses it as IdLog. The user's columns are null when Utilizador is
                // null, and Detalhes is stored as JSON.
                var idLog = db.ExecuteScalar<int>(@"INSERT INTO RGPDLog (Data, IP, Modulo, Vista, UtilizadorId, UtilizadorNome, UtilizadorUserName, Detalhes)
                    VALUES (@Data, @IP, @Modulo, @Vista, @UtilizadorId, @UtilizadorNome, @UtilizadorUserName, @Detalhes); SELECT last_insert_rowid()",
                    new
                    {
                        log.Data, log.IP, log.Modulo, log.Vista, UtilizadorId = log.Utilizador?.Id, UtilizadorNome = log.Utilizador?.Nome,
                        UtilizadorUserName = log.Utilizador?.UserName, Detalhes = JsonConvert.SerializeObject(log.Detalhes)
                    }, transaction);
                // An empty Entidades list saves the header row alone.
                foreach (var e in log.Entidades)
                {
                    db.Execute(@"INSERT INTO RGPDLogEntidade (IdLog, Tipo, IdEntidade, Nome, NumeroContribuinte, NumeroIdentificacao, Detalhes)
                        VALUES (@idLog, @Tipo, @Id, @Nome, @NumeroContribuinte, @NumeroIdentificacao, @Detalhes)",
                        new { idLog, e.Tipo, e.Id, e.Nome, e.NumeroContribuinte, e.NumeroIdentificacao, Detalhes = e.Detalhes == null ? null : JsonConvert.SerializeObject(e.Detalhes) },
                        transaction);
                }
                // Committed only after every insert; if one throws, the transaction is disposed
                // uncommitted and the header row is not kept either.
                transaction.Commit();
            }
        }

        /// <summary>Logs the students' data seen: of each kind asked for, the same details.</summary>
        public static void SaveRGPDLogAlunosMatriculas(List<IdsAlunoMatricula> alunos, bool addAlunos, bool addMatrics, bool addPais, bool addMaes,
            bool addEEs, bool addEEsProprio, string ip, string modulo, string vista, RGPD_LOG_Entidade utilizador, List<string> detalhes)
        {
            // Every kind gets the same list, so each entity carries the same details and the log's
            // details are that list without duplicates, e.g. ["Nome","Email"] stays
            // ["Nome","Email"].
            var todos = new[] { TipoEntidadeRGPD.Aluno, TipoEntidadeRGPD.Matricula, TipoEntidadeRGPD.Pai, TipoEntidadeRGPD.Mae, TipoEntidadeRGPD.EE, TipoEntidadeRGPD.EEProprio };
            SaveRGPDLogAlunosMatriculas(alunos, addAlunos, addMatrics, addPais, addMaes, addEEs, addEEsProprio, ip, modulo, vista, utilizador,
                todos.ToDictionary(t => t, t => detalhes));
        }

        /// <summary>Logs the students' data seen: of each kind asked for, its own details.</summary>
        public static void SaveRGPDLogAlunosMatriculas(List<IdsAlunoMatricula> alunos, bool addAlunos, bool addMatrics, bool addPais, bool addMaes,
            bool addEEs, bool addEEsProprio, string ip, string modulo, string vista, RGPD_LOG_Entidade utilizador, Dictionary<TipoEntidadeRGPD, List<string>> detalhes)
        {
            var entidades = new List<RGPD_LOG_Entidade>();
            using (var db = Connections.Open("InovarGlobal"))
            {
                // For one kind: does nothing when not requested, otherwise adds one entity per
                // student that passes the filter, keyed by the selected id.
                void Add(bool pedido, TipoEntidadeRGPD tipo, System.Func<IdsAlunoMatricula, int> id, System.Func<IdsAlunoMatricula, bool> aplica)
                {
                    if (!pedido) return;
                    foreach (var a in alunos.Where(aplica))
                    {
                        // A self-guardian is read from the student's row, then Tipo is reset to
                        // EEProprio so the log keeps the guardian role.
                        var entidade = Entidade(db, tipo == TipoEntidadeRGPD.EEProprio ? TipoEntidadeRGPD.Aluno : tipo, id(a));
                        entidade.Tipo = (int)tipo;
                        // A null dictionary or a kind with no entry leaves the entity's details
                        // null, which SaveRGPDLog stores as null.
                        entidade.Detalhes = detalhes != null && detalhes.TryGetValue(tipo, out var d) ? d : null;
                        entidades.Add(entidade);
                    }
                }
                // The call order fixes the entity order: students, enrolments, fathers, mothers,
                // guardians, then self-guardians.
                Add(addAlunos, TipoEntidadeRGPD.Aluno, a => a.IdAluno, a => true);
                Add(addMatrics, TipoEntidadeRGPD.Matricula, a => a.IdMatricula, a => a.IdMatricula > 0);
                Add(addPais, TipoEntidadeRGPD.Pai, a => a.IdAluno, a => true);
                Add(addMaes, TipoEntidadeRGPD.Mae, a => a.IdAluno, a => true);
                // Self-guardians are left out here and covered by the next call, so no student
                // gets both kinds of guardian entry.
                Add(addEEs, TipoEntidadeRGPD.EE, a => a.IdEncEdu, a => !a.IsEncEduProprio && a.IdEncEdu > 0);
                Add(addEEsProprio, TipoEntidadeRGPD.EEProprio, a => a.IdAluno, a => a.IsEncEduProprio);
            }
            // Saved after the lookup connection's block ends; SaveRGPDLog opens its own. The log's
            // details are all kinds' lists merged without duplicates, with null lists counted as
            // empty. A null dictionary gives null, which BuildLog turns into an empty list.
            SaveRGPDLog(BuildLog(ip, modulo, vista, utilizador, entidades, detalhes?.Values.SelectMany(d => d ?? new List<string>()).Distinct().ToList()));
        }
    }

    public class UtilizadorService
    {
        /// <summary>The user's full name; null when unknown.</summary>
        public string GetRealUserName(int idUtilizador)
        {
            using (var db = Connections.Open("InovarGlobal"))
            {
                // ExecuteScalar gives null when no user has that id.
                return db.ExecuteScalar<string>("SELECT Nome FROM Utilizador WHERE Id = @idUtilizador", new { idUtilizador });
            }
        }
    }
}
