/*
 * Loads and saves student absence marks for one class on one date, choosing between two data back
 * ends by the app value (Regular or Profissional). On the read side GetDisciplinas lists the
 * subjects, GetDisciplinaTemposDia lists the lesson periods and GetAlunosFaltas builds one row per
 * student with the absence types already saved and whether marking is allowed. On the write side
 * SaveFaltas hands the request either to SaveFaltasRegular, which expands each requested period to
 * the student's enrolment lines and sends one write per absence type, or to
 * SaveFaltasProfissional, which packs five absence flags per student and writes them per period.
 * In the Regular paths a subject id of 0 stands for all subjects, and VerificarDatasRestritas
 * decides whether periods come from the dated timetable. The methods keep no shared state and
 * create new service instances on each call.
 */
using galnevex.API.Models;
using galnevex.Services.Extensions;
using galnevex.Services.Responses;
using InovarDal.DALENSINOBASICO;
using InovarDal.DataStructRegular;
using InovarMais.Core.Extensions;
using InovarMais.Core.Extensions.Collections;
using InovarMais.Core.Shared;
using InovarServices;
using System;
using System.Collections.Generic;
using System.Linq;
using AlunoModel = galnevex.Services.Models.AlunoModel;

namespace galnevex.API.Services.InovarAlunos
{
    public class MarcacaoFaltasAlunosService
    {
        #region Aplicacao de Marcacoes de Faltas

        /// <summary>
        /// Regular lists the subjects and modules of the class through TurmaServiceNovoLayout and
        /// adds an id-0 entry only when the class is restricted to its timetable. Any other app
        /// value gets the class's subjects only for admins, class directors, course directors or
        /// coordinators; anyone else gets an empty list. The result is Ok in every case.
        /// </summary>
        public static Result<List<DisciplinaModel>> GetDisciplinas(int idTurma, int idProf, int app, bool isAdmin = false, bool isCoordDT = false)
        {
            var lst = new List<DisciplinaModel>();

            if (app == (int)AppItem.Regular)
            {
                var disciplinas = new InovarServices.EnsinoBasico.TurmaServiceNovoLayout().DaListaDisciplinasEModulosTurmaOuDT(idTurma, idProf, false);

                foreach (var disc in disciplinas)
                {
                    lst.Add(new DisciplinaModel(disc.Pk_Disciplina, disc.NomeExtenso, disc.NomeReduzido, disc.Sigla, disc.Fk_GrupoOpcaoDisciplinar, disc.Pk_OfertaCurricular, disc.FK_OfertaTurno, disc.Turno, disc.Info, disc.FK_TipoDisciplina, disc.FK_MatrizModuloVocacional, ""));
                }

                // The id-0 entry is what GetDisciplinaTemposDia and GetAlunosFaltasRegular read as
                // all subjects, so it is offered only when periods follow the timetable.
                if (VerificarDatasRestritas(idTurma))
                {
                    lst.Add(new DisciplinaModel(0, "»» Todas as disciplinas ««", "", "", 0, 0, 0, 0, "", 0, 0, "")); //id mod voc retirado para ao menos aparecer a modular, e esta retorna os ids da modular em especifico no metodo
                }
            }
            else
            {
                // Both director checks run before the role test, even when isAdmin is already
                // true.
                bool isDirTma = new InovarProfissionalDAL.DAL.TurmaService().VerificaDirectorTumaDaTurma(idTurma, idProf);
                bool isDirCurso = new InovarProfissionalDAL.DAL.TurmaService().VerificaDirectorCursoDaTurma(idTurma, idProf);
                var disciplinas = new List<InovarProfissionalDAL.DALDTOs.DTODisciplinasProfessorMenuSumariosWeb>();

                // The subject query passes 0 instead of idProf, so a permitted user sees every
                // subject of the class, not only their own.
                if (isAdmin || isDirTma || isDirCurso || isCoordDT)
                    disciplinas = new InovarProfissionalDAL.DAL.ProfessorWebServise().DaListaDisciplinasProfessorMenuSumariosWeb(idTurma, 0, false);

                // The -9 all-subjects entry goes at the end, and only when at least one real
                // subject came back.
                if (disciplinas.Count > 0)
                    disciplinas.Add(new InovarProfissionalDAL.DALDTOs.DTODisciplinasProfessorMenuSumariosWeb(-9, " --> Todas as disciplinas <--", 0, "0_0", idTurma, 100));

                foreach (var disc in disciplinas)
                {
                    lst.Add(new DisciplinaModel(disc.PK_Disciplina, disc.Nome_Disciplina, "", "", 0, 0, disc.FK_OfertaTurno, 0, "", 0, 0, ""));
                }
            }

            return Result<List<DisciplinaModel>>.FromOk(lst);
        }
        /// <summary>
        /// The branches are tested in order: Profissional reads that day's periods for the subject;
        /// otherwise, if the class is not timetable-restricted, every class period is returned
        /// whatever the subject or date; if restricted and idDisc is 0, the whole day is read
        /// across the offer-turns of the listed subjects; otherwise only the one subject's
        /// timetable slots for the date.
        /// </summary>
        public static Result<List<TempoLetivoTurma>> GetDisciplinaTemposDia(int idTurma, int idDisc, int idOfertaTurno, DateTime data, int idProf, int app)
        {
            List<TempoLetivoTurma> lst = new List<TempoLetivoTurma>();

            if (app == (int)AppItem.Profissional)
            {
                var tempos = new InovarProfissionalDAL.DAL.ProfessorWebServise().GetListaTemposLetivoSumarioDia(data, idDisc, idTurma, idOfertaTurno);
                foreach (var tempo in tempos)
                {
                    lst.Add(new TempoLetivoTurma(tempo.PK_AnoLectivoTempoLectivo, tempo.FK_AnoLectivo, idTurma, idOfertaTurno, tempo.Tempo, tempo.HoraInicio, tempo.HoraTermo));
                }
            }
            else if (VerificarDatasRestritas(idTurma) == false)
            {
                lst = PreencheTemposTotais(idTurma);
            }
            else if (idDisc == 0)
            {
                // GetDisciplinas is called with its role flags at false; for the Regular app its
                // list here also holds the id-0 entry, whose IdOfertaTurno is 0.
                var idsOfertaTurno = GetDisciplinas(idTurma, idProf, app).Value.Select(x => x.IdOfertaTurno).ToList();

                // With no offer-turn ids the timetable is not queried and the list stays empty.
                if (idsOfertaTurno.Any())
                    lst = PreencheTemposPresosAosHoraiosParaODiaTodo(idTurma, data, idsOfertaTurno);
            }
            else
            {
                lst = PreencheTemposPresosAosHoraios(idTurma, idDisc, idOfertaTurno, data);
            }

            return Result<List<TempoLetivoTurma>>.FromOk(lst);
        }
        /// <summary>
        /// Regular needs the start as a DateTime, so horaInicio is parsed with the
        /// "yyyy-MM-ddTHH-mm" pattern (hours and minutes joined by a hyphen); Profissional passes
        /// the raw start and end strings on. An unknown app value gives an error with an empty
        /// message.
        /// </summary>
        public static Result<List<AlunoFaltas>> GetAlunosFaltas(int idTurma, int idDisc, int idOferta, int idGrupo, int idMatrizVoc, int anoLetivo, string horaInicio, DateTime data, int idTempoLetivo, string horaTermo, int idSumario, int app)
        {
            if (app == (int)AppItem.Regular)
                return Result<List<AlunoFaltas>>.FromOk(GetAlunosFaltasRegular(idTurma, idDisc, idOferta, idGrupo, idMatrizVoc, anoLetivo, horaInicio.ToDateAndTime("yyyy-MM-ddTHH-mm"), data));
            else if (app == (int)AppItem.Profissional)
                return Result<List<AlunoFaltas>>.FromOk(GetAlunosFaltasProfissional(idTempoLetivo, horaInicio, horaTermo, idDisc, idOferta, idSumario, idTurma, data));

            return Result<List<AlunoFaltas>>.FromError("");
        }

