/*
 * A lesson slot's number and start and end times, and a subclass that adds an id, a year and a
 * grid.
 */
namespace galnevex.API.Models
{
    public class TempoLetivoSimples
    {
        public int Tempo { get; set; }
        public string HoraInicio { get; set; }
        public string HoraFim { get; set; }
    }

    public class TempoLetivo : TempoLetivoSimples
    {
        public int Id { get; set; }

        public int AnoLetivo { get; set; }

        public string Grelha { get; set; }

        /// <summary>
        /// Computed on every read. For example, 08:30 and 09:20 give "08:30 - 09:20", and a null
        /// time leaves that side empty.
        /// </summary>
        public string InicioFim { get => $"{this.HoraInicio} - {this.HoraFim}"; }
    }
}
