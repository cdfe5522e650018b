/*
 * A room with an active flag, and a subclass that adds an availability flag.
 */
namespace galnevex.API.Models
{
    public class Sala
    {
        public int Id { get; set; }

        public string Nome { get; set; }

        public bool Ativa { get; set; }
    }

    public class SalaDisponivel : Sala
    {
        public bool Disponivel { get; set; }
    }
}