        /// <summary>
        /// Builds one row per student of the subject (or of the whole class when idDisc is 0),
        /// fills in the absences already saved for that start time, and sets PodeMarcar from the
        /// student's enrolment date limits and a per-date validity check.
        /// </summary>
        public static List<AlunoFaltas> GetAlunosFaltasRegular(int idTurma, int idDisc, int idOferta, int idGrupo, int idMatrizVoc, int anoLetivo, DateTime horaInicio, DateTime data)
        {
            var utilService = new InovarServices.EnsinoBasico.UtilService();
            var faltasService = new InovarServices.EnsinoBasico.FaltasService();
            var alunos = GetAlunos(idTurma, data, idDisc, idOferta);
            // In all-subjects mode no saved absences are loaded, so every row starts with an empty
            // Faltas list.
            bool todasAsDisciplinas = idDisc == 0;
            // The start time is reduced to "HH:mm"; that text is the key for looking up saved
            // absences on the date.
            string hora = horaInicio.ToString("HH:mm");

            var faltasJaGravadas = new List<InovarServices.EnsinoBasico.FaltasService.FaltaMatricula>();
            if (!todasAsDisciplinas)
                faltasJaGravadas = faltasService.DaFaltasDaMatricula(alunos.Select(x => x.IdLinhaMatricula), data, hora);

            var lst = new List<AlunoFaltas>();
            // Declared outside the loop: in the single-subject path it is reassigned for each
            // student, and in all-subjects mode it stays empty, so IdTipoAvaliacao is then 0 for
            // everyone.
            var tiposFalta = new List<int>();
            // The PrimeiroCiclo entry of the level map picks the date-limit lookup below that
            // takes no subject.
            bool nivelSemDisciplinas = new InovarServices.EnsinoBasico.TurmaServiceNovoLayout().VerificaNivelPelaTurma(idTurma)[InovarServices.EnsinoBasico.NivelEnsino.PrimeiroCiclo];

            foreach (var aluno in alunos)
            {
                var faltas = new List<galnevex.API.Models.Falta>();

                if (!todasAsDisciplinas)
                {
                    // Only saved records of this enrolment line and this idMatrizVoc count; their
                    // absences are flattened and returned as ticked.
                    faltas = faltasJaGravadas.Where(x => x.Id_LinhaMatricula == aluno.IdLinhaMatricula && x.Id_MatrizModuloVocacional == idMatrizVoc)
                        .SelectMany(x => x.Faltas)
                        .Select(x => new galnevex.API.Models.Falta { Id = x.Id, IdTipoFalta = x.Id_TipoFalta, Marcada = true })
                        .ToList();
                    tiposFalta = faltas.Select(x => x.IdTipoFalta).ToList();
                }

                // 999999 when the student has any saved absence type at this time, otherwise 0.
                aluno.IdTipoAvaliacao = tiposFalta.Count > 0 ? 999999 : 0;

                List<DateTime> datasLimite;
                if (nivelSemDisciplinas)
                    datasLimite = utilService.DaDatasLimiteMatriculaAluno(aluno.IdMatricula, new int[] { 1, 2, 3 }, anoLetivo, false, true);
                else
                    datasLimite = utilService.DaDatasLimiteMatriculaAluno(aluno.IdMatricula, idDisc, new int[] { 1, 2, 3 }, anoLetivo, false, idGrupo, true);

                // The date must fall between the earliest and latest of the returned limit dates;
                // Min and Max throw when the list is empty.
                bool naoPodeMarcar = !data.IsBetween(datasLimite.Min(), datasLimite.Max());
                // The second check runs only when the date is inside the limits, so it adds one
                // more reason to block marking.
                if (!naoPodeMarcar)
                    naoPodeMarcar = !new InovarServices.EnsinoBasico.FaltasServiceNovoLayout().VerificaFaltaValidaParaAluno(aluno.IdMatricula, data);

                lst.Add(new AlunoFaltas { IdAluno = aluno.IdAluno, IdMatricula = aluno.IdMatricula, Processo = aluno.Processo, NomeAluno = aluno.Nome, Faltas = faltas, PodeMarcar = !naoPodeMarcar, IdLinhaMatricula = aluno.IdLinhaMatricula, NumeroAlunoPauta = aluno.NumeroAlunoPauta });
            }

            return lst;
        }

