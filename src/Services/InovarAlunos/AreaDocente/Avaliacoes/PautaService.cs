/*
 * Builds the class grade sheet (pauta) for a teacher, saves edited marks and recalculates a
 * student's transition decision (averbamento). It supports three paths: secondary by semesters,
 * secondary by classic periods, and basic school. GetPauta loads students and subjects from the
 * matching InovarServices service, sorts the students, then builds one PautaDisciplina per class
 * subject for each student. SaveNotas and CalcularAverbamento take the client model, convert it
 * back to DTOs with the private From/To mappers, and hand it to the same back-end services. The
 * mappers are symmetric, except that zero numeric marks travel to the client as "--" strings and
 * are parsed back with ToInt(0).
 */
using galnevex.API.Models.Avaliacoes;
using galnevex.Services.Extensions;
using InovarDal.DALENSINOBASICO;
using InovarDal.IdentOrmModel;
using InovarMais.Core.Extensions.Collections;
using InovarMais.Core.Extensions.Data;
using InovarServices;
using InovarServices.CalculoAverbSecundario;
using InovarServices.EnsinoBasico;
using InovarServices.GLOBAL_;
using InovarServices.MenuPauta;
using InovarServices.Semestres;
using InovarServices.Semestres.MenuPauta;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using UtilService = InovarServices.GLOBAL_.UtilService;

