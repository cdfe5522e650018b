using Dapper;
using InovarDal;
using Newtonsoft.Json;

namespace InovarServices
{
    /// <summary>Settings a class keeps apart from its row: one JSON value per kind of setting.</summary>
    public interface IDadosExtraTurmaService
    {
        /// <summary>The class's setting of that kind; the default setting when it has none.</summary>
        T Get<T>(int idTurma) where T : new();
    }

    public class DadosExtraTurmaService : IDadosExtraTurmaService
    {
        T IDadosExtraTurmaService.Get<T>(int idTurma)
        {
            using (var db = Connections.Open("InovarGlobal"))
            {
                var json = db.ExecuteScalar<string>("SELECT Json FROM DadosExtraTurma WHERE IdTurma = @idTurma AND Tipo = @tipo",
                    new { idTurma, tipo = typeof(T).Name });
                return json == null ? new T() : JsonConvert.DeserializeObject<T>(json);
            }
        }
    }

    /// <summary>The first and last day of a class's terms, and of their interim assessments.</summary>
    public class ConfigTurmaAvaliacao
    {
        public System.DateTime Inicio1P { get; set; }
        public System.DateTime Intercalar1P { get; set; }
        public System.DateTime Fim1P { get; set; }
        public System.DateTime Inicio2P { get; set; }
        public System.DateTime Intercalar2P { get; set; }
        public System.DateTime Fim2P { get; set; }
        public System.DateTime Inicio3P { get; set; }
        public System.DateTime Intercalar3P { get; set; }
        public System.DateTime Fim3P { get; set; }
    }

    /// <summary>How summaries are written for a class.</summary>
    public class ConfigTurmaSumario
    {
        /// <summary>Summaries follow the class's timetable of the day, not its configured times.</summary>
        public bool SumarioRestritoAoHorario { get; set; }
    }
}
