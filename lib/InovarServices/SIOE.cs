/*
 * Reads and edits the table that pairs parish ids with their SIOE names, and lists districts,
 * municipalities and parishes for selection lists. Each method opens its own connection for its
 * query. ComboBoxService narrows each level by code prefix: a municipality belongs to a district
 * when its code starts with the district's code, and a parish belongs to a municipality in the
 * same way.
 */
using Dapper;
using InovarDal;
using InovarServices.EnsinoBasico;
using System.Collections.Generic;
using System.Linq;

namespace InovarServices
{
    public class FreguesiaSIOE
    {
        /// <summary>
        /// The row's own key, which Update and Delete take; IdFreguesia is the parish it maps.
        /// </summary>
        public int Id { get; set; }
        public int IdFreguesia { get; set; }
        public string Freguesia { get; set; }
    }

    /// <summary>The SIOE name of the Ministry's parishes.</summary>
    public static class SIOEFreguesiasService
    {
        public static List<FreguesiaSIOE> GetAll()
        {
            using (var db = Connections.Open("InovarGlobal"))
            {
                return db.Query<FreguesiaSIOE>("SELECT Id, IdFreguesia, Freguesia FROM FreguesiaSIOE ORDER BY Id").ToList();
            }
        }

        /// <summary>
        /// The key is left to the database; nothing here checks for an existing row for the same
        /// parish.
        /// </summary>
        public static void Add(int idFreguesia, string freguesia)
        {
            using (var db = Connections.Open("InovarGlobal"))
            {
                db.Execute("INSERT INTO FreguesiaSIOE (IdFreguesia, Freguesia) VALUES (@idFreguesia, @freguesia)", new { idFreguesia, freguesia });
            }
        }

        /// <summary>
        /// Changes only the SIOE name; the mapped parish id stays as it was.
        /// </summary>
        public static void Update(int id, string freguesia)
        {
            using (var db = Connections.Open("InovarGlobal"))
            {
                db.Execute("UPDATE FreguesiaSIOE SET Freguesia = @freguesia WHERE Id = @id", new { id, freguesia });
            }
        }

        public static void Delete(int id, string utilizador)
        {
            using (var db = Connections.Open("InovarGlobal"))
            {
                db.Execute("DELETE FROM FreguesiaSIOE WHERE Id = @id", new { id });
            }
            // Logged after the delete's connection closes, and logged even when no row had that
            // id.
            new LogService(utilizador, "").SetLog("SIOE", $"Correspondência de freguesia {id} apagada.");
        }
    }

    public class DistritoCombo
    {
        public int PK_Distrito { get; set; }
        public string Codigo_ME { get; set; }
        public string Distrito { get; set; }
    }

    public class ConcelhoCombo
    {
        public int PK_Concelho { get; set; }
        public string Concelho { get; set; }
    }

    public class FreguesiaCombo
    {
        public int PK_Freguesia { get; set; }
        public string CodFreg { get; set; }
        public string Freguesia { get; set; }
    }

    /// <summary>The lists of districts, a district's municipalities and a municipality's parishes (codes nest by prefix).</summary>
    public class ComboBoxService
    {
        public List<DistritoCombo> DaListaDistritos()
        {
            using (var db = Connections.Open("InovarGlobal"))
            {
                // Aliases match DistritoCombo's properties; CodDist becomes Codigo_ME and is the
                // prefix DaListaConcelhos filters on.
                return db.Query<DistritoCombo>("SELECT Pk_DistritosMISI AS PK_Distrito, CodDist AS Codigo_ME, Distrito FROM Distritos_Misi ORDER BY Distrito").ToList();
            }
        }

        public List<ConcelhoCombo> DaListaConcelhos(int idDistrito)
        {
            using (var db = Connections.Open("InovarGlobal"))
            {
                // Example: a district whose code is 01 yields the municipalities whose codes start
                // with 01. An unknown district id makes the subquery null, the concatenation null,
                // and the list empty.
                return db.Query<ConcelhoCombo>(@"SELECT Pk_ConcelhosMISI AS PK_Concelho, Concelho FROM Concelhos_Misi
                    WHERE CodConc LIKE (SELECT CodDist FROM Distritos_Misi WHERE Pk_DistritosMISI = @idDistrito) || '%' ORDER BY Concelho", new { idDistrito }).ToList();
            }
        }

        public List<FreguesiaCombo> DaListaFreguesias(int idConcelho)
        {
            using (var db = Connections.Open("InovarGlobal"))
            {
                // Same prefix rule one level down, from municipality code to parish code; CodFreg
                // is returned so callers have the full parish code.
                return db.Query<FreguesiaCombo>(@"SELECT Pk_FreguesiasMISI AS PK_Freguesia, CodFreg, Freguesia FROM Freguesias_Misi
                    WHERE CodFreg LIKE (SELECT CodConc FROM Concelhos_Misi WHERE Pk_ConcelhosMISI = @idConcelho) || '%' ORDER BY Freguesia", new { idConcelho }).ToList();
            }
        }
    }
}