namespace galnevex.API.Services.InovarAlunos.AreaDocente.Avaliacoes
{
    public class PautaService
    {
        /// <summary>
        /// Returns one PautaDinamica with a row per student, a column per class subject, the lock
        /// state of the marks and the list of allowed transition labels. Semester and basic paths
        /// read the active evaluation moment from MomentosDeAvaliacaoHelper. The classic secondary
        /// path and the lock check use the periodo argument instead.
        /// </summary>
        public static galnevex.Services.Responses.Result<PautaDinamica> GetPauta(
            bool isSecundario, int idProf, int idTurma, int periodo, int anoLetivo, bool usaSemestres)
        {
            // Any zero id or period stops the call with an error result before any service is
            // called.
            if (idProf == 0 || idTurma == 0 || periodo == 0 || anoLetivo == 0)
            {
                return galnevex.Services.Responses.Result<PautaDinamica>.FromError("");
            }
            List<DTODisciplinaPauta> discipScores = new List<DTODisciplinaPauta>();
            List<DTOAlunosPauta> alsWithAvals = new List<DTOAlunosPauta>();
            // This set stays empty on the basic path and when the class has no subjects. An empty
            // set later means "use each subject's own exclusion flag".
            HashSet<int> idsMatrizesComAvaliacao = new HashSet<int>();
            var periodoHelper = new MomentosDeAvaliacaoHelper(idTurma);
            OrganizacaoPeriodo periodoActivo = periodoHelper.GetMomentoAtivo();

            if (isSecundario)
            {
                if (usaSemestres)
                {
                    alsWithAvals = new InovarServices.Semestres.MenuPauta.PautaService().DaListaAlunosComAvaliacoes(idTurma, periodoActivo, anoLetivo);
                    discipScores = new InovarServices.Semestres.MenuPauta.PautaService().DaListaDisciplinasTurma(idTurma);
                }
                else
                {
                    alsWithAvals = new InovarServices.MenuPauta.PautaService().DaListaAlunosComAvaliacoes(idTurma, periodo, anoLetivo);
                    discipScores = new InovarServices.MenuPauta.PautaService().DaListaDisciplinasTurma(idTurma);
                }
                if (discipScores.Count > 0)
                {
                    // Each curricular matrix id is sent once. The result holds those matrices that
                    // have an evaluation defined, and later decides which subjects are excluded
                    // from evaluation.
                    idsMatrizesComAvaliacao = AvaliacaoSecundario.GetIdsMatrizesComAvaliacaoDefinida(discipScores.Select(x => x.IDMatrizCurricular).Distinct().ToList());
                }
            }
            else
            {
                var escolaService = new EscolaService();
                // Basic students are loaded with the subject list already fetched, so discipScores
                // must be filled before this call.
                bool isAcores = escolaService.VerificaEscolaAcores(1);
                var ps = new PautaServiceBasico();
                discipScores = ps.DaListaDisciplinasTurma(idTurma);
                alsWithAvals = ps.DaListaAlunosComAvaliacoes(idTurma, anoLetivo, periodoActivo, usaSemestres, isAcores, discipScores);
            }

            // The configuration row is read with school key 1. Its two flags choose how students
            // are ordered on the sheet.
            Configuracao conf = new Configuracao(Configuracao.Columns.Fk_Escola, 1);

            // The list is sorted in place through ref before the row models are built. The order
            // of result.Alunos is therefore the order chosen here.
            UtilService.SetStudentsSorted(ref alsWithAvals
                , x => x.Nome
                , x => x.NumOrdem
                , x => x.Numero
                , conf.OrdenarPautasAlfabeticamente
                , conf.NumeroNaPautaProcesso
                );

            PautaDinamica result = new PautaDinamica();

            result.IdProfessor = idProf;
            // The lock check uses the raw periodo argument on both paths, not periodoActivo.
            if (usaSemestres)
            {
                result.NotasBloqueadas = TurmaServiceNovoLayout.VerificaNotasBloqueadasTurmaSemestres(idTurma, periodo);
            }
            else
            {
                result.NotasBloqueadas = TurmaServiceNovoLayout.VerificaNotasBloqueadasTurma(idTurma, periodo);
            }

            // The year and the helper depend only on the class, so they are resolved once and
            // reused for every student and subject.
            var idAno = (new TurmaServiceNovoLayout()).DaPKAnoTurma(idTurma);

            var avHelper = new AvaliacoesHelper(new TurmaServiceNovoLayout().DaIDNivelEnsinoTurma(idTurma), idTurma);

            var models = new List<PautaAlunoAvaliacao>();
            foreach (var als in alsWithAvals)
            {
                var alModel = AlunoToModel(als);
                var scoreModels = new List<PautaDisciplina>();
                foreach (var discip in discipScores)
                {
                    var scModel = new PautaDisciplina();
                    // A student's subject is matched to the class subject by offer id and group
                    // only. If there is no match, the cell keeps just the identity fields set
                    // below and no marks.
                    var discpScore = als.Disciplinas.Find(x => x.Disciplina.ID == discip.ID && x.Disciplina.IDGrupo == discip.IDGrupo);

                    scModel.IdOfertaCurricular = discip.ID;
                    scModel.IdAluno = als.IDAluno;
                    scModel.NomeDisciplina = discip.Nome;
                    scModel.IdMatrizCurricular = discip.IDMatrizCurricular;
                    scModel.IdGrupo = discip.IDGrupo;
                    scModel.IdTipo = discip.IDTipo;

                    if (discpScore != null)
                    {
                        // Secondary example: with the set {5, 7}, a subject on matrix 9 is marked
                        // excluded and one on matrix 5 is not. With an empty set, the flag stored
                        // on the student's subject is used as it is.
                        if (isSecundario && idsMatrizesComAvaliacao.Any())
                        {
                            scModel.ExcluidaAvaliacao = !idsMatrizesComAvaliacao.Contains(discpScore.Disciplina.IDMatrizCurricular);
                        }
                        else
                        {
                            scModel.ExcluidaAvaliacao = discpScore.ExcluidaDeAvaliacao;
                        }

                        scModel.IdSituacao = discpScore.IDSituacao;
                        scModel.CF = discpScore.CF;
                        // Zero exam, CIF and absence values become the "--" placeholder, so 0 and
                        // 14 are shown as "--" and "14". DiscFromModel reads them back through
                        // ToInt(0).
                        scModel.EX = discpScore.EX == 0 ? "--" : discpScore.EX.ToString();

                        scModel.NotaExame1 = discpScore.NotaExame1;
                        scModel.NotaExame2 = discpScore.NotaExame2;

                        scModel.NF = discpScore.NF;
                        scModel.CFMomentoAnterior1 = discpScore.CFMomentoAnterior1;
                        scModel.CFMomentoAnterior2 = discpScore.CFMomentoAnterior2;
                        scModel.AV = discpScore.AV;
                        scModel.IdAval = discpScore.IDAval;
                        scModel.CIF = discpScore.CIF == 0 ? "--" : discpScore.CIF.ToString();
                        scModel.FI = discpScore.FI == 0 ? "--" : discpScore.FI.ToString();
                        scModel.FJ = discpScore.FJ == 0 ? "--" : discpScore.FJ.ToString();
                        scModel.ExameExterno = discpScore.ExameExterno;
                        scModel.IdLinhaMatriculaNota = discpScore.IdLMN;
                        scModel.NotaBloqueada = discpScore.NotaBloqueada;

                        if (isSecundario == false)
                        {

                            // The dictionary is created inside the subject loop, so it starts
                            // empty for every cell.
                            Dictionary<Tuple<int, int>, List<string>> cache = new Dictionary<Tuple<int, int>, List<string>>();
                            var cacheKey = Tuple.Create(alModel.IdAluno, discpScore.Disciplina.IDMatrizCurricular);

                            if (scModel.NotasPossiveis.Any() && cache.Any() && cache.ContainsKey(cacheKey))
                            {
                                // A continue here skips scoreModels.Add, so this
                                // subject would be missing from the student's row.
                                continue;
                            }

                            // Only basic-school cells ask for the list of allowed marks. The
                            // student's special-regime flags, the evaluation id, the school year
                            // and the subject id select the list.
                            var scoresSimplePossibleCount = avHelper.GetScores(
                                alModel.NEE,
                                alModel.PIEF,
                                alModel.CurriculoAlternativo,
                                alModel.CEI,
                                discpScore.IDAval,
                                idAno,
                                false,
                                discpScore.Disciplina.ID);

                            if (scoresSimplePossibleCount == null || !scoresSimplePossibleCount.Any())
                            {
                                // If no allowed marks come back for a basic-school subject, the
                                // subject is still added, with an empty list, so the student's row
                                // keeps one entry per subject.
                            }
                            else
                            {
                                if (!scModel.NotasPossiveis.Any() && !cache.Any())
                                {
                                    // NotasPossiveis receives the Key of each distinct entry that
                                    // GetScores returns.
                                    cache.Add(cacheKey, scoresSimplePossibleCount.Distinct().Select(x => x.Key).ToList());
                                    scModel.NotasPossiveis = cache[cacheKey];
                                }

                            }
                        }
                    }
                    // Every class subject is added for each student, whether or not a mark was
                    // found, unless the continue above is taken.
                    scoreModels.Add(scModel);
                }
                alModel.Avaliacoes = scoreModels;

                // Basic students carry their own possible transition outcomes as a DataTable.
                // Secondary students use the fixed list built after the loop.
                if (!isSecundario && als.AverbamentosPossiveis != null)
                {
                    Dictionary<string, string> averbs = new Dictionary<string, string>();
                    foreach (DataRow r in als.AverbamentosPossiveis.Rows)
                    {
                        // A row whose Transita value is -1 has its Descricao overwritten with "--"
                        // in the DataTable itself before it is copied.
                        if (r.Try("Transita", 0) == -1)
                        {
                            r["Descricao"] = "--";
                        }
                        // Dictionary.Add throws if two rows share the same TransitaDescricao, so
                        // that column must be unique per student.
                        averbs.Add(
                            r.Try("TransitaDescricao"),
                            r.Try("Descricao"));
                    }
                    alModel.AverbamentosBasico = averbs;
                }
                models.Add(alModel);
            }

            result.Alunos = models;

            if (isSecundario)
            {
                // These labels are shared by all secondary students and keyed by the Averbamentos
                // enum value. Key 0 gives the "--" entry for no decision.
                var averbs = new Dictionary<int, string>
                {
                    {0, "--"},
                    {(int) Averbamentos.Transita, "T - Transita"},
                    {(int) Averbamentos.NãoTransita, "NT - Não Transita"},
                    {(int) Averbamentos.Conclui, "C - Conclui"},
                    {(int) Averbamentos.NãoConclui, "NC - Não Conclui"},
                    {(int) Averbamentos.SitPendente, "SP - Situação Pendente"}
                };
                result.AverbamentosSecundario = averbs;
            }

            return galnevex.Services.Responses.Result<PautaDinamica>.FromOk(result);
        }

