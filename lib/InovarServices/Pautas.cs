/*
 * Loads and saves secondary-education grade sheets and works out a student's year outcome. Pautas
 * holds the shared logic. Loading reads a class's curricular offers, then its students with their
 * averbamento and NotaAluno marks for one moment, and adds an empty entry for each unmarked
 * discipline. Saving writes the edited list back in one transaction, updating or inserting one row
 * per student, offer and moment. The term and semester PautaService classes both call into Pautas
 * and differ only in what they pass as the moment, while CalculoAverbamento turns one loaded
 * student into per-discipline and overall outcomes.
 */
using Dapper;
using InovarDal;
using InovarDal.IdentOrmModel;
using InovarServices.CalculoAverbSecundario;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;

namespace InovarServices
{
    /// <summary>A discipline (curricular offer) of a grade sheet.</summary>
    public class DTODisciplinaPauta
    {
        /// <summary>
        /// Filled by Pautas.Disciplinas: ID is the curricular offer, IDMatrizCurricular is the
        /// discipline, and IDGrupo and IDTipo are always 0 there.
        /// </summary>
        public int ID { get; set; }
        public int IDGrupo { get; set; }
        public int IDTipo { get; set; }
        public string Nome { get; set; }
        public int IDMatrizCurricular { get; set; }

        public DTODisciplinaPauta()
        {
        }

        public DTODisciplinaPauta(int id, int idGrupo, int idTipo, string nome, int idMatrizCurricular)
        {
            ID = id;
            IDGrupo = idGrupo;
            IDTipo = idTipo;
            Nome = nome;
            IDMatrizCurricular = idMatrizCurricular;
        }
    }

    /// <summary>A student's marks in a discipline in one assessment moment.</summary>
    public class DTODisciplinaPautaComAvaliacoes
    {
        public DTODisciplinaPauta Disciplina { get; set; }
        public int FJ { get; set; }
        public int FI { get; set; }
        public string CF { get; set; }
        public int CIF { get; set; }
        public int EX { get; set; }
        public int NF { get; set; }
        public string AV { get; set; }
        public int IDAval { get; set; }
        public int IDSituacao { get; set; }
        public bool ExameExterno { get; set; }
        /// <summary>
        /// Id of the NotaAluno row the marks came from; 0 for a discipline that has no mark yet in
        /// the moment.
        /// </summary>
        public int IdLMN { get; set; }
        public bool ExcluidaDeAvaliacao { get; set; }
        /// <summary>
        /// "--" means no value. Pautas.Alunos keeps it when there is no earlier moment or no exam
        /// mark, and CalculoAverbamento's int.TryParse reads it as no exam. Pautas.Alunos does not
        /// fill CFMomentoAnterior2.
        /// </summary>
        public string CFMomentoAnterior1 { get; set; } = "--";
        public string CFMomentoAnterior2 { get; set; } = "--";
        public string NotaExame1 { get; set; } = "--";
        public string NotaExame2 { get; set; } = "--";
        /// <summary>
        /// Pautas.Grava skips rows with this set, so their stored marks are not overwritten from
        /// the sheet.
        /// </summary>
        public bool NotaBloqueada { get; set; }
        /// <summary>
        /// Pautas.Grava does not read this flag; it writes every row that is not blocked.
        /// </summary>
        public bool IsDirty { get; set; }

        public DTODisciplinaPautaComAvaliacoes()
        {
        }

        /// <summary>
        /// Covers only the mark columns; Pautas.Alunos sets the exam, lock, exclusion and
        /// earlier-moment fields in an object initializer after this call.
        /// </summary>
        public DTODisciplinaPautaComAvaliacoes(DTODisciplinaPauta disciplina, int fj, int fi, string cf, int cif, int ex, int nf, string av, int idAval,
            int idSituacao, bool exameExterno, int idLmn)
        {
            Disciplina = disciplina;
            FJ = fj;
            FI = fi;
            CF = cf;
            CIF = cif;
            EX = ex;
            NF = nf;
            AV = av;
            IDAval = idAval;
            IDSituacao = idSituacao;
            ExameExterno = exameExterno;
            IdLMN = idLmn;
        }
    }

