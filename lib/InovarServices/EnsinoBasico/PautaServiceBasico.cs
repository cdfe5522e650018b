using Dapper;
using InovarDal;
using InovarDal.IdentOrmModel;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;

namespace InovarServices.EnsinoBasico
{
    /// <summary>Basic-education grade sheets: levels 1 to 5, by term or semester moment.</summary>
    public class PautaServiceBasico
    {
        public const string Transita = "Transita", NaoTransita = "Não Transita";

        public List<DTODisciplinaPauta> DaListaDisciplinasTurma(int idTurma) => Pautas.Disciplinas(idTurma);

        static int Momento(OrganizacaoPeriodo periodo, bool usaSemestres) => periodo == null ? 0 : usaSemestres ? periodo.Id : periodo.PeriodoClassico;

        /// <summary>The students' marks of the moment, each with the outcomes (averbamentos) that may be given.</summary>
        public List<DTOAlunosPauta> DaListaAlunosComAvaliacoes(int idTurma, int anoLetivo, OrganizacaoPeriodo periodo, bool usaSemestres, bool isAcores, List<DTODisciplinaPauta> disciplinas)
        {
            var alunos = Pautas.Alunos(idTurma, Momento(periodo, usaSemestres), anoLetivo);
            foreach (var aluno in alunos)
            {
                var possiveis = new DataTable();
                possiveis.Columns.Add("Transita", typeof(int));
                possiveis.Columns.Add("TransitaDescricao", typeof(string));
                possiveis.Columns.Add("Descricao", typeof(string));
                possiveis.Rows.Add(-1, "--", "--");
                possiveis.Rows.Add(1, "T", Transita);
                possiveis.Rows.Add(0, "NT", NaoTransita);
                aluno.AverbamentosPossiveis = possiveis;
            }
            return alunos;
        }

        public void SaveNotas(List<DTOAlunosPauta> alunos, OrganizacaoPeriodo periodo, bool usaSemestres, string user, string ip)
        {
            Pautas.Grava(alunos, Momento(periodo, usaSemestres), user, ip);
        }

        /// <summary>
        /// The year's outcome: the student is held back with three or more disciplines below level 3,
        /// or with both Português and Matemática below it.
        /// </summary>
        public string CalculoAverbamento(DTOAlunosPauta aluno, int anoLetivo, int idPeriodo, bool isAcores)
        {
            var negativas = aluno.Disciplinas.Where(d => !d.ExcluidaDeAvaliacao && Nivel(d) > 0 && Nivel(d) < 3).Select(d => d.Disciplina?.Nome ?? "").ToList();
            var portuguesEMatematica = negativas.Any(n => n.StartsWith("Português", StringComparison.OrdinalIgnoreCase))
                && negativas.Any(n => n.StartsWith("Matemática", StringComparison.OrdinalIgnoreCase));
            return negativas.Count >= 3 || portuguesEMatematica ? NaoTransita : Transita;
        }

        /// <summary>True when the outcome given is not the one the marks lead to.</summary>
        public bool ValidaAverbamento(DTOAlunosPauta aluno)
        {
            return !string.IsNullOrEmpty(aluno.Averbamento) && aluno.Averbamento != "--"
                && aluno.Averbamento != CalculoAverbamento(aluno, aluno.AnoLetivo, 0, false);
        }

        static int Nivel(DTODisciplinaPautaComAvaliacoes d) => d.NF > 0 ? d.NF : int.TryParse(d.CF, out var cf) ? cf : 0;
    }

    /// <summary>The marks a discipline may take in basic education.</summary>
    public class AvaliacoesHelper
    {
        readonly int idNivel;

        public AvaliacoesHelper(int idNivel, int idTurma)
        {
            this.idNivel = idNivel;
        }

        /// <summary>The levels 1 to 5 (from 1.º ciclo, descriptive marks for students with adapted curricula).</summary>
        public Dictionary<string, string> GetScores(bool nee, bool pief, bool curriculoAlternativo, bool cei, int idAval, int idAno, bool comVazio, int idDisciplina)
        {
            if (cei || curriculoAlternativo || idNivel == (int)NivelEnsino.PrimeiroCiclo)
                return new[] { "Insuficiente", "Suficiente", "Bom", "Muito Bom" }.ToDictionary(n => n, n => n);
            return Enumerable.Range(1, 5).ToDictionary(n => n.ToString(), n => n.ToString());
        }
    }

    public class ExamesService
    {
        /// <summary>
        /// The final level of a discipline with a final exam: 70% of the internal level and 30% of
        /// the exam's, rounded; the internal level alone when there is no exam mark.
        /// </summary>
        public string GetFinalScoreParaEncerramento(string cf, string exame1, string exame2, bool isAcores, int idNivel, bool exameExterno, int anoLetivo,
            bool cei, bool pief, bool nee, bool curriculoAlternativo, bool admitidoExameCasosEspeciais, int idOfertaCurricular, int idAluno)
        {
            if (!int.TryParse(cf, out var nivel)) return cf;
            var exame = int.TryParse(exame2, out var e2) ? e2 : int.TryParse(exame1, out var e1) ? e1 : (int?)null;
            if (!exameExterno || exame == null) return nivel.ToString();
            return ((int)Math.Round(nivel * 0.7 + exame.Value * 0.3, MidpointRounding.AwayFromZero)).ToString();
        }
    }

    public partial class TurmaServiceNovoLayout
    {
        public static bool VerificaNotasBloqueadasTurma(int idTurma, int periodo) => NotasBloqueadas(idTurma, periodo);

        public static bool VerificaNotasBloqueadasTurmaSemestres(int idTurma, int idMomento) => NotasBloqueadas(idTurma, idMomento);

        static bool NotasBloqueadas(int idTurma, int momento)
        {
            using (var db = Connections.Open("InovarGlobal"))
            {
                return db.ExecuteScalar<int>("SELECT count(*) FROM TurmaNotasBloqueadas WHERE IdTurma = @idTurma AND Momento = @momento", new { idTurma, momento }) > 0;
            }
        }

        public int DaPKAnoTurma(int idTurma) => Coluna(idTurma, "FK_Ano");

        public int DaIDNivelEnsinoTurma(int idTurma) => Coluna(idTurma, "FK_NivelEnsino");

        static int Coluna(int idTurma, string coluna)
        {
            using (var db = Connections.Open("InovarGlobal"))
            {
                return db.ExecuteScalar<int?>("SELECT " + coluna + " FROM Turma WHERE Pk_Turma = @idTurma", new { idTurma }) ?? 0;
            }
        }
    }
}
