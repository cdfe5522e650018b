using galnevex.API.InovarAlunos.Security;
using InovarServices.EnsinoBasico;
using System.Collections.Generic;
using System.Linq;

namespace galnevex.API.Services.InovarAlunos
{
    /// <summary>
    /// classe com métodos para a gestão das opções de impressão
    /// </summary>
    public class OpcoesImpressaoService
    {
        /// <summary>
        /// método para obter lista de disciplinas de uma turma e indica se são para mostrar na impressão
        /// </summary>
        /// <param name="idTurma"></param>
        public static List<Models.DisciplinaTurma> GetDisciplinasImpressao(int idTurma)
        {
            // Lists the class's subjects as returned by TurmaService, keeping each subject's flag
            // for whether it is shown on printouts; hidden subjects stay in the list with the flag
            // false.
            return TurmaService
                .DaDisciplinasDaTurmasMostraOuNao(idTurma)
                .Select(x => new Models.DisciplinaTurma
                {
                    IdOferta = x.IDOferta,
                    Nome = x.Nome,
                    MostraNaImpressao = x.MostraNaImpressao
                }).ToList();
        }
    }
}