    /// <summary>A student of a grade sheet with their marks.</summary>
    public class DTOAlunosPauta
    {
        public int AnoLetivo { get; set; }
        public int IDAluno { get; set; }
        public int IDMatricula { get; set; }
        public int IDNivel { get; set; }
        public int IDTurma { get; set; }
        public int IDAno { get; set; }
        public int Numero { get; set; }
        public int NumOrdem { get; set; }
        public string Nome { get; set; }
        /// <summary>
        /// Holds the enrolment's retention count, cast to text by the query.
        /// </summary>
        public string ReprovacoesNoAnoEscolar { get; set; }
        public string Averbamento { get; set; }
        /// <summary>
        /// 0 when the student has no averbamento for the moment; Averbamento is then null and
        /// Pautas.Grava writes none.
        /// </summary>
        public int IDAverbamento { get; set; }
        public bool AverbamentoComSituacaoIncorreta { get; set; }
        public bool AverbamentoBloqueado { get; set; }
        public bool CEI { get; set; }
        public bool NEE { get; set; }
        public bool PIEF { get; set; }
        public bool UNECA { get; set; }
        public bool CurriculoAlternativo { get; set; }
        public bool AdmitidoExameCasosEspeciais { get; set; }
        public bool Transita { get; set; }
        public bool MostraNotas { get; set; } = true;
        public List<DTODisciplinaPautaComAvaliacoes> Disciplinas { get; set; } = new List<DTODisciplinaPautaComAvaliacoes>();
        public DataTable AverbamentosPossiveis { get; set; }
    }

    /// <summary>
    /// Grade sheets kept in NotaAluno: a mark per enrolment, curricular offer and moment (a
    /// classic term's number, or a semester's period id).
    /// </summary>
    internal static class Pautas
    {
        /// <summary>
        /// Row shape of the NotaAluno query in Alunos, which turns each row into a
        /// DTODisciplinaPautaComAvaliacoes.
        /// </summary>
        class NotaLinha
        {
            public int Id { get; set; }
            public int IdOfertaCurricular { get; set; }
            public int FJ { get; set; }
            public int FI { get; set; }
            public string CF { get; set; }
            public int CIF { get; set; }
            public int EX { get; set; }
            public int NF { get; set; }
            public string AV { get; set; }
            public int IdAval { get; set; }
            public int IdSituacao { get; set; }
            public bool ExameExterno { get; set; }
            public bool ExcluidaDeAvaliacao { get; set; }
            public string NotaExame1 { get; set; }
            public string NotaExame2 { get; set; }
            public bool NotaBloqueada { get; set; }
            public string CFMomentoAnterior1 { get; set; }
        }

        /// <summary>
        /// IDGrupo and IDTipo are fixed at 0, and offers come sorted by the discipline's full name.
        /// </summary>
        internal static List<DTODisciplinaPauta> Disciplinas(int idTurma)
        {
            using (var db = Connections.Open("InovarGlobal"))
            {
                return db.Query<DTODisciplinaPauta>(
                    @"SELECT o.Pk_OfertaCurricular AS ID, 0 AS IDGrupo, 0 AS IDTipo, d.NomeExtenso AS Nome, d.Pk_Disciplina AS IDMatrizCurricular
                      FROM OfertaCurricular o JOIN Disciplina d ON d.Pk_Disciplina = o.IdDisciplina WHERE o.IdTurma = @idTurma ORDER BY d.NomeExtenso",
                    new { idTurma }).ToList();
            }
        }

