using System;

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
    }
}