        /// <summary>
        /// Converts the client rows back to DTOs and persists them through the service that matches
        /// the school level and period model. Any exception is turned into an error result that
        /// carries its message, so callers never see it thrown.
        /// </summary>
        public static galnevex.Services.Responses.Result SaveNotas(NotasToSave model, string user, string ip)
        {
            try
            {
                // The active moment comes from the class in the model, not from a period sent by
                // the client.
                OrganizacaoPeriodo periodoActivo = new MomentosDeAvaliacaoHelper(model.IdTurma).GetMomentoAtivo();
                var lstAlunosPauta = AlsFromModel(model.Notas);
                if (model.IsSecundario)
                {
                    if (model.UsaSemestres)
                    {
                        new InovarServices.Semestres.MenuPauta.PautaService()
                            .SaveAlteracoesNotas(lstAlunosPauta, periodoActivo, user, ip);
                    }
                    else
                    {
                        new InovarServices.MenuPauta.PautaService()
                            .SaveAlteracoesNotas(lstAlunosPauta, periodoActivo.PeriodoClassico, user, ip);
                    }
                }
                else
                {
                    new PautaServiceBasico().SaveNotas(lstAlunosPauta, periodoActivo, model.UsaSemestres, user, ip);
                }
                return galnevex.Services.Responses.Result.FromOk();
            }
            catch (Exception ex)
            {
                return galnevex.Services.Responses.Result.FromError(ex.Message);
            }
        }

