/*
 * Stores and reads communications through Dapper, and every method opens its own connection and
 * disposes it before returning. WriteAPI.RegistarComunicacao writes a communication with its
 * receptors serialized into a JSON column, attachments are added under the returned id, and
 * AssociarComunicacoesEmPacote then groups ids into a new package. Packages are archived and
 * restored by a flag, and nothing here deletes them. ReadAPI filters on that flag and turns each
 * stored row back into a RegistoComunicacaoV1 through LinhaRegisto, which parses the JSON.
 */
using Dapper;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;

namespace InovarMais.Comunicacoes.Hub.Domain
{
    /// <summary>
    /// RegistarComunicacao stores this as its integer value (Email 0, Correio 1, Presencial 2), so
    /// reordering or inserting members changes what existing rows mean.
    /// </summary>
    public enum MeioComunicacao
    {
        Email,
        Correio,
        Presencial
    }

    /// <summary>Who a communication is for: a user, and the sender's own id for them.</summary>
    public class Receptor
    {
        public int UserId { get; set; }
        public string ExternalUserId { get; set; }
    }

    public class NovoRegistoComunicacao
    {
        public string Assunto { get; set; }
        public string ConteudoText { get; set; }
        public DateTime DataComunicacao { get; set; }
        public DateTime? DataEnvio { get; set; }
        public MeioComunicacao MeioEnvio { get; set; }
        public List<string> PerfisDeEmissao { get; set; } = new List<string>();
        public List<Receptor> Receptores { get; set; } = new List<Receptor>();
    }

    /// <summary>A recorded communication, with the package that groups it.</summary>
    public class RegistoComunicacaoV1
    {
        public int Id { get; set; }
        public string IdPacoteComunicacoes { get; set; }
        public string Assunto { get; set; }
        public string ConteudoText { get; set; }
        public DateTime DataComunicacao { get; set; }
        public DateTime? DataEnvio { get; set; }
        public List<Receptor> Receptores { get; set; } = new List<Receptor>();
    }

    /// <summary>Communications sent together.</summary>
    public class Pacote
    {
        public string Id { get; set; }
        public string Assunto { get; set; }
        public DateTime DataComunicacao { get; set; }
        public DateTime? DataEnvio { get; set; }
    }
}

namespace InovarMais.Comunicacoes.Hub.API.V1
{
    using InovarMais.Comunicacoes.Hub.Domain;

    /// <summary>A row of RegistoComunicacao as stored: the receptors are JSON.</summary>
    class LinhaRegisto : RegistoComunicacaoV1
    {
        /// <summary>
        /// Receives the raw JSON of the Receptores column, which ColunasRegisto aliases to this
        /// name so that Dapper maps it here and not to the list.
        /// </summary>
        public string ReceptoresJson { get; set; }

        public RegistoComunicacaoV1 ToRegisto()
        {
            // A null column becomes an empty list, and the same object is returned, so each row is
            // its own result.
            Receptores = JsonConvert.DeserializeObject<List<Receptor>>(ReceptoresJson ?? "[]");
            return this;
        }
    }

    public abstract class HubAPI
    {
        /// <summary>
        /// Shared select list of the communication queries. If the ReceptoresJson alias changes,
        /// the JSON no longer reaches LinhaRegisto and every receptor list comes back empty.
        /// </summary>
        protected const string ColunasRegisto = "r.Id, r.IdPacoteComunicacoes, r.Assunto, r.ConteudoText, r.DataComunicacao, r.DataEnvio, r.Receptores AS ReceptoresJson";
        readonly string ligacaoComunicacoes;

        protected HubAPI(string ligacaoComunicacoes, string ligacaoGlobal)
        {
            this.ligacaoComunicacoes = ligacaoComunicacoes;
        }

        protected IDbConnection Abre() => InovarDal.Connections.OpenConnectionString(ligacaoComunicacoes);
    }

    /// <summary>Reads the communications database: packages, communications and their attachments.</summary>
    public class ReadAPI : HubAPI
    {
        public ReadAPI(string ligacaoComunicacoes, string ligacaoGlobal) : base(ligacaoComunicacoes, ligacaoGlobal) { }