        /// <summary>
        /// anoLetivo does not enter either query; AnoLetivo comes from the class row. Cancelled
        /// enrolments are not filtered out here, unlike the letters list.
        /// </summary>
        internal static List<DTOAlunosPauta> Alunos(int idTurma, int momento, int anoLetivo)
        {
            // Read first, on its own connection, so that each mark row can be matched to its
            // offer.
            var disciplinas = Disciplinas(idTurma);
            using (var db = Connections.Open("InovarGlobal"))
            {
                // The LEFT JOIN on MatriculaAverbamento for this moment keeps students who have
                // none; for them IFNULL sets IDAverbamento and AverbamentoBloqueado to 0.
                var alunos = db.Query<DTOAlunosPauta>(
                    @"SELECT t.AnoLectivo AS AnoLetivo, a.Pk_Aluno AS IDAluno, m.Pk_Matricula AS IDMatricula, t.FK_NivelEnsino AS IDNivel, t.Pk_Turma AS IDTurma,
                             t.FK_Ano AS IDAno, a.Processo AS Numero, m.NumeroOrdemTurma AS NumOrdem, a.Nome, CAST(m.Retencoes AS TEXT) AS ReprovacoesNoAnoEscolar,
                             m.NEE, m.CEI, m.PIEF, m.CurriculoAlternativo, av.Descricao AS Averbamento, IFNULL(av.IdAverbamento, 0) AS IDAverbamento,
                             IFNULL(av.Bloqueado, 0) AS AverbamentoBloqueado
                      FROM Matricula m JOIN Aluno a ON a.Pk_Aluno = m.FK_Aluno JOIN Turma t ON t.Pk_Turma = m.FK_Turma
                      LEFT JOIN MatriculaAverbamento av ON av.IdMatricula = m.Pk_Matricula AND av.Momento = @momento
                      WHERE m.FK_Turma = @idTurma", new { idTurma, momento }).ToList();
                // Runs one marks query per student.
                foreach (var aluno in alunos)
                {
                    // CFMomentoAnterior1 is the CF of the nearest earlier moment for the same
                    // offer: with marks at moments 1 and 2, moment 3 shows moment 2's CF, and with
                    // none it is "--". The Where drops marks whose offer is not one of the
                    // class's, and the unmarked disciplines added next come after the marked ones.
                    aluno.Disciplinas = db.Query<NotaLinha>(
                        @"SELECT n.Id, n.IdOfertaCurricular, n.FJ, n.FI, n.CF, n.CIF, n.EX, n.NF, n.AV, n.IdAval, n.IdSituacao, n.ExameExterno,
                                 n.ExcluidaDeAvaliacao, IFNULL(n.NotaExame1, '--') AS NotaExame1, IFNULL(n.NotaExame2, '--') AS NotaExame2, n.NotaBloqueada,
                                 IFNULL((SELECT p.CF FROM NotaAluno p WHERE p.IdMatricula = n.IdMatricula AND p.IdOfertaCurricular = n.IdOfertaCurricular
                                         AND p.Momento < n.Momento ORDER BY p.Momento DESC LIMIT 1), '--') AS CFMomentoAnterior1
                          FROM NotaAluno n WHERE n.IdMatricula = @IDMatricula AND n.Momento = @momento", new { aluno.IDMatricula, momento })
                        .Select(n => new DTODisciplinaPautaComAvaliacoes(disciplinas.FirstOrDefault(d => d.ID == n.IdOfertaCurricular), n.FJ, n.FI, n.CF, n.CIF, n.EX,
                            n.NF, n.AV, n.IdAval, n.IdSituacao, n.ExameExterno, n.Id)
                        {
                            ExcluidaDeAvaliacao = n.ExcluidaDeAvaliacao, NotaExame1 = n.NotaExame1, NotaExame2 = n.NotaExame2,
                            NotaBloqueada = n.NotaBloqueada, CFMomentoAnterior1 = n.CFMomentoAnterior1
                        })
                        .Where(n => n.Disciplina != null).ToList();
                    // A subject with no mark yet in the moment is there all the same, without marks.
                    aluno.Disciplinas.AddRange(disciplinas.Where(d => !aluno.Disciplinas.Any(n => n.Disciplina.ID == d.ID))
                        .Select(d => new DTODisciplinaPautaComAvaliacoes { Disciplina = d }));
                }
                return alunos;
            }
        }

        /// <summary>Writes each student's marks of the moment (and the averbamento when there is one).</summary>
        internal static void Grava(List<DTOAlunosPauta> alunos, int momento, string user, string ip)
        {
            // Built once and written into Utilizador on every inserted or updated row.
            var utilizador = EnsinoBasico.UtilService.BuildBySubSonic(user, ip, 250);
            // All students' marks and averbamentos share one transaction, so an exception before
            // Commit leaves none of them written.
            using (var db = Connections.Open("InovarGlobal"))
            using (var transaction = db.BeginTransaction())
            {
                foreach (var aluno in alunos)
                {
                    foreach (var n in aluno.Disciplinas.Where(n => !n.NotaBloqueada))
                    {
                        // DynamicParameters over the DTO exposes its properties (CF, IDAval,
                        // IDSituacao…) under their own names, and the added values supply the keys
                        // the SQL needs.
                        var parametros = new DynamicParameters(n);
                        parametros.AddDynamicParams(new { aluno.IDMatricula, IdOfertaCurricular = n.Disciplina.ID, momento, utilizador });
                        // Looking up the row by enrolment, offer and moment decides between
                        // updating that row and inserting a new one.
                        var id = db.ExecuteScalar<int?>("SELECT Id FROM NotaAluno WHERE IdMatricula = @IDMatricula AND IdOfertaCurricular = @IdOfertaCurricular AND Momento = @momento",
                            parametros, transaction);
                        // Added even when null, because only the UPDATE uses @Id.
                        parametros.Add("Id", id);
                        db.Execute(id == null
                            ? @"INSERT INTO NotaAluno (IdMatricula, IdOfertaCurricular, Momento, CF, FI, FJ, EX, NotaExame1, NotaExame2, NF, AV, IdAval, IdSituacao,
                                ExameExterno, CIF, ExcluidaDeAvaliacao, Utilizador) VALUES (@IDMatricula, @IdOfertaCurricular, @momento, @CF, @FI, @FJ, @EX,
                                @NotaExame1, @NotaExame2, @NF, @AV, @IDAval, @IDSituacao, @ExameExterno, @CIF, @ExcluidaDeAvaliacao, @utilizador)"
                            : @"UPDATE NotaAluno SET CF = @CF, FI = @FI, FJ = @FJ, EX = @EX, NotaExame1 = @NotaExame1, NotaExame2 = @NotaExame2, NF = @NF, AV = @AV,
                                IdAval = @IDAval, IdSituacao = @IDSituacao, ExameExterno = @ExameExterno, CIF = @CIF, ExcluidaDeAvaliacao = @ExcluidaDeAvaliacao,
                                Utilizador = @utilizador WHERE Id = @Id", parametros, transaction);
                    }
                    // The stored averbamento is replaced by a delete followed by an insert. An
                    // empty or blocked Averbamento leaves the stored row as it is, so clearing the
                    // text does not remove it.
                    if (!string.IsNullOrEmpty(aluno.Averbamento) && !aluno.AverbamentoBloqueado)
                    {
                        db.Execute(@"DELETE FROM MatriculaAverbamento WHERE IdMatricula = @IDMatricula AND Momento = @momento;
                                     INSERT INTO MatriculaAverbamento (IdMatricula, Momento, IdAverbamento, Descricao) VALUES (@IDMatricula, @momento, @IDAverbamento, @Averbamento)",
                            new { aluno.IDMatricula, momento, aluno.IDAverbamento, aluno.Averbamento }, transaction);
                    }
                }
                // Nothing is committed until every student has been written.
                transaction.Commit();
            }
        }
    }
}

namespace InovarServices.CalculoAverbSecundario
{
    /// <summary>
    /// CalculoAverbamento produces only Transita, NãoTransita, Conclui, NãoConclui and
    /// AguardaExames, never Nenhum or SitPendente.
    /// </summary>
    public enum Averbamentos
    {
        Nenhum = 0,
        Transita = 1,
        NãoTransita = 2,
        Conclui = 3,
        NãoConclui = 4,
        SitPendente = 5,
        AguardaExames = 6
    }