        /// <summary>
        /// Recalculates the transition decision of a single student row and returns that same row,
        /// changed. For basic school, IdDisciplina selects the subject whose final mark is
        /// recomputed first.
        /// </summary>
        public static PautaAlunoAvaliacao CalcularAverbamento(NotaParaAverbamento model)
        {
            if (model.IsSecundario)
            {
                return CalculaAvSecundario(model.Aluno);
            }
            else
            {
                return CalculaAvBasico(model.Aluno, model.IdDisciplina, model.IdPeriodo);
            }
        }

        /// <summary>
        /// The decision is computed once for the whole student. The per-subject results are then
        /// copied back only into subjects whose curricular matrix has an evaluation defined. Other
        /// subjects keep the values they came with.
        /// </summary>
        private static PautaAlunoAvaliacao CalculaAvSecundario(PautaAlunoAvaliacao aluno)
        {
            var alDto = AlunoFromModel(aluno);

            DTOResultadoAverbamentos res =
                new InovarServices.MenuPauta.PautaService().CalculoAverbamento(alDto);

            // The overall outcome is stored as the enum's integer, the same key used by
            // AverbamentosSecundario in GetPauta.
            aluno.IdAverbamento = (int)res.AverbamentoFinal;

            var discsComAvDefinida = AvaliacaoSecundario.GetIdsMatrizesComAvaliacaoDefinida(aluno.Avaliacoes.Select(x => x.IdMatrizCurricular).Distinct().ToList());

            foreach (var discip in aluno.Avaliacoes)
            {
                if (discsComAvDefinida.Contains(discip.IdMatrizCurricular))
                {
                    // The result subject is matched by offer id, group and type. If nothing
                    // matches, the subject is left unchanged.
                    var discavl = res.ListaDisciplinas.Find(x => x.Disciplina.ID == discip.IdOfertaCurricular
                        && x.Disciplina.IDGrupo == discip.IdGrupo
                        && x.Disciplina.IDTipo == discip.IdTipo);

                    if (discavl != null)
                    {
                        // Each subject outcome becomes a short code: for example Conclui gives
                        // "A", and AguardaExames gives "AE". Any other value clears the code.
                        switch (discavl.Averbamento)
                        {
                            case Averbamentos.Transita:
                                discip.AV = "P";
                                break;
                            case Averbamentos.NãoTransita:
                                discip.AV = "NP";
                                break;
                            case Averbamentos.Conclui:
                                discip.AV = "A";
                                break;
                            case Averbamentos.NãoConclui:
                                discip.AV = "NA";
                                break;
                            case Averbamentos.AguardaExames:
                                discip.AV = "AE";
                                break;
                            default:
                                discip.AV = "";
                                break;
                        }
                        discip.IdAval = (int)discavl.Averbamento;
                        discip.CIF = discavl.CIF.ToString();
                        // CIF is written back as its plain string, so a zero CIF here becomes "0",
                        // not the "--" placeholder used by GetPauta.
                        discip.NF = discavl.NotaFinal.ToInt();
                    }
                }
            }
            return aluno;
        }

