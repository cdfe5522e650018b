/*
 * Describes one school period: its id, names, start and end dates, minimum and maximum activity
 * counts, and flags for active, interim and semester use.
 */
using System;

namespace galnevex.API.Models
{
    public class PeriodoLetivoModel
    {
        public int IdPeriodo { get; set; }
        public string Descricao { get; set; }
        public string Abreviatura { get; set; }
        public DateTime Inicio { get; set; }
        public DateTime Fim { get; set; }
        public bool Ativo { get; set; }
        public bool Intercalar { get; set; }
        public bool IsSemestres { get; set; }
        public int MinAtividades { get; set; }
        public int MaxAtividades { get; set; }
        public int PeriodoClassico { get; set; }
    }
}
