/*
 * Adapts the basic-education class services to flat professional-course types. It reads a class's
 * curricular offers, reads the students of one offer with their shift numbers, and writes one
 * student's shift for an offer. The two student methods each open their own "InovarGlobal"
 * connection and dispose it before returning, so no state is shared between calls.
 */
using Dapper;
using InovarDal;
using System.Collections.Generic;
using System.Linq;

namespace InovarProfissionalDAL.DAL
{
    /// <summary>
    /// One curricular offer as returned by DaListaDisciplinasTurma. Turno holds the text form of
    /// the source's Turno value.
    /// </summary>
    public class DisciplinaTurmaProfissional
    {
        public int Pk_Disciplina { get; set; }
        public string NomeExtenso { get; set; }
        public string NomeAbreviado { get; set; }
        public int Pk_OfertaCurricular { get; set; }
        public string Turno { get; set; }
    }

    /// <summary>
    /// One student of an offer as listed by DaListaAlunosTurmaTurno. PK_LinhaMatricula is the
    /// enrolment-line id that GravaTurnoAluno takes as idLinhaMatricula.
    /// </summary>
    public class AlunoTurnoProfissional
    {
        public int FK_Aluno { get; set; }
        public int Numero_Processo { get; set; }
        public string Nome_Aluno { get; set; }
        public int Numero_Ordem { get; set; }
        public int Numero_Turno { get; set; }
        public int PK_LinhaMatricula { get; set; }
        public int FK_Matricula { get; set; }
    }

    /// <summary>Shifts of the professional courses' classes.</summary>
    public partial class TurmaService
    {
        /// <summary>The class's curricular offers; Turno is how many shifts each is split into.</summary>
        public List<DisciplinaTurmaProfissional> DaListaDisciplinasTurma(int idTurma, double valorTempoLectivo, bool comNaoCurriculares)
        {
            // Calls the new-layout service with false as its second argument and copies each
            // result field by field, keeping the service's order.
            return new InovarServices.EnsinoBasico.TurmaServiceNovoLayout().DaListaDisciplinasTurma(idTurma, false, comNaoCurriculares)
                .Select(d => new DisciplinaTurmaProfissional
                {
                    Pk_Disciplina = d.PK_Disciplina,
                    NomeExtenso = d.Disciplina,
                    NomeAbreviado = d.DisciplinaNomeReduzido,
                    Pk_OfertaCurricular = d.FK_OfertaCurricular,
                    Turno = d.Turno.ToString()
                }).ToList();
        }

        /// <summary>
        /// Lists the students of one curricular offer in the class, each with the shift they are
        /// in.
        /// </summary>
        public List<AlunoTurnoProfissional> DaListaAlunosTurmaTurno(int idTurma, int idOfertaCurricular)
        {
            using (var db = Connections.Open("InovarGlobal"))
            {
                // ToList runs inside the using block, so every row is read before the connection
                // is disposed; a lazy result would be enumerated on a closed connection.
                return InovarServices.EnsinoBasico.Turnos.AlunosDaOferta(db, idOfertaCurricular, idTurma).Select(a => new AlunoTurnoProfissional
                {
                    FK_Aluno = a.PK_Aluno,
                    Numero_Processo = a.Processo,
                    Nome_Aluno = a.Nome,
                    Numero_Ordem = a.NumeroOrdemTurma,
                    Numero_Turno = a.NumeroTurno,
                    PK_LinhaMatricula = a.FK_LinhaMatricula,
                    FK_Matricula = a.FK_Matricula
                }).ToList();
            }
        }

        /// <summary>
        /// Stores the shift number for one enrolment line and offer, passing null as the second
        /// argument to Turnos.Grava.
        /// </summary>
        public void GravaTurnoAluno(int idLinhaMatricula, int idOfertaCurricular, int turno, string userName, string userIp)
        {
            using (var db = Connections.Open("InovarGlobal"))
            {
                InovarServices.EnsinoBasico.Turnos.Grava(db, null, idLinhaMatricula, idOfertaCurricular, turno);
            }
        }
    }
}
