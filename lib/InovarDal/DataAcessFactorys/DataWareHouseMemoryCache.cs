/*
 * Caches each built WareHouse under a key of year, Azores flag and school NIF, and reuses it until
 * ten minutes after it was built.
 */
using DW;
using System;
using System.Collections.Concurrent;

namespace InovarDal.DataAcessFactorys
{
    /// <summary>The years' warehouses, built from the database and kept for ten minutes.</summary>
    public static class DataWareHouseMemoryCache
    {
        static readonly ConcurrentDictionary<string, Tuple<DateTime, WareHouse>> cache = new ConcurrentDictionary<string, Tuple<DateTime, WareHouse>>();

        public static WareHouse GetWH(int anoLetivo, bool escolaAcores, string nifEscola)
        {
            var chave = $"{anoLetivo}|{escolaAcores}|{nifEscola}";
            // An entry is reused only while its expiry is still in the future; an expired or
            // missing one triggers a full reload.
            if (cache.TryGetValue(chave, out var guardado) && guardado.Item1 > DateTime.Now)
                return guardado.Item2;
            var wh = WareHouse.Carregar(anoLetivo);
            // Two callers that miss at the same time both load, and the last write wins.
            cache[chave] = Tuple.Create(DateTime.Now.AddMinutes(10), wh);
            return wh;
        }
    }
}
