/*
 * Summarizes a record with an id, date, hour text and attached FicheiroAta list. TemAnexos is true
 * only when that list is non-null and non-empty.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace galnevex.API.Models.Turmas
{
    public class AtaDTSimples
    {
        public int IdAta { get; set; }
        public DateTime Data { get; set; }
        public string Hora { get; set; }
        public bool TemAnexos { get => Ficheiros != null && Ficheiros.Any(); }
        public List<FicheiroAta> Ficheiros { get; set; } = new List<FicheiroAta>();
    }
}