        /// <summary>The profile's packages that are not archived, newest first.</summary>
        public List<Pacote> CarregarPacotesPorPerfil(string sistema, string perfil)
        {
            using (var db = Abre())
            {
                // Subject and dates are MIN values taken column by column over the package's
                // communications, so they may come from different rows. Packages with no
                // communications drop out of the inner join. Ordering by the lowest id descending
                // lists packages whose first communications are 12 and 30 as 30, then 12.
                return db.Query<Pacote>(@"SELECT p.Id, MIN(r.Assunto) AS Assunto, MIN(r.DataComunicacao) AS DataComunicacao, MIN(r.DataEnvio) AS DataEnvio
                    FROM PacoteComunicacoes p JOIN RegistoComunicacao r ON r.IdPacoteComunicacoes = p.Id
                    WHERE p.SistemaCliente = @sistema AND p.Perfil = @perfil AND p.Arquivado = 0 GROUP BY p.Id ORDER BY MIN(r.Id) DESC", new { sistema, perfil }).ToList();
            }
        }

        public List<RegistoComunicacaoV1> CarregarRegistosPorPacote(string sistema, string idPacote)
        {
            using (var db = Abre())
            {
                // Returns the package's communications by ascending id, whether or not the package
                // is archived.
                return db.Query<LinhaRegisto>($"SELECT {ColunasRegisto} FROM RegistoComunicacao r WHERE r.SistemaCliente = @sistema AND r.IdPacoteComunicacoes = @idPacote ORDER BY r.Id",
                    new { sistema, idPacote }).Select(l => l.ToRegisto()).ToList();
            }
        }

        /// <summary>The communications of the profile's packages, archived or not.</summary>
        public List<RegistoComunicacaoV1> CarregarRegistosPorPerfil(string sistema, string perfil, bool arquivados)
        {
            using (var db = Abre())
            {
                // The inner join leaves out communications without a package. When arquivados is
                // true only archived packages are read, and when it is false only open ones.
                return db.Query<LinhaRegisto>($@"SELECT {ColunasRegisto} FROM RegistoComunicacao r JOIN PacoteComunicacoes p ON p.Id = r.IdPacoteComunicacoes
                    WHERE r.SistemaCliente = @sistema AND p.Perfil = @perfil AND p.Arquivado = @arquivados ORDER BY r.Id", new { sistema, perfil, arquivados }).Select(l => l.ToRegisto()).ToList();
            }
        }

        /// <summary>The communications with those ids, but for those of an archived package.</summary>
        public List<RegistoComunicacaoV1> CarregarRegistosComunicacao(string sistema, IEnumerable<int> ids)
        {
            using (var db = Abre())
            {
                // The left join keeps communications that have no package, and IFNULL counts them
                // as not archived, so only those in an archived package are left out. Ids that are
                // not found are simply absent.
                return db.Query<LinhaRegisto>($@"SELECT {ColunasRegisto} FROM RegistoComunicacao r LEFT JOIN PacoteComunicacoes p ON p.Id = r.IdPacoteComunicacoes
                    WHERE r.SistemaCliente = @sistema AND r.Id IN @ids AND IFNULL(p.Arquivado, 0) = 0 ORDER BY r.Id",
                    new { sistema, ids }).Select(l => l.ToRegisto()).ToList();
            }
        }

        public List<string> CarregarNomesAnexos(string sistema, int idComunicacao)
        {
            using (var db = Abre())
            {
                // The names come back by ascending attachment id.
                return db.Query<string>("SELECT NomeFicheiro FROM AnexoComunicacao WHERE IdRegistoComunicacao = @idComunicacao ORDER BY Id", new { idComunicacao }).ToList();
            }
        }

        public byte[] CarregarAnexo(string sistema, int idComunicacao, string nomeFicheiro)
        {
            using (var db = Abre())
            {
                // ExecuteScalar reads the first row only, so if two attachments share a name the
                // first one found is returned. When there is none the result is null.
                return db.ExecuteScalar<byte[]>("SELECT Conteudo FROM AnexoComunicacao WHERE IdRegistoComunicacao = @idComunicacao AND NomeFicheiro = @nomeFicheiro",
                    new { idComunicacao, nomeFicheiro });
            }
        }
    }

    /// <summary>Writes the communications database.</summary>
    public class WriteAPI : HubAPI
    {
        public WriteAPI(string ligacaoComunicacoes, string ligacaoGlobal) : base(ligacaoComunicacoes, ligacaoGlobal) { }

        /// <summary>Records the communication from its first issuing profile; returns its id.</summary>
        public int RegistarComunicacao(string sistema, NovoRegistoComunicacao registo)
        {
            using (var db = Abre())
            {
                // Only the first issuing profile is stored, or null when the list is empty. The
                // new id comes from SQLite's last_insert_rowid, so the insert and the select must
                // run on this same connection.
                return db.ExecuteScalar<int>(@"INSERT INTO RegistoComunicacao (SistemaCliente, Perfil, Assunto, ConteudoText, DataComunicacao, DataEnvio, MeioEnvio, Receptores)
                    VALUES (@sistema, @perfil, @Assunto, @ConteudoText, @DataComunicacao, @DataEnvio, @meio, @receptores); SELECT last_insert_rowid()",
                    new { sistema, perfil = registo.PerfisDeEmissao.FirstOrDefault(), registo.Assunto, registo.ConteudoText, registo.DataComunicacao, registo.DataEnvio,
                        meio = (int)registo.MeioEnvio, receptores = JsonConvert.SerializeObject(registo.Receptores) });
            }
        }

        public void AssociarAnexoNaComunicacao(string sistema, int idComunicacao, string nomeFicheiro, byte[] conteudo)
        {
            using (var db = Abre())
            {
                db.Execute("INSERT INTO AnexoComunicacao (IdRegistoComunicacao, NomeFicheiro, Conteudo) VALUES (@idComunicacao, @nomeFicheiro, @conteudo)",
                    new { idComunicacao, nomeFicheiro, conteudo });
            }
        }

        /// <summary>Groups the communications in a new package of their profile.</summary>
        public string AssociarComunicacoesEmPacote(string sistema, List<int> ids)
        {
            // Package ids are 32 hexadecimal digits without hyphens.
            var idPacote = Guid.NewGuid().ToString("N");
            using (var db = Abre())
            using (var transaction = db.BeginTransaction())
            {
                // The package takes the profile of the first id's communication. An empty list
                // throws at First before any statement runs. If the first id does not exist, no
                // package row is inserted, but the update below still runs.
                db.Execute(@"INSERT INTO PacoteComunicacoes (Id, SistemaCliente, Perfil) SELECT @idPacote, @sistema, Perfil FROM RegistoComunicacao WHERE Id = @id",
                    new { idPacote, sistema, id = ids.First() }, transaction);
                // Dapper expands the list into the IN clause. Communications that are already in
                // another package are moved into this one.
                db.Execute("UPDATE RegistoComunicacao SET IdPacoteComunicacoes = @idPacote WHERE Id IN @ids", new { idPacote, ids }, transaction);
                // Without Commit, disposing the transaction undoes both the insert and the update.
                transaction.Commit();
            }
            return idPacote;
        }

        /// <summary>Archives the profile's package (the communications stay).</summary>
        public void ApagarPacoteComunicacao(string sistema, string idPacote, string perfil)
        {
            using (var db = Abre())
            {
                // Zero changed rows means no package with that id exists for this system and
                // profile, and the method throws. Archiving an already archived package still
                // matches the row, so it does not throw.
                if (db.Execute("UPDATE PacoteComunicacoes SET Arquivado = 1 WHERE SistemaCliente = @sistema AND Id = @idPacote AND Perfil = @perfil", new { sistema, idPacote, perfil }) == 0)
                    throw new InvalidOperationException("Pacote inexistente: " + idPacote);
            }
        }

        public void RecuperarPacotesComunicacao(string sistema, List<string> ids, string perfil)
        {
            using (var db = Abre())
            {
                // Unlike archiving, ids that match nothing are ignored without an error.
                db.Execute("UPDATE PacoteComunicacoes SET Arquivado = 0 WHERE SistemaCliente = @sistema AND Id IN @ids AND Perfil = @perfil", new { sistema, ids, perfil });
            }
        }
    }
}
