/*
 * Manages the schools of the group (EscolaAgrupamento), their teaching levels and their yearly
 * coordinator, and keeps a copy of the national school network's data in EscolaMISI and
 * AgrupamentoMISI. Each method opens its own connection, and the ones that change several related
 * rows, for levels and for the coordinator, do so in one transaction. Most writes are followed by
 * a log entry under the key "Agrupamento", written after the connection is closed. Sincroniza
 * fills the group's list from the network data, matched through the MISI code of the school whose
 * Pk_Escola is 1.
 */
using Dapper;
using InovarDal;
using InovarMais.Core.Extensions;
using InovarServices.AcessoMenusAlunos;
using System.Collections.Generic;
using System.Linq;

namespace InovarServices.GLOBAL_
{
    /// <summary>A school of the group.</summary>
    public class EscolaAgrupamento
    {
        public int Pk_EscolaAgrupamento { get; set; }
        /// <summary>
        /// The school the entry belongs to; written on insert only, since GravaEscolaAgrupamento's
        /// update leaves it, and set to 1 by Sincroniza.
        /// </summary>
        public int Fk_Escola { get; set; }
        public string CodigoEscola { get; set; }
        /// <summary>
        /// Written from an int by GravaEscolaAgrupamento and compared to the network code cast to
        /// integer in Sincroniza.
        /// </summary>
        public string CodigoEscolaMISI { get; set; }
        public string NomeEscola { get; set; }
        public int Fk_EscolaSede { get; set; }
        public string Sigla { get; set; }
        public string Morada { get; set; }
        public int Id_CodigoPostal { get; set; }
        /// <summary>
        /// New rows start active; GravaListaActivacaoEscolasAgrupamentos changes it.
        /// </summary>
        public bool Activa { get; set; }
    }

    /// <summary>A school of the national school network (MISI); private ones have 7-character codes.</summary>
    public class EscolaMISI
    {
        /// <summary>
        /// Stored as text; DaEscolaMISI and GravaEscolaMISI turn their int code into a string to
        /// match it.
        /// </summary>
        public string Codigo { get; set; }
        /// <summary>
        /// 0 when the stored value is NULL, as DaEscolaMISI reads it.
        /// </summary>
        public int Agrup_ID { get; set; }
        public string Nome { get; set; }
        /// <summary>
        /// "S" or "N", as GravaEscolaMISI and GravaEscolaMISI_Privado write it.
        /// </summary>
        public string Sede { get; set; }
        public string Freguesia { get; set; }
    }

    public partial class EscolaService
    {
        /// <summary>
        /// Shared by both EscolaAgrupamento selects so they map the same properties.
        /// </summary>
        const string ColunasEscolaAgrupamento = "Pk_EscolaAgrupamento, Fk_Escola, CodigoEscola, CodigoEscolaMISI, NomeEscola, Fk_EscolaSede, Sigla, Morada, Id_CodigoPostal, Activa";

        /// <summary>
        /// Every log entry of this class goes under the key "Agrupamento".
        /// </summary>
        static void Log(string userName, string ip, string mensagem)
        {
            new EnsinoBasico.LogService(userName, ip).SetLog("Agrupamento", mensagem);
        }

        public DadosEscola TryGetDadosEscola(int pkEscola)
        {
            // Callers get an empty DadosEscola instead of null when Get_DadosEscola finds nothing.
            return Get_DadosEscola(pkEscola) ?? new DadosEscola();
        }

        /// <summary>True when the code is one of a private school of the network.</summary>
        public bool VerificaEscolaPrivada(string codigoEscola)
        {
            using (var db = Connections.Open("InovarGlobal"))
            {
                return db.ExecuteScalar<int>("SELECT COUNT(*) FROM EscolaMISI WHERE Codigo = @codigoEscola AND Privada = 1", new { codigoEscola }) > 0;
            }
        }

