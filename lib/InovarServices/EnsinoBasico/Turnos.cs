/*
 * Assigns the students' enrolment lines of a curricular offer to numbered shifts.
 * DaListaDisciplinasTurma lists a class's offers with their shift counts.
 * DaListaAlunosTurmaEDisciplinaParaTurnos reads, through Turnos.AlunosDaOferta, which shift each
 * line is in. GravaTurnosAlunosTurma writes edited shift numbers back through Turnos.Grava, all in
 * one transaction. A line's shift is stored as LinhaMatricula.FK_OfertaTurno, a link to an
 * OfertaTurno row found by offer and shift number. For that reason ApagarOfertasTurnoRepetidas
 * first repoints lines to the lowest id of each offer and shift, then deletes the other rows. Each
 * public method opens its own connection to "InovarGlobal".
 */
using Dapper;
using InovarDal;
using InovarServices.DALDTOs;
using System.Collections.Generic;
using System.Data;
using System.Linq;

namespace InovarServices.DALDTOs
{
    /// <summary>A student's line in a curricular offer, with the shift they are in.</summary>
    public class DTOAlunoDaTurmaParaTurno
    {
        public int PK_Aluno { get; set; }
        public string Nome { get; set; }
        public int Processo { get; set; }
        public int FK_Matricula { get; set; }
        /// <summary>
        /// The enrolment line that ties the student to the curricular offer; it is the key
        /// Turnos.Grava updates.
        /// </summary>
        public int FK_LinhaMatricula { get; set; }
        /// <summary>
        /// The shift offer the line points to, 0 when it has none as AlunosDaOferta fills it;
        /// GravaTurnosAlunosTurma does not read it, only NumeroTurno.
        /// </summary>
        public int FK_OfertaTurno { get; set; }
        /// <summary>
        /// Shift number to show and to save: AlunosDaOferta gives 0 for a line with no shift, and
        /// Turnos.Grava looks up the offer's OfertaTurno with this number.
        /// </summary>
        public int NumeroTurno { get; set; }
        public int NumeroOrdemTurma { get; set; }

        public DTOAlunoDaTurmaParaTurno()
        {
        }

        /// <summary>
        /// Copies each argument into the property of the same meaning, in order; no value is
        /// checked.
        /// </summary>
        public DTOAlunoDaTurmaParaTurno(int idAluno, string nome, int processo, int idMatricula, int idLinhaMatricula, int idOfertaTurno, int numeroTurno, int numeroOrdemTurma)
        {
            PK_Aluno = idAluno;
            Nome = nome;
            Processo = processo;
            FK_Matricula = idMatricula;
            FK_LinhaMatricula = idLinhaMatricula;
            FK_OfertaTurno = idOfertaTurno;
            NumeroTurno = numeroTurno;
            NumeroOrdemTurma = numeroOrdemTurma;
        }
    }

    /// <summary>
    /// A discipline's curricular offer in a class, as DaListaDisciplinasTurma fills it by the
    /// column aliases of its query.
    /// </summary>
    public class DTODisciplinaTurma
    {
        public int PK_Disciplina { get; set; }
        public string Disciplina { get; set; }
        public string DisciplinaNomeReduzido { get; set; }
        public int FK_OfertaCurricular { get; set; }
        /// <summary>
        /// Holds OfertaCurricular.NumeroTurnos, the count of shifts of the offer, not a shift
        /// number.
        /// </summary>
        public int Turno { get; set; }
    }
}

