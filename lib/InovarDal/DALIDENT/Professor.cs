/*
 * Loads a teacher's name as soon as the object is built, using one query on its own connection.
 */
using Dapper;
using System.Linq;

namespace InovarDal.DALIDENT
{
    /// <summary>A teacher's record, loaded by its id.</summary>
    public class Professor
    {
        public int Pk_Professor { get; set; }
        public string Nome { get; set; }

        public Professor(int pkProfessor)
        {
            using (var db = Connections.Open("InovarGlobal"))
            {
                Pk_Professor = pkProfessor;
                // Nome is null when no Professor row has that id, while Pk_Professor keeps the
                // given id.
                Nome = db.Query<string>("SELECT Nome FROM Professor WHERE Pk_Professor = @pkProfessor", new { pkProfessor }).FirstOrDefault();
            }
        }
    }
}
