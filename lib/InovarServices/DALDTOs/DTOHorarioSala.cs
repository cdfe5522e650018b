/*
 * Plain holders: the base carries a key, Abreviatura and Activa flag, and the subclass adds a
 * Disponivel flag.
 */
namespace InovarServices.DALDTOs
{
    public class DTOHorarioSala
    {
        public int Pk_Sala { get; set; }
        public string Abreviatura { get; set; }
        public bool Activa { get; set; }
    }

    public class DTOHorarioSalaDisponibilidade : DTOHorarioSala
    {
        public bool Disponivel { get; set; }
    }
}