        /// <summary>
        /// The student source depends on the inputs: a summary and a subject read by summary; a
        /// subject without a summary reads by class, subject, offer-turn, period and times; neither
        /// reads the whole class on the date. A summary with subject id 0 or less matches no branch
        /// and yields an empty list.
        /// </summary>
        public static List<AlunoFaltas> GetAlunosFaltasProfissional(int idTempoLetivo, string horaInicio, string horaTermo, int idDisciplina, int idOfertaTurno, int idSumario, int idTurma, DateTime data)
        {
            var lst = new List<AlunoFaltas>();
            var alunos = new List<InovarProfissionalDAL.DALDTOs.DTOFaltasAlunoParaSumario>();

            if (idSumario > 0 && idDisciplina > 0)
                alunos = new InovarProfissionalDAL.DAL.ProfessorWebServise().DaListaAlunosParaFaltasSumario(idSumario);
            else if (idDisciplina > 0)
                alunos = new InovarProfissionalDAL.DAL.ProfessorWebServise().DaListaAlunosParaFaltasSemSumario(0, idTurma, idDisciplina, idOfertaTurno, idTempoLetivo, data, horaInicio, horaTermo);
            else if (idSumario <= 0)
                alunos = new InovarProfissionalDAL.DAL.ProfessorWebServise().DaListaAlunosParaFaltasSumario(idTurma, data.Date);

            // This setting of school 1 picks both the sort and the number shown: true sorts by
            // name and shows the process number, false sorts and numbers by order number.
            bool numeroNaPautaProcesso = new InovarProfissionalDAL.DAL.Configuracao(InovarProfissionalDAL.DAL.Configuracao.Columns.Fk_Escola, 1).NumeroNaPautaProcesso;

            if (numeroNaPautaProcesso)
                alunos = alunos.OrderBy(x => x.Nome_Aluno).ToList();
            else
                alunos = alunos.OrderBy(x => x.Numero_Ordem).ToList();

            foreach (var a in alunos)
            {
                int numero = numeroNaPautaProcesso ? a.Numero_Processo : a.Numero_Ordem;
                var faltas = new List<galnevex.API.Models.Falta>();

                // The five flags map to type ids 1 to 5 (unjustified, material, disciplinary,
                // justified, punctuality); SaveFaltasProfissional reads the same ids back into
                // flags, so both mappings must change together.
                if (a.Falta_Injustificada == 1)
                    faltas.Add(new galnevex.API.Models.Falta { IdTipoFalta = 1, Marcada = true });
                if (a.Falta_Material == 1)
                    faltas.Add(new galnevex.API.Models.Falta { IdTipoFalta = 2, Marcada = true });
                if (a.Falta_Disciplinar == 1)
                    faltas.Add(new galnevex.API.Models.Falta { IdTipoFalta = 3, Marcada = true });
                if (a.Falta_Justificada == 1)
                    faltas.Add(new galnevex.API.Models.Falta { IdTipoFalta = 4, Marcada = true });
                if (a.Falta_Pontualidade == 1)
                    faltas.Add(new galnevex.API.Models.Falta { IdTipoFalta = 5, Marcada = true });

                // PodeMarcar is true only when the enrolment line's situation is 1; this runs one
                // lookup per student.
                bool matriculaAtiva = new InovarServices.Profissional.UtilsMatriculaService().GetFKSituacaoLinhaMatricula(a.FK_LinhaMatricula) == 1;

                // IdLinhaMatriculaFalta carries the saved absence record, which
                // SaveFaltasProfissional uses to send a row even after every flag is cleared.
                lst.Add(new AlunoFaltas { NumeroAlunoPauta = numero, NomeAluno = a.Nome_Aluno, Faltas = faltas, IdAluno = a.FK_Aluno, IdLinhaMatricula = a.FK_LinhaMatricula, IdLinhaMatriculaFalta = a.PK_LinhaMatriculaFalta, PodeMarcar = matriculaAtiva });
            }

            return lst;
        }