    public class DTODisciplinaAverbamento
    {
        public DTODisciplinaPauta Disciplina { get; set; }
        public Averbamentos Averbamento { get; set; }
        public int CIF { get; set; }
        /// <summary>
        /// Empty while the exam is awaited; otherwise the final mark as text.
        /// </summary>
        public string NotaFinal { get; set; }
    }

    public class DTOResultadoAverbamentos
    {
        public Averbamentos AverbamentoFinal { get; set; }
        public List<DTODisciplinaAverbamento> ListaDisciplinas { get; set; } = new List<DTODisciplinaAverbamento>();
    }

    public static class AvaliacaoSecundario
    {
        /// <summary>The disciplines (curricular matrices) that are assessed.</summary>
        public static HashSet<int> GetIdsMatrizesComAvaliacaoDefinida(List<int> idsMatrizes)
        {
            using (var db = Connections.Open("InovarGlobal"))
            {
                // Only disciplines with SemAvaliacao = 0 come back; ids without assessment or with
                // no row are absent from the set.
                return new HashSet<int>(db.Query<int>("SELECT Pk_Disciplina FROM Disciplina WHERE Pk_Disciplina IN @idsMatrizes AND SemAvaliacao = 0", new { idsMatrizes }));
            }
        }
    }
}

namespace InovarServices.MenuPauta
{
    /// <summary>Secondary-education grade sheets by classic term (marks 0 to 20).</summary>
    public class PautaService
    {
        /// <summary>
        /// The term number is passed straight through as the NotaAluno moment.
        /// </summary>
        public List<DTODisciplinaPauta> DaListaDisciplinasTurma(int idTurma) => Pautas.Disciplinas(idTurma);

