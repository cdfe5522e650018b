/*
 * For one class, six flags that pick which of three periods and three interim points are included
 * in a calculation.
 */
namespace galnevex.API.Models.Turmas.AulasPrevistas
{
    public class PeriodosParaCalculo
    {
        public int IdTurma { get; set; }

        //Previstas
        public bool Periodo1 { get; set; }

        public bool Periodo2 { get; set; }

        public bool Periodo3 { get; set; }

        //Intercalares
        public bool Intercalar1 { get; set; }

        public bool Intercalar2 { get; set; }

        public bool Intercalar3 { get; set; }
    }
}