        #endregion

        #region Gravacao de Marcacoes de Faltas

        /// <summary>
        /// user and ip go to both back ends; userLogProfissional only to Profissional. An unknown
        /// app value gives an error with an empty message.
        /// </summary>
        public static Result SaveFaltas(FaltasAlunoToSave alunosFaltas, string user, string ip, string userLogProfissional)
        {
            if (alunosFaltas.App == (int)AppItem.Regular)
                return SaveFaltasRegular(alunosFaltas, user, ip);
            else if (alunosFaltas.App == (int)AppItem.Profissional)
                return SaveFaltasProfissional(alunosFaltas, user, ip, userLogProfissional);

            return Result.FromError("");
        }

        private static Result SaveFaltasRegular(FaltasAlunoToSave alunosFaltas, string user, string ip)
        {
            // All-subjects mode holds only when a subject is sent and its id is 0.
            bool todasAsDisciplinas = alunosFaltas.Disciplina != null && alunosFaltas.Disciplina.IdDisciplina == 0;
            // The school's VeSeAlunoJaTemSumario setting is passed unchanged to every write below.
            var podeGravarMesmoSemSumario = new InovarDal.DALENSINOBASICO.Configuracao(InovarDal.DALENSINOBASICO.Configuracao.Columns.Fk_Escola, 1).VeSeAlunoJaTemSumario;

            var utilService = new InovarServices.EnsinoBasico.UtilService();
            // Types in this list keep their own type when unticked in all-subjects mode instead of
            // being sent as type 0.
            var sameTimeAbsences = utilService.GetAbsencesTypeCanBeMarkedSameTimeWithOthers();

            var faltasService = new InovarServices.EnsinoBasico.FaltasService();

            foreach (var aluno in alunosFaltas.Faltas)
            {
                // In all-subjects mode a student with nothing ticked is skipped completely, so
                // none of their saved absences are changed.
                if (todasAsDisciplinas && aluno.Faltas.Any(x => x.Marcada) == false)
                    continue;

                List<TemposLinhasMatricula> tempos = new List<TemposLinhasMatricula>();
                var disciplinasMatricula = new InovarServices.EnsinoBasico.MatriculasNovoLayoutService().DaListaDisciplinasMatricula(aluno.IdMatricula);

                // A subject leaves the list only if its situation is not 1 and that situation
                // started on or before the absence date; a subject whose situation changed after
                // the date still counts.
                disciplinasMatricula.RemoveAll(x => x.SituacaoId != 1 && x.DataSituacao.Date <= alunosFaltas.Data.Date);

                // Each requested period with offer-turn 0 becomes one entry on the student's own
                // enrolment line; any other offer-turn becomes one entry per remaining subject
                // with that offer-turn, on that subject's line, and none if no subject matches.
                foreach (var time in alunosFaltas.Tempos)
                {
                    if (time.IdOfertaTurno == 0)
                        tempos.Add(new TemposLinhasMatricula(new TemposOfertasTurno { HoraInicio = time.HoraInicio, HoraTermo = time.HoraTermo }, aluno.IdLinhaMatricula));
                    else
                        foreach (var disc in disciplinasMatricula.Where(x => x.OfertaTurnoId == time.IdOfertaTurno))
                            tempos.Add(new TemposLinhasMatricula(new TemposOfertasTurno { HoraInicio = time.HoraInicio, HoraTermo = time.HoraTermo, IdOfertaTurno = time.IdOfertaTurno }, disc.LinhaMatriculaId));
                }

                List<InovarServices.EnsinoBasico.FaltasService.FaltaMatricula> faltasJaGravadas = new List<InovarServices.EnsinoBasico.FaltasService.FaltaMatricula>();
                // Saved absences are fetched for every student line in the request at each
                // expanded start time; a start time shared by several entries is fetched once per
                // entry.
                foreach (var time in tempos)
                    faltasJaGravadas.AddRange(faltasService.DaFaltasDaMatricula(alunosFaltas.Faltas.Select(x => x.IdLinhaMatricula).ToList(), alunosFaltas.Data, time.HoraInicio));

                foreach (var time in tempos)
                {
                    List<FaltaObj> objFaltasGravar = new List<FaltaObj>();
                    // The saved absences for this period are those on the entry's enrolment line
                    // with the same start time.
                    var faltasDesteTempo = faltasJaGravadas.Where(x => x.Id_LinhaMatricula == time.IdLinhaMatricula && x.HoraInicio == time.HoraInicio).SelectMany(x => x.Faltas);
                    var faltasJaGravadasNoTempoAtual = faltasDesteTempo != null ? faltasDesteTempo.ToList() : new List<InovarServices.EnsinoBasico.FaltasService.FaltaMatricula.Falta>();

                    foreach (var falta in aluno.Faltas)
                    {
                        // Entries with type 0 are ignored.
                        if (falta.IdTipoFalta != 0)
                        {
                            // The saved record of the same type in this period, if any, supplies
                            // the id sent with the write, otherwise 0.
                            var faltaJaGravada = faltasJaGravadasNoTempoAtual.FirstOrDefault(x => x.Id_TipoFalta == falta.IdTipoFalta);
                            var idFaltaJaGravada = faltaJaGravada?.Id ?? 0;
                            // The type sent for this period; the request's own stays as it is for
                            // the next periods.
                            var idTipoFalta = falta.IdTipoFalta;

                            if (todasAsDisciplinas)
                            {   //quando a disciplina é todas, destidata de marcada significa apagar a relacao (para cada tipo de falta)
                                // An unticked type with no saved record is skipped; with a saved
                                // record it is sent as type 0, unless the type is in
                                // sameTimeAbsences, in which case it keeps its own type.
                                if (falta.Marcada == false)
                                {
                                    if (faltaJaGravada == null)
                                        continue;

                                    if (faltasJaGravadasNoTempoAtual.Any(x => x.Id_TipoFalta == falta.IdTipoFalta && !falta.IdTipoFalta.IsIn(sameTimeAbsences)))
                                        idTipoFalta = 0;
                                }

                                objFaltasGravar.Add(new FaltaObj(time, idFaltaJaGravada, idTipoFalta, alunosFaltas.Disciplina.IdMatrizModuloVocacional));
                            }
                            else
                            {
                                // For example, an unticked type 2 with saved id 15 gives
                                // FaltaObj(id 15, type 0); a ticked type 2 with nothing saved
                                // gives FaltaObj(id 0, type 2); unticked with nothing saved gives
                                // nothing.
                                if (falta.Marcada == false)//apaga
                                    idTipoFalta = 0;

                                if (falta.Marcada || idFaltaJaGravada > 0) //grava ou tem id ja gravado (se for 0 nao tem nada gravado para este tempo e nem nao a ser apagado)
                                    objFaltasGravar.Add(new FaltaObj(time, idFaltaJaGravada, idTipoFalta, alunosFaltas.Disciplina.IdMatrizModuloVocacional));
                            }
                        }
                    }


                    try
                    {
                        // Writes are sent in ascending type order, so type-0 entries come before
                        // the typed ones within a period.
                        foreach (var f in objFaltasGravar.OrderBy(x => x.IdTipo))
                        {
                            new InovarServices.EnsinoBasico.FaltasServiceNovoLayout().GravaFaltaOuApagaSemTipoDefinido(f.IdFalta, alunosFaltas.Data, f.HoraInicio, f.HoraTermo, f.IdTipo, f.IdLinhaMatricula, f.FK_MatrizModuloVocacional, user, ip, podeGravarMesmoSemSumario);
                        }
                    }
                    catch
                    {
                        // The first failing write ends the whole save with an error; later periods
                        // and students are not processed.
                        return Result.FromError("");
                    }
                }
            }

            return Result.FromOk();
        }

