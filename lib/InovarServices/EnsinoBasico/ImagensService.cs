using Dapper;
using InovarDal;

namespace InovarServices.EnsinoBasico
{
    /// <summary>The logos of the reports.</summary>
    public class LogotiposRelatorios
    {
        public byte[] Logotipo_Escola { get; set; }
        public byte[] Logotipo_ME { get; set; }
    }

    public class ImagensService
    {
        /// <summary>The school's logo as stored; null when it has none.</summary>
        public static byte[] GetLogoEscola(int pkEscola)
        {
            using (var db = Connections.Open("InovarGlobal"))
            {
                return db.ExecuteScalar<byte[]>("SELECT Logo FROM Escola WHERE Pk_Escola = @pkEscola", new { pkEscola });
            }
        }

        public LogotiposRelatorios DaLogotiposRelatoriosByte(int pkEscola)
        {
            using (var db = Connections.Open("InovarGlobal"))
            {
                return db.QueryFirstOrDefault<LogotiposRelatorios>("SELECT Logo AS Logotipo_Escola, LogoME AS Logotipo_ME FROM Escola WHERE Pk_Escola = @pkEscola", new { pkEscola })
                    ?? new LogotiposRelatorios();
            }
        }

        /// <summary>The header image of the school's letters; null when it has none.</summary>
        public byte[] DaImagemCabecalhoOficioByte(int pkEscola, bool useBasesNormais)
        {
            using (var db = Connections.Open("InovarGlobal"))
            {
                return db.ExecuteScalar<byte[]>("SELECT ImagemCabecalhoOficio FROM Escola WHERE Pk_Escola = @pkEscola", new { pkEscola });
            }
        }

        /// <summary>The footer image of the school's letters; null when it has none.</summary>
        public byte[] DaImagemRodapeOficioByte(int pkEscola, bool useBasesNormais)
        {
            using (var db = Connections.Open("InovarGlobal"))
            {
                return db.ExecuteScalar<byte[]>("SELECT ImagemRodapeOficio FROM Escola WHERE Pk_Escola = @pkEscola", new { pkEscola });
            }
        }
    }
}
