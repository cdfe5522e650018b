namespace galnevex.Services.Models
{
    /// <summary>A district, municipality or parish.</summary>
    public class DistConcFreg
    {
        public int Id { get; set; }
        public string Codigo { get; set; }
        public string Nome { get; set; }
    }

    /// <summary>A postcode: four digits, three digits and the locality.</summary>
    public class CodigoPostal
    {
        public int Id_CodigoPostal { get; set; }
        public string CodPostal4 { get; set; }
        public string CodPostal3 { get; set; }
        public string Localidade { get; set; }
    }
}
