namespace galnevex.API.Models.EFA
{
    /// <summary>A training area of a course.</summary>
    public class Area
    {
        public int ID { get; set; }
        public string Descricao { get; set; }
    }

    /// <summary>A training unit (module) of a class.</summary>
    public class Unidade
    {
        public int ID { get; set; }
        public string Descricao { get; set; }
    }
}
