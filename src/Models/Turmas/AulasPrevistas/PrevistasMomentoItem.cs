/*
 * One moment's count with its period id, lock flag and Iguais flag; it is the list form of the
 * fixed per-period fields.
 */
namespace galnevex.API.Models.Turmas.AulasPrevistas
{
    public class PrevistasMomentoItem
    {
        public int Id { get; set; }
        public int IdPeriodo { get; set; }
        public int Numero { get; set; }
        public bool Bloqueado { get; set; }
        public bool Iguais { get; set; }
    }
}