        /// <summary>
        /// idDisciplina must match an IdOfertaCurricular in aluno.Avaliacoes, because disc is used
        /// without a null check.
        /// </summary>
        private static PautaAlunoAvaliacao CalculaAvBasico(PautaAlunoAvaliacao aluno, int idDisciplina, int idPeriodo)
        {
            var disc = aluno.Avaliacoes.Find(x => x.IdOfertaCurricular == idDisciplina);
            var escolaService = new EscolaService();

            bool isAcores = escolaService.VerificaEscolaAcores(1);

            var examesService = new ExamesService();

            // The final mark comes from the internal classification and the two exam marks,
            // together with region, level, year, the special-regime flags and the subject and
            // student ids. It is returned as a string.
            string vfinal = examesService
                .GetFinalScoreParaEncerramento(
                disc.CF,
                disc.NotaExame1,
                disc.NotaExame2,
                isAcores,
                aluno.IdNivel,
                disc.ExameExterno,
                aluno.AnoLetivo,
                aluno.CEI,
                aluno.PIEF,
                aluno.NEE,
                aluno.CurriculoAlternativo,
                aluno.AdmitidoExameCasosEspeciais,
                disc.IdOfertaCurricular,
                aluno.IdAluno);

            // A final mark that cannot be parsed is stored through ToInt with 0 as its argument.
            disc.NF = vfinal.ToInt(0);

            // The transition is recomputed only for the subject levels 8, 10 and 13, and only when
            // the edited subject is not excluded from evaluation.
            if (!disc.ExcluidaAvaliacao && aluno.IdNivel.IsIn(8, 10, 13))
            {
                // The DTO is built after NF is updated, so the recalculation sees the new final
                // mark.
                var alDto = AlunoFromModel(aluno);

                // The chained assignment stores the new decision on the DTO as well as on the
                // model. ValidaAverbamento below then checks the recomputed value, not the old
                // one.
                aluno.Averbamento = alDto.Averbamento
                    = new PautaServiceBasico()
                        .CalculoAverbamento(alDto, aluno.AnoLetivo, idPeriodo, isAcores);

                aluno.AverbamentoComSituacaoIncorreta = new PautaServiceBasico().ValidaAverbamento(alDto);
            }

            return aluno;
        }

