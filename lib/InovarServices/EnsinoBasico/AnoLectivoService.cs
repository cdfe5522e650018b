/*
 * Reads school-year data with Dapper: a school's years, the key of one year, its active year, and
 * the lesson times of a teaching level, each on its own "InovarGlobal" connection. It also holds
 * the row types these and other services map into.
 */
using Dapper;
using InovarDal;
using System;
using System.Collections.Generic;
using System.Linq;

namespace InovarServices.EnsinoBasico
{
    public class AnoLectivoService
    {
        /// <summary>A school year with its first and last day.</summary>
        public class AnoLectivoComLimites
        {
            public int AnoLectivo { get; set; }
            public DateTime Inicio { get; set; }
            public DateTime Termo { get; set; }
        }

        public class AnoLectivoItem
        {
            public int Ano { get; set; }
            public string AnoLectivoX { get; set; }
        }

        /// <summary>The school's years, newest first.</summary>
        public List<AnoLectivoItem> DaListaAnosLectivos(int pkEscola)
        {
            using (var db = Connections.Open("InovarGlobal"))
            {
                // DISTINCT merges rows that share Ano and AnoLectivoX, so a year stored in several
                // rows is listed once.
                return db.Query<AnoLectivoItem>(
                    "SELECT DISTINCT Ano, AnoLectivoX FROM AnoLectivo WHERE Fk_Escola = @pkEscola ORDER BY Ano DESC",
                    new { pkEscola }).ToList();
            }
        }

        /// <summary>The id of the school's year; 0 when it has none.</summary>
        public int DaPKAnoLectivoAno(int pkEscola, int ano)
        {
            using (var db = Connections.Open("InovarGlobal"))
            {
                // When several rows match, the lowest key is returned; a NULL value or no row
                // becomes 0 through ??.
                return db.ExecuteScalar<int?>(
                    "SELECT Pk_AnoLectivo FROM AnoLectivo WHERE Fk_Escola = @pkEscola AND Ano = @ano ORDER BY Pk_AnoLectivo LIMIT 1",
                    new { pkEscola, ano }) ?? 0;
            }
        }

        /// <summary>The school's active year; 0 when none is active.</summary>
        public int GetAnoLectivoActivo(int pkEscola)
        {
            using (var db = Connections.Open("InovarGlobal"))
            {
                // When several years are active, the latest one is returned.
                return db.ExecuteScalar<int?>(
                    "SELECT Ano FROM AnoLectivo WHERE Fk_Escola = @pkEscola AND Activo = 1 ORDER BY Ano DESC LIMIT 1",
                    new { pkEscola }) ?? 0;
            }
        }

        public class TempoLectivo
        {
            public int PK_AnoLectivoTempoLectivo { get; set; }
            public int FK_AnoLectivo { get; set; }
            public int FK_EscolaAgrupamentoNivelEnsino { get; set; }
            public int Tempo { get; set; }
            public string HoraInicio { get; set; }
            public string HoraTermo { get; set; }
        }

        /// <summary>The lesson times of a teaching level of a school of the group in the year, in order.</summary>
        public List<TempoLectivo> DaTemposLectivos(int pkEscolaAgrupamento, int pkAnoLectivo, int idNivelEnsino)
        {
            using (var db = Connections.Open("InovarGlobal"))
            {
                // The join keeps the time rows of the level within the given group's schools. They
                // come back ordered by Tempo, and none gives an empty list.
                return db.Query<TempoLectivo>(
                    @"SELECT t.PK_AnoLectivoTempoLectivo, t.FK_AnoLectivo, t.FK_EscolaAgrupamentoNivelEnsino, t.Tempo, t.HoraInicio, t.HoraTermo
                      FROM AnoLectivoTempoLectivo t JOIN EscolaAgrupamentoNivelEnsino n ON n.Pk_EscolaAgrupamentoNivelEnsino = t.FK_EscolaAgrupamentoNivelEnsino
                      WHERE t.FK_AnoLectivo = @pkAnoLectivo AND n.Fk_EscolaAgrupamento = @pkEscolaAgrupamento AND n.Fk_NivelEnsino = @idNivelEnsino ORDER BY t.Tempo",
                    new { pkEscolaAgrupamento, pkAnoLectivo, idNivelEnsino }).ToList();
            }
        }
    }
}
