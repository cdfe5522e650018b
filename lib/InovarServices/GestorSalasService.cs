/*
 * Tells which rooms are free in one time slot of one day. A single query reads the rooms, either
 * all of them or only the active ones, sorted by abbreviation. It marks each room free when none
 * of its bookings on that date overlaps the slot.
 */
using Dapper;
using InovarDal;
using InovarServices.DALDTOs;
using System;
using System.Collections.Generic;

namespace InovarServices
{
    public static class GestorSalasService
    {
        /// <summary>
        /// The rooms, each marked free when no booking of that day overlaps the time slot
        /// (HH:mm to HH:mm).
        /// </summary>
        public static IEnumerable<DTOHorarioSalaDisponibilidade> DaListaSalasComIndicacaoDisponibilidade(DateTime data, string horaInicio, string horaTermo, bool soActivas)
        {
            using (var db = Connections.Open("InovarGlobal"))
            {
                // A booking overlaps when it starts before the slot ends and ends after the slot
                // starts, so spans that only touch do not overlap: a 09:00–10:00 booking against a
                // 10:00–11:00 slot leaves the room free.
                return db.Query<DTOHorarioSalaDisponibilidade>(
                    @"SELECT s.Pk_Sala, s.Abreviatura, s.Activa,
                             NOT EXISTS (SELECT 1 FROM ReservaSala r WHERE r.Fk_Sala = s.Pk_Sala AND date(r.Data) = date(@data)
                                         AND r.HoraInicio < @horaTermo AND r.HoraTermo > @horaInicio) AS Disponivel
                      FROM Sala s WHERE s.Activa = 1 OR @soActivas = 0 ORDER BY s.Abreviatura",
                    new { data = data.Date, horaInicio, horaTermo, soActivas });
            }
        }
    }
}
