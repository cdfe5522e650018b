/*
 * Holds six counts for one class, laid out as three periods by two kinds, plus a lock flag and an
 * Iguais flag for each of the same six slots. This gives every count its own pair of flags. The
 * suffixes 1P to 3P pick the period, and among the Iguais flags the Int suffix marks the interim
 * kind.
 */
namespace galnevex.API.Models.Turmas.AulasPrevistas
{
    /// <summary>
    /// Classe para utilizar na gestão de previstas dda turma nos períodos classicos
    /// </summary>
    public class PrevistaGlobal
    {
        public int IdTurma { get; set; }

        // Previstas
        public int NumPrevistas1P { get; set; }

        public int NumPrevistas2P { get; set; }

        public int NumPrevistas3P { get; set; }

        //Intercalares
        public int NumIntercalares1P { get; set; }

        public int NumIntercalares2P { get; set; }

        public int NumIntercalares3P { get; set; }

        //Bloqueios
        public bool BloqPrevistas1P { get; set; }
        public bool BloqPrevistas2P { get; set; }
        public bool BloqPrevistas3P { get; set; }
        public bool BloqIntercalares1P { get; set; }
        public bool BloqIntercalares2P { get; set; }
        public bool BloqIntercalares3P { get; set; }

        public bool Iguais1P { get; set; }

        public bool Iguais2P { get; set; }

        public bool Iguais3P { get; set; }

        public bool Iguais1PInt { get; set; }

        public bool Iguais2PInt { get; set; }

        public bool Iguais3PInt { get; set; }
    }
}