        /// <summary>
        /// A null DTO gives an empty row. Subjects are not copied here: GetPauta fills Avaliacoes
        /// separately, so each row follows the class subject list.
        /// </summary>
        private static PautaAlunoAvaliacao AlunoToModel(DTOAlunosPauta dto)
        {
            if (dto == null)
            {
                return new PautaAlunoAvaliacao();
            }

            return new PautaAlunoAvaliacao
            {
                AnoLetivo = dto.AnoLetivo,
                IdAluno = dto.IDAluno,
                IdMatricula = dto.IDMatricula,
                IdNivel = dto.IDNivel,
                IdTurma = dto.IDTurma,
                Numero = dto.Numero,
                NumOrdemTurma = dto.NumOrdem,
                NomeAluno = dto.Nome,
                NumRetencoes = dto.ReprovacoesNoAnoEscolar,
                Averbamento = dto.Averbamento,
                IdAverbamento = dto.IDAverbamento,
                AverbamentoComSituacaoIncorreta = dto.AverbamentoComSituacaoIncorreta,
                AverbamentoBloqueado = dto.AverbamentoBloqueado,
                CEI = dto.CEI,
                NEE = dto.NEE,
                PIEF = dto.PIEF,
                UNECA = dto.UNECA,
                CurriculoAlternativo = dto.CurriculoAlternativo,
                AdmitidoExameCasosEspeciais = dto.AdmitidoExameCasosEspeciais,
                Transita = dto.Transita,
                MostraNotas = dto.MostraNotas,
            };
        }
        /// <summary>
        /// The reverse of AlunoToModel, which also converts the subject cells. A null model gives
        /// an empty DTO, and null or empty subjects give an empty Disciplinas list.
        /// </summary>
        private static DTOAlunosPauta AlunoFromModel(PautaAlunoAvaliacao model)
        {
            if (model == null)
            {
                return new DTOAlunosPauta();
            }

            var ssList = AvalsFromModel(model.Avaliacoes);

            return new DTOAlunosPauta()
            {
                AnoLetivo = model.AnoLetivo,
                IDAluno = model.IdAluno,
                IDMatricula = model.IdMatricula,
                IDNivel = model.IdNivel,
                IDTurma = model.IdTurma,
                Numero = model.Numero,
                NumOrdem = model.NumOrdemTurma,
                Nome = model.NomeAluno,
                ReprovacoesNoAnoEscolar = model.NumRetencoes,
                Averbamento = model.Averbamento,
                IDAverbamento = model.IdAverbamento,
                AverbamentoComSituacaoIncorreta = model.AverbamentoComSituacaoIncorreta,
                AverbamentoBloqueado = model.AverbamentoBloqueado,
                CEI = model.CEI,
                NEE = model.NEE,
                PIEF = model.PIEF,
                UNECA = model.UNECA,
                CurriculoAlternativo = model.CurriculoAlternativo,
                AdmitidoExameCasosEspeciais = model.AdmitidoExameCasosEspeciais,
                Transita = model.Transita,
                MostraNotas = model.MostraNotas,

                Disciplinas = ssList
            };
        }

        /// <summary>
        /// Builds one subject cell from a student's subject DTO. A non-empty matrix set decides
        /// exclusion the same way as in GetPauta, and zero marks become "--".
        /// </summary>
        private static PautaDisciplina DiscToModel(DTODisciplinaPautaComAvaliacoes dto,
            int idAluno,
            HashSet<int> idsMatrizesComAvaliacao)
        {
            var modelo = new PautaDisciplina();
            var disDto = dto.Disciplina;
            var discAv = dto;

            modelo.IdOfertaCurricular = disDto.ID;
            modelo.IdAluno = idAluno;
            modelo.NomeDisciplina = disDto.Nome;
            modelo.IdMatrizCurricular = disDto.IDMatrizCurricular;
            modelo.IdGrupo = disDto.IDGrupo;
            modelo.IdTipo = disDto.IDTipo;

            // The remaining fields are copied only when the DTO is present. Otherwise the cell
            // keeps just its identity fields.
            if (discAv != null)
            {
                if (idsMatrizesComAvaliacao.Any())
                {
                    modelo.ExcluidaAvaliacao = !idsMatrizesComAvaliacao.Contains(discAv.Disciplina.IDMatrizCurricular);
                }
                else
                {
                    modelo.ExcluidaAvaliacao = discAv.ExcluidaDeAvaliacao;
                }

                modelo.IdSituacao = discAv.IDSituacao;
                modelo.CF = discAv.CF;
                modelo.EX = discAv.EX == 0 ? "--" : discAv.EX.ToString();
                modelo.NotaExame1 = discAv.NotaExame1;
                modelo.NotaExame2 = discAv.NotaExame2;
                modelo.NF = discAv.NF;
                modelo.CFMomentoAnterior1 = discAv.CFMomentoAnterior1;
                modelo.CFMomentoAnterior2 = discAv.CFMomentoAnterior2;
                modelo.AV = discAv.AV;
                modelo.IdAval = discAv.IDAval;
                modelo.CIF = discAv.CIF == 0 ? "--" : discAv.CIF.ToString();
                modelo.FI = discAv.FI == 0 ? "--" : discAv.FI.ToString();
                modelo.FJ = discAv.FJ == 0 ? "--" : discAv.FJ.ToString();
                modelo.ExameExterno = discAv.ExameExterno;
                modelo.IdLinhaMatriculaNota = discAv.IdLMN;
                modelo.ExcluidaAvaliacao = discAv.ExcluidaDeAvaliacao;
                modelo.NotaBloqueada = discAv.NotaBloqueada;
            }

            return modelo;
        }

