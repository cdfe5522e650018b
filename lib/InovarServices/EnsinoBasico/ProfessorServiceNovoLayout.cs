using Dapper;
using InovarDal;
using System.Collections.Generic;
using System.Linq;

namespace InovarServices.EnsinoBasico
{
    public partial class ProfessorServiceNovoLayout
    {
        /// <summary>
        /// The teacher whose login is the given user; 0 when the user is no teacher.
        /// </summary>
        public int DaPKProfessorPeloPKUtilizador(int pkUtilizador)
        {
            using (var db = Connections.Open("InovarGlobal"))
            {
                return db.ExecuteScalar<int?>("SELECT Pk_Professor FROM Professor WHERE Fk_Utilizador = @pkUtilizador", new { pkUtilizador }) ?? 0;
            }
        }

        /// <summary>
        /// The school's teachers, id to name (by name or by id); with an empty choice of id 0
        /// first when asked.
        /// </summary>
        public Dictionary<int, string> DaListaProfessores(int anoLetivo, int pkEscola, bool comOpcaoVazia, bool porNome)
        {
            var professores = new Dictionary<int, string>();
            if (comOpcaoVazia)
                professores.Add(0, "");
            using (var db = Connections.Open("InovarGlobal"))
            {
                foreach (var p in db.Query("SELECT Pk_Professor, Nome FROM Professor ORDER BY " + (porNome ? "Nome" : "Pk_Professor")))
                    professores.Add((int)p.Pk_Professor, (string)p.Nome);
            }
            return professores;
        }
    }
}
