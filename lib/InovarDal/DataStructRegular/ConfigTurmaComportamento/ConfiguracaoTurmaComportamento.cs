using System.Collections.Generic;

namespace InovarDal.DataStructRegular.ConfigTurmaComportamento
{
    /// <summary>A degree of the behaviour scale.</summary>
    public class GrauComportamento
    {
        public int Grau { get; set; }
        public string Descricao { get; set; }
        public bool Positiva { get; set; }
        public bool Ativo { get; set; } = true;
    }

    /// <summary>The behaviour scale a class uses.</summary>
    public class ConfiguracaoTurmaComportamento
    {
        public List<GrauComportamento> Graus { get; set; } = new List<GrauComportamento>();

        public List<GrauComportamento> GetGraus()
        {
            return Graus;
        }
    }

    /// <summary>Who the application's emails come from, and the direction's address.</summary>
    public class EmailConfig
    {
        public string Remetente { get; set; }
        public string EmailDirecao { get; set; }
    }
}
