/*
 * Reads the room list from "InovarGlobal", ordered by abbreviation.
 */
using Dapper;
using InovarDal;
using InovarServices.DALDTOs;
using System.Collections.Generic;

namespace InovarServices.GLOBAL_
{
    public static class SalasService
    {
        /// <summary>The rooms by name: only the active ones, or all.</summary>
        public static IEnumerable<DTOHorarioSala> DaListaDeSalas(bool soActivas)
        {
            using (var db = Connections.Open("InovarGlobal"))
            {
                // With soActivas false, "@soActivas = 0" holds for every row, so inactive rooms
                // are included as well.
                return db.Query<DTOHorarioSala>(
                    "SELECT Pk_Sala, Abreviatura, Activa FROM Sala WHERE Activa = 1 OR @soActivas = 0 ORDER BY Abreviatura",
                    new { soActivas });
            }
        }
    }
}