        public List<EscolaAgrupamento> DaListaEscolaAgrupamento(int pkEscola, bool soActivas)
        {
            using (var db = Connections.Open("InovarGlobal"))
            {
                // With soActivas false, the @soActivas = 0 condition is true and inactive schools
                // are listed too; rows are sorted by name.
                return db.Query<EscolaAgrupamento>($"SELECT {ColunasEscolaAgrupamento} FROM EscolaAgrupamento WHERE Fk_Escola = @pkEscola AND (@soActivas = 0 OR Activa = 1) ORDER BY NomeEscola",
                    new { pkEscola, soActivas }).ToList();
            }
        }

        public EscolaAgrupamento DaDadosEscolaAgrupamento(int pkEscolaAgrupamento, int anoLetivo)
        {
            using (var db = Connections.Open("InovarGlobal"))
            {
                // Null when no row has that id; anoLetivo does not enter the query.
                return db.Query<EscolaAgrupamento>($"SELECT {ColunasEscolaAgrupamento} FROM EscolaAgrupamento WHERE Pk_EscolaAgrupamento = @pkEscolaAgrupamento",
                    new { pkEscolaAgrupamento }).FirstOrDefault();
            }
        }

        /// <summary>The group's schools, code to name.</summary>
        public Dictionary<string, string> DaListaCodigoEscolaENome(int pkEscola)
        {
            // Grouping by code keeps ToDictionary from failing on repeated codes; the first school
            // by name order supplies the name.
            return DaListaEscolaAgrupamento(pkEscola, false).GroupBy(e => e.CodigoEscola).ToDictionary(g => g.Key, g => g.First().NomeEscola);
        }