        /// <summary>
        /// Builds one flag record per student that has something to write, then writes the list for
        /// the first requested period, for the one subject without periods, or for every subject of
        /// the class.
        /// </summary>
        private static Result SaveFaltasProfissional(FaltasAlunoToSave alunosFaltas, string user, string ip, string userLog)
        {
            List<InovarProfissionalDAL.DALDTOs.DTOFaltasAlunoParaSumario> lista = new List<InovarProfissionalDAL.DALDTOs.DTOFaltasAlunoParaSumario>();

            foreach (var aluno in alunosFaltas.Faltas)
            {
                // Each flag is 1 when that type id is sent ticked, with the same 1 to 5 mapping
                // used when reading.
                int faltaInjustificada = aluno.Faltas.Any(x => x.Marcada && x.IdTipoFalta == 1) ? 1 : 0;
                int faltaMaterial = aluno.Faltas.Any(x => x.Marcada && x.IdTipoFalta == 2) ? 1 : 0;
                int faltaDisciplinar = aluno.Faltas.Any(x => x.Marcada && x.IdTipoFalta == 3) ? 1 : 0;
                int faltaJustificada = aluno.Faltas.Any(x => x.Marcada && x.IdTipoFalta == 4) ? 1 : 0;
                int faltaPontualidade = aluno.Faltas.Any(x => x.Marcada && x.IdTipoFalta == 5) ? 1 : 0;

                // A student is sent if any flag is set or a saved record exists, so clearing every
                // mark on a saved record still sends an all-zero row.
                if (faltaInjustificada != 0 || faltaMaterial != 0 || faltaDisciplinar != 0 || faltaJustificada != 0 || faltaPontualidade != 0 || aluno.IdLinhaMatriculaFalta != 0)
                    lista.Add(new InovarProfissionalDAL.DALDTOs.DTOFaltasAlunoParaSumario(aluno.IdLinhaMatriculaFalta, aluno.IdLinhaMatricula, aluno.IdAluno, "", 0, 0, faltaInjustificada, faltaJustificada, faltaMaterial, faltaDisciplinar, faltaPontualidade, false));
            }

            try
            {
                // Only the first period is used; with no periods time is null, the access below
                // throws, and the catch returns the error.
                var time = alunosFaltas.Tempos.FirstOrDefault();

                // Caso seja a disciplina com marcações feitas pelo tempo
                if (time.IdAnoLetivo > 0)
                {
                    // A positive IdAnoLetivo means a timed period, so the whole list is written
                    // once against its IdTempoLectivoTurma and times.
                    new InovarProfissionalDAL.DAL.ProfessorWebServise().GravaMarcacaoFaltasAlunos(lista, alunosFaltas.Data, time.IdTempoLectivoTurma, time.HoraInicio, time.HoraTermo, user,
                        "WEB", userLog, time.IdAnoLetivo, ip);
                }
                // Caso contrário, deverá ser disciplina sem tempo, nesse caso só vai gravar a disciplina específica
                else if (alunosFaltas.Disciplina.IdDisciplina > 0)
                {
                    SaveFaltaNaoBasica(alunosFaltas.Disciplina.IdOfertaTurno, alunosFaltas.Disciplina.IdDisciplina, alunosFaltas.IdTurma, alunosFaltas.Data, lista, false, userLog, user, ip);
                }
                // Caso a disciplina seja todas - irá fazer um ciclo e para cada disciplina sem tempo irá gravar
                else
                {
                    // The subject list is requested with professor 0, so every subject of the
                    // class is written, each with limpaPKFalta set.
                    var disciplinas = new InovarProfissionalDAL.DAL.ProfessorWebServise().DaListaDisciplinasProfessorMenuSumariosWeb(alunosFaltas.IdTurma, 0, false);
                    foreach (var disc in disciplinas)
                    {
                        SaveFaltaNaoBasica(disc.FK_OfertaTurno, disc.PK_Disciplina, alunosFaltas.IdTurma, alunosFaltas.Data, lista, true, userLog, user, ip);
                    }
                }

                return Result.FromOk();
            }
            catch
            {
                return Result.FromError("Não foi possível gravar.");
            }
        }