        public List<DTOAlunosPauta> DaListaAlunosComAvaliacoes(int idTurma, int periodo, int anoLetivo) => Pautas.Alunos(idTurma, periodo, anoLetivo);

        public void SaveAlteracoesNotas(List<DTOAlunosPauta> alunos, int periodo, string user, string ip) => Pautas.Grava(alunos, periodo, user, ip);

        /// <summary>
        /// A discipline's final mark is its internal mark (CIF, else the term's CF), weighed 75/25
        /// with the exam when the discipline has an external exam; it is approved from 10 on, and
        /// waits for the exam while that has no mark. The student does not go on with more than
        /// two disciplines not approved; in the last year (12.º) the outcome is "concludes".
        /// </summary>
        public DTOResultadoAverbamentos CalculoAverbamento(DTOAlunosPauta aluno)
        {
            // The class's year decides between the conclude outcomes and the go-on outcomes, for
            // every discipline and for the total.
            var ultimoAno = new EnsinoBasico.TurmaServiceNovoLayout().DaPKAnoTurma(aluno.IDTurma) == 12;
            var resultado = new DTOResultadoAverbamentos();
            // Excluded disciplines get no entry and never count against the student.
            foreach (var d in aluno.Disciplinas.Where(d => !d.ExcluidaDeAvaliacao))
            {
                // A CIF of 0 counts as no internal mark, so the term's CF is used: CIF 0 with CF
                // "14" gives 14, and CF "--" gives 0.
                var cif = d.CIF > 0 ? d.CIF : (int.TryParse(d.CF, out var cf) ? cf : 0);
                // "--" or any other non-number means there is no exam mark.
                var exame = int.TryParse(d.NotaExame1, out var ex) ? ex : (int?)null;
                var averbamento = new DTODisciplinaAverbamento { Disciplina = d.Disciplina, CIF = cif };
                if (d.ExameExterno && exame == null)
                {
                    averbamento.Averbamento = Averbamentos.AguardaExames;
                    averbamento.NotaFinal = "";
                }
                else
                {
                    // Rounds half away from zero. An internal mark of 9 and an exam of 11 give
                    // 6.75 + 2.75 = 9.5, which rounds to 10 and is approved. An internal 12 and an
                    // exam of 5 give 10.25, which rounds to 10.
                    var final = d.ExameExterno ? (int)Math.Round(cif * 0.75 + exame.Value * 0.25, MidpointRounding.AwayFromZero) : cif;
                    averbamento.NotaFinal = final.ToString();
                    averbamento.Averbamento = final >= 10
                        ? (ultimoAno ? Averbamentos.Conclui : Averbamentos.Transita)
                        : (ultimoAno ? Averbamentos.NãoConclui : Averbamentos.NãoTransita);
                }
                resultado.ListaDisciplinas.Add(averbamento);
            }
            // Only failed disciplines are counted; those awaiting an exam are not.
            var negativas = resultado.ListaDisciplinas.Count(d => d.Averbamento == Averbamentos.NãoTransita || d.Averbamento == Averbamentos.NãoConclui);
            // A discipline awaiting its exam decides the whole outcome before failures are
            // counted. Otherwise three failures stop the student and two do not.
            resultado.AverbamentoFinal = resultado.ListaDisciplinas.Any(d => d.Averbamento == Averbamentos.AguardaExames) ? Averbamentos.AguardaExames
                : negativas > 2 ? (ultimoAno ? Averbamentos.NãoConclui : Averbamentos.NãoTransita)
                : (ultimoAno ? Averbamentos.Conclui : Averbamentos.Transita);
            return resultado;
        }
    }
}

namespace InovarServices.Semestres.MenuPauta
{
    /// <summary>Secondary-education grade sheets by semester moment.</summary>
    public class PautaService
    {
        public List<DTODisciplinaPauta> DaListaDisciplinasTurma(int idTurma) => Pautas.Disciplinas(idTurma);

        /// <summary>
        /// A null moment loads with moment 0. Otherwise the period's Id is the NotaAluno moment, so
        /// "earlier moment" means a smaller period id.
        /// </summary>
        public List<DTOAlunosPauta> DaListaAlunosComAvaliacoes(int idTurma, OrganizacaoPeriodo momento, int anoLetivo) => Pautas.Alunos(idTurma, momento?.Id ?? 0, anoLetivo);

        public void SaveAlteracoesNotas(List<DTOAlunosPauta> alunos, OrganizacaoPeriodo momento, string user, string ip) => Pautas.Grava(alunos, momento.Id, user, ip);
    }
}