        /// <summary>Adds the school (id 0) or updates it; returns its id.</summary>
        public int GravaEscolaAgrupamento(int pkEscolaAgrupamento, string codigoEscola, int codigoEscolaMISI, string nomeEscola, int pkEscola, int pkEscolaSede,
            string userName, string sigla, string ip, int anoLetivo, string morada, int idCodigoPostal)
        {
            // One parameter object serves both the insert and the update.
            var escola = new { pkEscolaAgrupamento, codigoEscola, codigoEscolaMISI, nomeEscola, pkEscola, pkEscolaSede, sigla, morada, idCodigoPostal };
            using (var db = Connections.Open("InovarGlobal"))
            {
                // Id 0 inserts an active row and takes its new id from last_insert_rowid; any
                // other id updates that row, and when none matches, 0 is returned with no log
                // entry.
                if (pkEscolaAgrupamento == 0)
                    pkEscolaAgrupamento = db.ExecuteScalar<int>(@"INSERT INTO EscolaAgrupamento (Fk_Escola, CodigoEscola, CodigoEscolaMISI, NomeEscola, Fk_EscolaSede, Sigla, Morada, Id_CodigoPostal, Activa)
                        VALUES (@pkEscola, @codigoEscola, @codigoEscolaMISI, @nomeEscola, @pkEscolaSede, @sigla, @morada, @idCodigoPostal, 1); SELECT last_insert_rowid()", escola);
                else if (db.Execute(@"UPDATE EscolaAgrupamento SET CodigoEscola = @codigoEscola, CodigoEscolaMISI = @codigoEscolaMISI, NomeEscola = @nomeEscola, Fk_EscolaSede = @pkEscolaSede,
                        Sigla = @sigla, Morada = @morada, Id_CodigoPostal = @idCodigoPostal WHERE Pk_EscolaAgrupamento = @pkEscolaAgrupamento", escola) == 0)
                    return 0;
            }
            // Logged only after a successful insert or update.
            Log(userName, ip, "Escola gravada: " + codigoEscola + " - " + nomeEscola);
            return pkEscolaAgrupamento;
        }

        public void GravaListaActivacaoEscolasAgrupamentos(Dictionary<int, bool> activacoes, string userName, string ip)
        {
            using (var db = Connections.Open("InovarGlobal"))
            {
                // Dapper runs the update once per dictionary entry; an empty dictionary changes
                // nothing.
                db.Execute("UPDATE EscolaAgrupamento SET Activa = @Value WHERE Pk_EscolaAgrupamento = @Key", activacoes.Select(a => new { a.Key, a.Value }));
            }
            // The log lists only the ids set active.
            Log(userName, ip, "Escolas ativas: " + string.Join(", ", activacoes.Where(a => a.Value).Select(a => a.Key)));
        }

        /// <summary>A school may be removed while it has no teaching levels.</summary>
        public bool VerificaPodeApagarEscolaAgrupamento(int pkEscolaAgrupamento)
        {
            using (var db = Connections.Open("InovarGlobal"))
            {
                // Only levels linked to the school are counted.
                return db.ExecuteScalar<int>("SELECT COUNT(*) FROM EscolaAgrupamentoNivelEnsino WHERE Fk_EscolaAgrupamento = @pkEscolaAgrupamento", new { pkEscolaAgrupamento }) == 0;
            }
        }

        public void ApagaEscolaAgrupamento(int pkEscolaAgrupamento)
        {
            using (var db = Connections.Open("InovarGlobal"))
            {
                // Deletes whatever its levels; VerificaPodeApagarEscolaAgrupamento holds the
                // check.
                db.Execute("DELETE FROM EscolaAgrupamento WHERE Pk_EscolaAgrupamento = @pkEscolaAgrupamento", new { pkEscolaAgrupamento });
            }
        }

        /// <summary>The school's teaching levels, id to name.</summary>
        public Dictionary<int, string> DaNiveisEnsinoEscolaAgrupamento(int pkEscolaAgrupamento)
        {
            using (var db = Connections.Open("InovarGlobal"))
            {
                // Level id to name, ordered by id; DadosNivelEnsino is read through its
                // PK_NivelEnsino and Designacao properties.
                return db.Query<DadosNivelEnsino>(@"SELECT n.PK_NivelEnsino, n.Designacao FROM EscolaAgrupamentoNivelEnsino e JOIN NivelEnsino n ON n.PK_NivelEnsino = e.Fk_NivelEnsino
                    WHERE e.Fk_EscolaAgrupamento = @pkEscolaAgrupamento ORDER BY n.PK_NivelEnsino", new { pkEscolaAgrupamento }).ToDictionary(n => n.PK_NivelEnsino, n => n.Designacao);
            }
        }

        /// <summary>The school keeps the given levels: the others are removed, the new ones added.</summary>
        public void GravaNiveisEnsinoEscolaAgrupamento(int pkEscolaAgrupamento, List<int> ids, int anoLetivo, string userName, string ip)
        {
            // A null list is treated as empty, which removes every level of the school.
            ids = ids ?? new List<int>();
            using (var db = Connections.Open("InovarGlobal"))
            using (var transaction = db.BeginTransaction())
            {
                // The current levels are read inside the transaction so the difference is computed
                // against the rows about to change.
                var actuais = db.Query<int>("SELECT Fk_NivelEnsino FROM EscolaAgrupamentoNivelEnsino WHERE Fk_EscolaAgrupamento = @pkEscolaAgrupamento", new { pkEscolaAgrupamento }, transaction).ToList();
                // Example: current [1, 2] with ids [2, 3, 3] deletes 1 and inserts 3 once, after
                // Distinct; Dapper runs each statement once per element, and an empty difference
                // runs none.
                db.Execute("DELETE FROM EscolaAgrupamentoNivelEnsino WHERE Fk_EscolaAgrupamento = @pkEscolaAgrupamento AND Fk_NivelEnsino = @id",
                    actuais.Except(ids).Select(id => new { pkEscolaAgrupamento, id }), transaction);
                db.Execute("INSERT INTO EscolaAgrupamentoNivelEnsino (Fk_EscolaAgrupamento, Fk_NivelEnsino) VALUES (@pkEscolaAgrupamento, @id)",
                    ids.Distinct().Except(actuais).Select(id => new { pkEscolaAgrupamento, id }), transaction);
                // The deletes and inserts take effect together or not at all.
                transaction.Commit();
            }
            // The ids are logged as given, repeats included.
            Log(userName, ip, "Níveis de ensino da escola " + pkEscolaAgrupamento + ": " + string.Join(", ", ids));
        }

        /// <summary>The school's coordinator in the year; null when none is set.</summary>
        public int? DaPKProfessorCoordenadorDaEscolaAgrupamento(int anoLetivo, int pkEscolaAgrupamento)
        {
            using (var db = Connections.Open("InovarGlobal"))
            {
                // The int? type lets a missing row come back as null instead of 0.
                return db.ExecuteScalar<int?>("SELECT Fk_Professor FROM CoordenadorEscolaAgrupamento WHERE AnoLetivo = @anoLetivo AND Fk_EscolaAgrupamento = @pkEscolaAgrupamento",
                    new { anoLetivo, pkEscolaAgrupamento });
            }
        }

        /// <summary>Sets the school's coordinator in the year, and gives the teacher's user the coordinator's profile.</summary>
        public void GravaProfessorCoordenadorEscolaAgrupamentoEAtribuiPerfil(int pkEscolaAgrupamento, int anoLetivo, int pkProfessor, string userName, string ip)
        {
            // The profile text stored in UtilizadorPerfil, taken from Perfis.Coordenador by
            // GetDescription.
            var perfil = Perfis.Coordenador.GetDescription();
            using (var db = Connections.Open("InovarGlobal"))
            using (var transaction = db.BeginTransaction())
            {
                // The year's coordinator row is replaced. A pkProfessor of 0 only clears it, since
                // the guarded insert adds nothing. The teacher's user then gets the profile unless
                // they already have it, so repeated calls add no duplicate.
                db.Execute(@"DELETE FROM CoordenadorEscolaAgrupamento WHERE AnoLetivo = @anoLetivo AND Fk_EscolaAgrupamento = @pkEscolaAgrupamento;
                    INSERT INTO CoordenadorEscolaAgrupamento (Fk_EscolaAgrupamento, AnoLetivo, Fk_Professor) SELECT @pkEscolaAgrupamento, @anoLetivo, @pkProfessor WHERE @pkProfessor > 0;
                    INSERT INTO UtilizadorPerfil (IdUtilizador, Perfil) SELECT p.Fk_Utilizador, @perfil FROM Professor p
                    WHERE p.Pk_Professor = @pkProfessor AND NOT EXISTS (SELECT 1 FROM UtilizadorPerfil u WHERE u.IdUtilizador = p.Fk_Utilizador AND u.Perfil = @perfil)",
                    new { pkEscolaAgrupamento, anoLetivo, pkProfessor, perfil }, transaction);
                // The coordinator change and the profile grant commit together.
                transaction.Commit();
            }
            // Logged after the commit; the log shows the professor id, 0 for a cleared
            // coordinator.
            Log(userName, ip, "Coordenador da escola " + pkEscolaAgrupamento + " em " + anoLetivo + ": " + pkProfessor);
        }

        public EscolaMISI DaEscolaMISI(int codigoEscola)
        {
            using (var db = Connections.Open("InovarGlobal"))
            {
                // The int code is matched as text; Agrup_ID NULL reads as 0; null when the code is
                // unknown.
                return db.Query<EscolaMISI>("SELECT Codigo, IFNULL(Agrup_ID, 0) AS Agrup_ID, Nome, Sede, Freguesia FROM EscolaMISI WHERE Codigo = @codigo",
                    new { codigo = codigoEscola.ToString() }).FirstOrDefault();
            }
        }

        public string DaNomeEscolaMISI(int codigoEscola)
        {
            // Null when the school is not in the network copy.
            return DaEscolaMISI(codigoEscola)?.Nome;
        }

        public string DaNomeEscolaAgrupamentoMISI(int codigoAgrupamento)
        {
            using (var db = Connections.Open("InovarGlobal"))
            {
                // Null when no network group has that code.
                return db.ExecuteScalar<string>("SELECT Nome FROM AgrupamentoMISI WHERE Codigo = @codigoAgrupamento", new { codigoAgrupamento });
            }
        }

        public void GravaAgrupamentoMISI(int codigoAgrupamento, string nome, string userName, string ip)
        {
            using (var db = Connections.Open("InovarGlobal"))
            {
                // INSERT OR REPLACE replaces a row that clashes on a unique key instead of
                // failing, so the same call adds or renames.
                db.Execute("INSERT OR REPLACE INTO AgrupamentoMISI (Codigo, Nome) VALUES (@codigoAgrupamento, @nome)", new { codigoAgrupamento, nome });
            }
            Log(userName, ip, "Agrupamento MISI gravado: " + codigoAgrupamento + " - " + nome);
        }

        public void GravaEscolaMISI(int codigoEscola, int codigoAgrupamento, string nome, bool sede, string idFreguesia, string userName, string ip)
        {
            using (var db = Connections.Open("InovarGlobal"))
            {
                // A replaced row is written anew, so columns not listed, such as Acores, take
                // their defaults; the school is stored as public (Privada 0) and Sede as "S" or
                // "N".
                db.Execute("INSERT OR REPLACE INTO EscolaMISI (Codigo, Agrup_ID, Nome, Sede, Freguesia, Privada) VALUES (@codigo, @codigoAgrupamento, @nome, @sede, @idFreguesia, 0)",
                    new { codigo = codigoEscola.ToString(), codigoAgrupamento, nome, sede = sede ? "S" : "N", idFreguesia });
            }
            Log(userName, ip, "Escola MISI gravada: " + codigoEscola + " - " + nome);
        }

        public void GravaEscolaMISI_Privado(string codigoEscola, string nome, string userName, string ip)
        {
            using (var db = Connections.Open("InovarGlobal"))
            {
                // Only the code, name, "N" for Sede and Privada 1 are written; Agrup_ID is left to
                // its default.
                db.Execute("INSERT OR REPLACE INTO EscolaMISI (Codigo, Nome, Sede, Privada) VALUES (@codigoEscola, @nome, 'N', 1)", new { codigoEscola, nome });
            }
            Log(userName, ip, "Escola privada gravada: " + codigoEscola + " - " + nome);
        }

        /// <summary>Adds the mainland network's schools of the admin school's group that the group lacks; returns how many.</summary>
        public int SincronizaAgrupamentos(string userName, string ip)
        {
            return Sincroniza(false, userName, ip);
        }

        /// <summary>The same for the schools of the Azores network.</summary>
        public int SincronizaAgrupamentosAcores(string userName, string ip)
        {
            return Sincroniza(true, userName, ip);
        }

        int Sincroniza(bool acores, string userName, string ip)
        {
            int novas;
            using (var db = Connections.Open("InovarGlobal"))
            {
                // Inserts, as active schools under Fk_Escola 1, the public schools of the chosen
                // network that share Agrup_ID with school 1's MISI code and are not yet listed;
                // codes are cast because the two tables store them as text and as integer. When
                // school 1 has no matching network row, the subquery gives NULL and nothing is
                // inserted. Execute returns the number of rows added.
                novas = db.Execute(@"INSERT INTO EscolaAgrupamento (Fk_Escola, CodigoEscola, CodigoEscolaMISI, NomeEscola, Activa)
                    SELECT 1, m.Codigo, m.Codigo, m.Nome, 1 FROM EscolaMISI m
                    WHERE m.Acores = @acores AND m.Privada = 0
                      AND m.Agrup_ID = (SELECT a.Agrup_ID FROM Escola e JOIN EscolaMISI a ON a.Codigo = CAST(e.CodigoMISI AS TEXT) WHERE e.Pk_Escola = 1)
                      AND NOT EXISTS (SELECT 1 FROM EscolaAgrupamento g WHERE g.CodigoEscolaMISI = CAST(m.Codigo AS INTEGER))", new { acores });
            }
            // Logged even when no school was added.
            Log(userName, ip, "Escolas sincronizadas: " + novas);
            return novas;
        }
    }
}