        /// <summary>
        /// The string marks go back through ToInt with 0 as its argument, which pairs with the "--"
        /// placeholder written for zero values. IsDirty is carried so the save services receive the
        /// client's change marker for each subject.
        /// </summary>
        private static DTODisciplinaPautaComAvaliacoes DiscFromModel(PautaDisciplina model)
        {
            return new DTODisciplinaPautaComAvaliacoes(
                new DTODisciplinaPauta(model.IdOfertaCurricular, model.IdGrupo, model.IdTipo, model.NomeDisciplina, model.IdMatrizCurricular),
                model.FJ.ToInt(0),
                model.FI.ToInt(0),
                model.CF,
                model.CIF.ToInt(0),
                model.EX.ToInt(0),
                model.NF,
                model.AV,
                model.IdAval,
                model.IdSituacao,
                model.ExameExterno,
                model.IdLinhaMatriculaNota)
            {
                ExcluidaDeAvaliacao = model.ExcluidaAvaliacao,
                CFMomentoAnterior1 = model.CFMomentoAnterior1,
                CFMomentoAnterior2 = model.CFMomentoAnterior2,
                NotaExame1 = model.NotaExame1,
                NotaExame2 = model.NotaExame2,
                NotaBloqueada = model.NotaBloqueada,
                IsDirty = model.IsDirty
            };
        }

        /// <summary>
        /// The list mappers return a new empty list for null or empty input, so callers always get
        /// a list.
        /// </summary>
        private static List<PautaAlunoAvaliacao> AlsToModel(List<DTOAlunosPauta> list)
        {
            if (list == null || !list.Any())
                return new List<PautaAlunoAvaliacao>();

            return list.Select(x => AlunoToModel(x)).ToList();
        }
        private static List<DTOAlunosPauta> AlsFromModel(List<PautaAlunoAvaliacao> list)
        {
            if (list == null || !list.Any())
                return new List<DTOAlunosPauta>();

            return list.Select(x => AlunoFromModel(x)).ToList();
        }

        /// <summary>
        /// The same matrix set is passed to every subject of the student, so exclusion is decided
        /// alike across all of them.
        /// </summary>
        private static List<PautaDisciplina> AvalsToModel(List<DTODisciplinaPautaComAvaliacoes> list, int idAluno, HashSet<int> idsMatrizesComAvaliacao)
        {
            if (list == null || !list.Any())
                return new List<PautaDisciplina>();

            return list.Select(x => DiscToModel(x, idAluno, idsMatrizesComAvaliacao)).ToList();
        }
        private static List<DTODisciplinaPautaComAvaliacoes> AvalsFromModel(List<PautaDisciplina> list)
        {
            if (list == null || !list.Any())
                return new List<DTODisciplinaPautaComAvaliacoes>();

            return list.Select(x => DiscFromModel(x)).ToList();
        }
    }
}