        /// <summary>
        /// Resolves the curricular offer by class and subject when idOfertaTurno is 0, otherwise by
        /// offer-turn; reads that day's periods for the subject and maps each student to their
        /// enrolment line in that offer. Each mapped student is written alone once per period;
        /// unmapped students and days with no periods produce no writes.
        /// </summary>
        private static void SaveFaltaNaoBasica(int idOfertaTurno, int idDisciplina, int idTurma, DateTime data, List<InovarProfissionalDAL.DALDTOs.DTOFaltasAlunoParaSumario> lista, bool limpaPKFalta, string Log, string user, string ip)
        {
            int idOfertaCurricular = 0;
            if (idOfertaTurno == 0)
                idOfertaCurricular = new InovarProfissionalDAL.DAL.CursoService().DaIDOfertaCurricularPelaTurmaDisciplina(idTurma, idDisciplina);
            else
                idOfertaCurricular = new InovarProfissionalDAL.DAL.CursoServiceNew().GetIDOfertaCurricularPelaOfertaTurno(idOfertaTurno);

            var fkLMAluno = new Dictionary<int, int>();
            var temposLetivos = new InovarProfissionalDAL.DAL.ProfessorWebServise().GetListaTemposLetivoSumarioDia(data.Date, idDisciplina, idTurma, idOfertaTurno);
            fkLMAluno = new InovarServices.Profissional.UtilsMatriculaService().GetFKLinhaMatriculaAluno_Situacao(lista.Select(x => x.FK_Aluno).ToList(), idTurma, idOfertaCurricular, "X");

            foreach (var l in lista)
            {
                if (fkLMAluno.ContainsKey(l.FK_Aluno))
                {
                    var listaTemp = new List<InovarProfissionalDAL.DALDTOs.DTOFaltasAlunoParaSumario>();
                    // This changes the DTO held in lista itself, so later calls on the same list
                    // see the reset PK and the swapped enrolment line; each call sets both fields
                    // again.
                    if (limpaPKFalta)
                    {
                        l.PK_LinhaMatriculaFalta = 0;
                        l.FK_LinhaMatricula = fkLMAluno[l.FK_Aluno];
                    }

                    listaTemp.Add(l);
                    foreach (var tempo in temposLetivos)
                    {
                        new InovarProfissionalDAL.DAL.ProfessorWebServise().GravaMarcacaoFaltasAlunos(listaTemp, data, tempo.PK_AnoLectivoTempoLectivo, tempo.HoraInicio, tempo.HoraTermo, user, "WEB", Log, tempo.FK_AnoLectivo, ip);
                    }
                }
            }
        }