namespace InovarServices.EnsinoBasico
{
    public partial class TurmaServiceNovoLayout
    {
        /// <summary>The class's curricular offers; Turno is how many shifts each is split into.</summary>
        public List<DTODisciplinaTurma> DaListaDisciplinasTurma(int idTurma, bool comOpcoes, bool comNaoCurriculares)
        {
            using (var db = Connections.Open("InovarGlobal"))
            {
                // One row per curricular offer of the class, sorted by the discipline's full name,
                // so a discipline with two offers shows twice; comOpcoes and comNaoCurriculares do
                // not enter the query.
                return db.Query<DTODisciplinaTurma>(
                    @"SELECT d.Pk_Disciplina AS PK_Disciplina, d.NomeExtenso AS Disciplina, d.NomeReduzido AS DisciplinaNomeReduzido,
                             o.Pk_OfertaCurricular AS FK_OfertaCurricular, o.NumeroTurnos AS Turno
                      FROM OfertaCurricular o JOIN Disciplina d ON d.Pk_Disciplina = o.IdDisciplina
                      WHERE o.IdTurma = @idTurma ORDER BY d.NomeExtenso", new { idTurma }).ToList();
            }
        }

        /// <summary>The students with a line in the curricular offer, and the shift of each.</summary>
        public List<DTOAlunoDaTurmaParaTurno> DaListaAlunosTurmaEDisciplinaParaTurnos(int idOfertaCurricular)
        {
            using (var db = Connections.Open("InovarGlobal"))
            {
                // An idTurma of 0 turns off the class filter, so students of every class with a
                // line in the offer are returned.
                return Turnos.AlunosDaOferta(db, idOfertaCurricular, 0);
            }
        }

        /// <summary>Removes the shift offers that repeat a shift of their curricular offer, moving their students to the one kept.</summary>
        public void ApagarOfertasTurnoRepetidas()
        {
            using (var db = Connections.Open("InovarGlobal"))
            {
                // The update must run before the delete: each line is moved to the lowest
                // OfertaTurno id with its row's offer and shift number, so no line is left
                // pointing at a deleted row. Example: offer 7 has shift 1 as rows 12 and 15; lines
                // on 15 move to 12, then 15 is deleted.
                db.Execute(@"UPDATE LinhaMatricula SET FK_OfertaTurno = (
                                 SELECT min(k.Id) FROM OfertaTurno r JOIN OfertaTurno k ON k.IdOfertaCurricular = r.IdOfertaCurricular AND k.Turno = r.Turno
                                 WHERE r.Id = LinhaMatricula.FK_OfertaTurno)
                             WHERE FK_OfertaTurno IN (SELECT Id FROM OfertaTurno);
                             DELETE FROM OfertaTurno WHERE IdOfertaCurricular > 0 AND Id NOT IN (SELECT min(Id) FROM OfertaTurno GROUP BY IdOfertaCurricular, Turno)");
            }
        }

        /// <summary>Puts each student's line of the curricular offer in the shift given.</summary>
        public void GravaTurnosAlunosTurma(List<DTOAlunoDaTurmaParaTurno> alunos, int idOfertaCurricular, string userName, string userIp)
        {
            using (var db = Connections.Open("InovarGlobal"))
            using (var transaction = db.BeginTransaction())
            {
                // Every line is written inside the same transaction and committed only after the
                // loop; an exception before Commit leaves the transaction uncommitted when it is
                // disposed, so none of the lines change.
                foreach (var aluno in alunos)
                    Turnos.Grava(db, transaction, aluno.FK_LinhaMatricula, idOfertaCurricular, aluno.NumeroTurno);
                transaction.Commit();
            }
        }
    }

    internal static class Turnos
    {
        /// <summary>
        /// The LEFT JOIN keeps lines with no shift, which come back with FK_OfertaTurno and
        /// NumeroTurno 0 through IFNULL; the inner joins drop lines without a matching enrolment or
        /// student; idTurma 0 keeps every class.
        /// </summary>
        internal static List<DTOAlunoDaTurmaParaTurno> AlunosDaOferta(IDbConnection db, int idOfertaCurricular, int idTurma)
        {
            return db.Query<DTOAlunoDaTurmaParaTurno>(
                @"SELECT a.Pk_Aluno AS PK_Aluno, a.Nome, a.Processo, m.Pk_Matricula AS FK_Matricula, l.Pk_LinhaMatricula AS FK_LinhaMatricula,
                         IFNULL(l.FK_OfertaTurno, 0) AS FK_OfertaTurno, IFNULL(t.Turno, 0) AS NumeroTurno, m.NumeroOrdemTurma
                  FROM LinhaMatricula l JOIN Matricula m ON m.Pk_Matricula = l.FK_Matricula JOIN Aluno a ON a.Pk_Aluno = m.FK_Aluno
                  LEFT JOIN OfertaTurno t ON t.Id = l.FK_OfertaTurno
                  WHERE l.FK_OfertaCurricular = @idOfertaCurricular AND (@idTurma = 0 OR m.FK_Turma = @idTurma)",
                new { idOfertaCurricular, idTurma }).ToList();
        }

        /// <summary>The line goes to the curricular offer's shift offer of that number (none when there is no such shift).</summary>
        internal static void Grava(IDbConnection db, IDbTransaction transaction, int idLinhaMatricula, int idOfertaCurricular, int turno)
        {
            // min(Id) picks the lowest row when the same shift number repeats; when no row has
            // that number the subquery gives NULL and the line loses its shift. The
            // FK_OfertaCurricular condition leaves a line of another offer unchanged, with no
            // error.
            db.Execute(@"UPDATE LinhaMatricula SET FK_OfertaTurno = (SELECT min(Id) FROM OfertaTurno WHERE IdOfertaCurricular = @idOfertaCurricular AND Turno = @turno)
                         WHERE Pk_LinhaMatricula = @idLinhaMatricula AND FK_OfertaCurricular = @idOfertaCurricular",
                new { idLinhaMatricula, idOfertaCurricular, turno }, transaction);
        }
    }
}
