/*
 * Reads and writes class data in Turma and TempoLectivoTurma. This covers whether a teacher
 * directs a class, the class's lesson times, its three term observations, and copying a school
 * level's yearly lesson times into many classes. Each method opens its own connection, and only
 * the copy runs in a transaction.
 */
using Dapper;
using InovarDal;
using InovarServices.DALDTOs;
using System.Collections.Generic;
using System.Linq;

namespace InovarServices.EnsinoBasico
{
    public partial class TurmaServiceNovoLayout
    {
        /// <summary>True when the teacher directs the class.</summary>
        public bool VerificaDirectorTumaDaTurma(int idTurma, int idProfessor)
        {
            using (var db = Connections.Open("InovarGlobal"))
            {
                // && skips the query for an idProfessor of 0 or less and returns false.
                return idProfessor > 0 && db.ExecuteScalar<int>("SELECT count(*) FROM Turma WHERE Pk_Turma = @idTurma AND FK_DirectorTurma = @idProfessor",
                    new { idTurma, idProfessor }) > 0;
            }
        }

        /// <summary>The lesson times set for the class, in order (all its years when asked for).</summary>
        public List<TempoLectivoDTO> DaTemposLectivosTurma(int idTurma, bool todosOsAnos)
        {
            using (var db = Connections.Open("InovarGlobal"))
            {
                return db.Query<TempoLectivoDTO>(
                    @"SELECT t.IdTempoLectivoTurma AS PK_TempoLectivoTurma, t.IdTurma AS FK_Turma, t.Tempo, t.HoraInicio, t.HoraTermo FROM TempoLectivoTurma t
                      WHERE t.IdTurma = @idTurma AND (@todosOsAnos = 1 OR t.IdAnoLetivo = (SELECT max(IdAnoLetivo) FROM TempoLectivoTurma WHERE IdTurma = @idTurma))
                      ORDER BY t.Tempo", new { idTurma, todosOsAnos }).ToList();
            }
        }

        /// <summary>The class's observations of its three terms.</summary>
        public List<string> DaListaObservacoesTurma(int idTurma)
        {
            using (var db = Connections.Open("InovarGlobal"))
            {
                // A missing class yields the default tuple, whose items are null.
                var obs = db.Query<(string, string, string)>("SELECT ObservacaoP1, ObservacaoP2, ObservacaoP3 FROM Turma WHERE Pk_Turma = @idTurma", new { idTurma }).FirstOrDefault();
                // Nulls become empty strings, so the list always has exactly three entries.
                return new List<string> { obs.Item1 ?? "", obs.Item2 ?? "", obs.Item3 ?? "" };
            }
        }

        public void GravaObservacoesTurma(int idTurma, string observacaoP1, string observacaoP2, string observacaoP3)
        {
            using (var db = Connections.Open("InovarGlobal"))
            {
                // All three observations are overwritten, including with null; a missing Pk_Turma
                // updates nothing.
                db.Execute("UPDATE Turma SET ObservacaoP1 = @observacaoP1, ObservacaoP2 = @observacaoP2, ObservacaoP3 = @observacaoP3 WHERE Pk_Turma = @idTurma",
                    new { idTurma, observacaoP1, observacaoP2, observacaoP3 });
            }
        }

        /// <summary>The classes take the lesson times of their school level in that year.</summary>
        public void GuardaTemposLectivosParaTodasTurmasDaMesmaEscolaNivel(int pkEscolaAgrupamentoNivel, int pkAnoLectivo, string utilizador, List<DTOTurmas> turmas)
        {
            // If any class fails before Commit, the uncommitted transaction is rolled back on
            // dispose and no class changes.
            using (var db = Connections.Open("InovarGlobal"))
            using (var transaction = db.BeginTransaction())
            {
                foreach (var turma in turmas)
                {
                    var parameters = new { pkEscolaAgrupamentoNivel, pkAnoLectivo, turma.PK_Turma };
                    // Deleting first makes a rerun replace that year's times instead of
                    // duplicating them; other years stay.
                    db.Execute("DELETE FROM TempoLectivoTurma WHERE IdTurma = @PK_Turma AND IdAnoLetivo = @pkAnoLectivo", parameters, transaction);
                    // Copies the level's template rows for the year. An empty template leaves the
                    // class with no times for that year.
                    db.Execute(@"INSERT INTO TempoLectivoTurma (IdAnoLetivo, IdTurma, Tempo, HoraInicio, HoraTermo)
                                 SELECT FK_AnoLectivo, @PK_Turma, Tempo, HoraInicio, HoraTermo FROM AnoLectivoTempoLectivo
                                 WHERE FK_AnoLectivo = @pkAnoLectivo AND FK_EscolaAgrupamentoNivelEnsino = @pkEscolaAgrupamentoNivel",
                        parameters, transaction);
                }
                // Commit runs only after every class in the list has been processed.
                transaction.Commit();
            }
        }
    }
}