        #endregion

        #region Preenchimentos de Model
        /// <summary>
        /// Subject id 0 reads the whole class; any other id reads only the students of that subject
        /// and offer-turn.
        /// </summary>
        private static List<AlunoModel> GetAlunos(int idTurma, DateTime data, int idDisc, int idOfertaTurno)
        {
            List<AlunoModel> alunos = new List<AlunoModel>();

            if (idDisc == 0)
                alunos = PreencheAlunosDaTurma(idTurma, data);
            else
                alunos = PreencheAlunos(idTurma, idDisc, idOfertaTurno);

            return alunos;
        }

        /// <summary>
        /// Verifica se a turma do professor está marcada com datas restritas (ordenada por datas de um horário)
        /// </summary>
        /// <param name="idTurma">Id da turma</param>
        /// <returns>Retorna true ou false esse código</returns>
        private static bool VerificarDatasRestritas(int idTurma)
        {
            IDadosExtraTurmaService dadosExtraTurmaService = new DadosExtraTurmaService();
            // GetDisciplinas uses a true result to offer the id-0 entry, and
            // GetDisciplinaTemposDia uses it to read periods from the dated timetable.
            ConfigTurmaSumario config = dadosExtraTurmaService.Get<ConfigTurmaSumario>(idTurma);

            return config.SumarioRestritoAoHorario;
        }


        /// <summary>
        /// Returns every class period that has a start time, not tied to a date, with year and
        /// offer-turn set to 0.
        /// </summary>
        private static List<TempoLetivoTurma> PreencheTemposTotais(int idTurma)
        {
            List<TempoLetivoTurma> lst = new List<TempoLetivoTurma>();
            var temposTurmaTotaisMarcacaoFaltas = new InovarServices.EnsinoBasico.TurmaServiceNovoLayout().DaTemposLectivosTurma(idTurma, false);

            foreach (var tempo in temposTurmaTotaisMarcacaoFaltas)
            {
                if (!new InovarServices.GLOBAL_.UtilService().Empty(tempo.HoraInicio))
                    lst.Add(new TempoLetivoTurma(tempo.PK_TempoLectivoTurma, 0, tempo.FK_Turma, 0, tempo.Tempo, tempo.HoraInicio, tempo.HoraTermo));
            }

            return lst;
        }
        /// <summary>
        /// Returns the timetable slots with a start time for one offer-turn on the given date; the
        /// casts expect those columns to hold ints.
        /// </summary>
        private static List<TempoLetivoTurma> PreencheTemposPresosAosHoraios(int idTurma, int idDisc, int idOfertaTurno, DateTime data)
        {
            List<TempoLetivoTurma> lst = new List<TempoLetivoTurma>();
            var ph = new InovarServices.GLOBAL_.UtilService();

            var horario = DaHorario(idTurma, idDisc, idOfertaTurno, data, null);

            foreach (System.Data.DataRow r in horario.Rows)
            {
                if (!ph.Empty(r["HoraInicio"]))
                    lst.Add(new TempoLetivoTurma((int)r["PKTempoLectivo"], 0, idTurma, 0, (int)r["TempoLectivo"], r["HoraInicio"].ToString(), r["HoraTermo"].ToString()));
            }

            return lst;
        }
        /// <summary>
        /// Same as the single-subject version over several offer-turns, but keeps each row's
        /// Fk_OfertaTurno in the fourth field where the single-subject version puts 0.
        /// </summary>
        private static List<TempoLetivoTurma> PreencheTemposPresosAosHoraiosParaODiaTodo(int idTurma, DateTime data, List<int> idsOfertaTurno)
        {
            List<TempoLetivoTurma> lst = new List<TempoLetivoTurma>();
            var ph = new InovarServices.GLOBAL_.UtilService();

            var horario = DaHorario(idTurma, 0, 0, data, idsOfertaTurno);

            foreach (System.Data.DataRow r in horario.Rows)
            {
                if (!ph.Empty(r["HoraInicio"]))
                    lst.Add(new TempoLetivoTurma((int)r["PKTempoLectivo"], 0, idTurma, (int)r["Fk_OfertaTurno"], (int)r["TempoLectivo"], r["HoraInicio"].ToString(), r["HoraTermo"].ToString()));
            }

            return lst;
        }

        /// <summary>
        /// Sorts the class by the school's alphabetical-order and process-number settings and shows
        /// the process number or the order number as the list number.
        /// </summary>
        private static List<AlunoModel> PreencheAlunosDaTurma(int idTurma, DateTime data)
        {
            List<AlunoModel> lst = new List<AlunoModel>();
            var alunos = new InovarServices.EnsinoBasico.TurmaServiceNovoLayout().DaListaAlunosTurma(idTurma, false).AsEnumerable();
            var configuracao = new Configuracao(Configuracao.Columns.Fk_Escola, 1);

            // alunos is passed by ref because the sorted sequence replaces it.
            InovarServices.GLOBAL_.UtilService.SetStudentsSorted(ref alunos, x => x.NomeAluno, x => x.Ordem, x => x.Processo, configuracao.OrdenarPautasAlfabeticamente, configuracao.NumeroNaPautaProcesso);

            foreach (var a in alunos)
            {
                lst.Add(new AlunoModel { IdAluno = a.PK_Aluno, IdTurma = a.FK_Turma, Nome = a.NomeAluno, Processo = a.Processo, IdLinhaMatricula = a.FK_LinhaMatricula, IdMatricula = a.FK_Matricula, NumeroAlunoPauta = configuracao.NumeroNaPautaProcesso ? a.Processo : a.Ordem });
            }

            return lst;
        }

        /// <summary>
        /// Same sorting and numbering as the whole-class version, limited to students of one
        /// subject and one offer-turn.
        /// </summary>
        private static List<AlunoModel> PreencheAlunos(int idTurma, int idDisc, int idOfertaTurno)
        {
            List<AlunoModel> lst = new List<AlunoModel>();
            var alunos = new InovarServices.EnsinoBasico.MatriculasNovoLayoutService().DaListaAlunosDaTurmaEDisciplina(idTurma, idDisc, new int[] { idOfertaTurno }.ToList(), true).AsEnumerable();

            var configuracao = new Configuracao(Configuracao.Columns.Fk_Escola, 1);

            InovarServices.GLOBAL_.UtilService.SetStudentsSorted(ref alunos, x => x.NomeAluno, x => x.Ordem, x => x.Processo, configuracao.OrdenarPautasAlfabeticamente, configuracao.NumeroNaPautaProcesso);

            foreach (var a in alunos)
            {
                lst.Add(new AlunoModel { IdAluno = a.PK_Aluno, IdTurma = a.FK_Turma, Nome = a.NomeAluno, Processo = a.Processo, IdLinhaMatricula = a.FK_LinhaMatricula, IdMatricula = a.FK_Matricula, NumeroAlunoPauta = configuracao.NumeroNaPautaProcesso ? a.Processo : a.Ordem });
            }

            return lst;
        }

        /// <summary>
        /// Subject 0 with offer-turn ids reads the class timetable across them; anything else reads
        /// one offer-turn. Because of the &amp;&amp; short-circuit, idsOfertaTurno is read only
        /// when idDisc is 0; PreencheTemposPresosAosHoraios passes null and reaches this only with
        /// a non-zero subject.
        /// </summary>
        private static System.Data.DataTable DaHorario(int idTurma, int idDisc, int idOfertaTurno, DateTime data, List<int> idsOfertaTurno)
        {
            System.Data.DataTable a;

            if (idDisc == 0 && idsOfertaTurno.Any())
                a = new InovarServices.EnsinoBasico.TurmaServiceNovoLayout().DaListaDatasETemposDoHorario(idTurma, idsOfertaTurno, data, data);
            else
                a = new InovarServices.EnsinoBasico.HorariosService().DaListaDatasETempos(idTurma, new int[] { idOfertaTurno }.ToList(), data, data);

            var strings = new List<DateTime>();

            // The first row for each distinct parsed date has Data replaced by the zero-padded
            // day-month-year string; rows whose value does not parse keep it.
            foreach (System.Data.DataRow r in a.Rows) //Ajustar data para o formato de pais
            {
                var s = new InovarServices.GLOBAL_.UtilService().TryGetValue(r["Data"], "");

                DateTime d = DateTime.Now;
                if (DateTime.TryParse(s, out d) && !strings.Contains(d))
                {
                    var v = d.To_ddmmyyyy_ZeroPadded();
                    r["Data"] = v;
                    r.AcceptChanges();
                    strings.Add(d);
                }
            }

            a.AcceptChanges(); //Chamo isto, para ao envia-lo para o JSON este não chorar
            return a;
        }
        #endregion

    }
}
