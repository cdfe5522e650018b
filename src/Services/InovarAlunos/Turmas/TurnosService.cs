/*
 * Lists, for a class, the subjects split into shifts, the students of one subject with their shift
 * numbers, and saves the students' shift assignments. Each public method branches on the app
 * value: the PROF value uses the professional-course data layer, and any other value uses the
 * basic-education layer. Both branches map their rows onto the same DisciplinaModel and AlunoTurno
 * shapes. Saving in the regular branch first clamps each shift number against the subject's
 * maximum. The professional branch looks up a per-year formula value when listing subjects.
 */
using galnevex.API.Models;
using galnevex.Services.Extensions;
using galnevex.Services.Responses;
using InovarDal.DALENSINOBASICO;
using InovarDal.DataAcessFactorys;
using InovarProfissionalDAL.DAL;
using InovarServices.DALDTOs;
using InovarServices.EnsinoBasico;
using InovarServices.GLOBAL_;
using System.Collections.Generic;
using System.Linq;

namespace galnevex.API.Services.InovarAlunos.Turmas
{
    public class TurnosService
    {
        /// <summary>
        /// Only the PROF app value selects the professional path; every other value, including
        /// unknown ones, is treated as regular.
        /// </summary>
        public static Result<List<DisciplinaModel>> GetDisciplinasComTurnos(int idTurma, int app, int anoLetivo)
        {
            if (app == (int)InovarMais.Core.Shared.AppItem.PROF)
            {
                return GetDisciplinasProfissional(idTurma, anoLetivo);
            }
            else
            {
                return GetDisciplinasRegular(idTurma);
            }
        }

        private static Result<List<DisciplinaModel>> GetDisciplinasRegular(int idTurma)
        {
            if (idTurma == 0)
            {
                return Result<List<DisciplinaModel>>.FromError();
            }
            TurmaServiceNovoLayout servicesRegular = new TurmaServiceNovoLayout();
            var dados = servicesRegular.DaListaDisciplinasTurma(idTurma, false, false);
            if (dados == null || !dados.Any())
            {
                return Result<List<DisciplinaModel>>.FromError();
            }
            // Only subjects with Turno above 1 are returned, i.e. subjects split into two or more
            // shifts; a class whose subjects all have one shift yields an Ok result with an empty
            // list, while no subjects at all yields an error.
            return Result<List<DisciplinaModel>>.FromOk(dados.Where(x => x.Turno > 1).Select(x => new DisciplinaModel
            {
                IdDisciplina = x.PK_Disciplina,
                NomeExtenso = x.Disciplina,
                NomeReduzido = x.DisciplinaNomeReduzido,
                IdOfertaCurricular = x.FK_OfertaCurricular,
                Turno = x.Turno
            }).ToList());
        }

        private static Result<List<DisciplinaModel>> GetDisciplinasProfissional(int idTurma, int anoLetivo)
        {
            if (idTurma == 0)
            {
                return Result<List<DisciplinaModel>>.FromError();
            }
            InovarProfissionalDAL.DAL.TurmaService servicesProfissional = new InovarProfissionalDAL.DAL.TurmaService();
            // The professional layer needs the year's formula value for minutes per teaching
            // period, resolved by GetValorFormulaParaMinutosTempoLectivo below.
            var dados = servicesProfissional.DaListaDisciplinasTurma(idTurma, GetValorFormulaParaMinutosTempoLectivo(anoLetivo), false);
            if (dados == null || !dados.Any())
            {
                return Result<List<DisciplinaModel>>.FromError();
            }
            // Turno is converted with ToInt before the same "more than one shift" filter, since
            // this layer does not supply it as an int as the regular layer does.
            return Result<List<DisciplinaModel>>.FromOk(dados.Where(x => x.Turno.ToInt() > 1).Select(x => new DisciplinaModel
            {
                IdDisciplina = x.Pk_Disciplina,
                NomeExtenso = x.NomeExtenso,
                NomeReduzido = x.NomeAbreviado,
                IdOfertaCurricular = x.Pk_OfertaCurricular,
                Turno = x.Turno.ToInt()
            }).ToList());
        }

        public static Result<List<AlunoTurno>> GetAlunosPorDisciplinaTurnos(int idOfertaCurricular, int idTurma, int app)
        {
            if (app == (int)InovarMais.Core.Shared.AppItem.PROF)
            {
                return GetAlunosPorDisciplinaProfissional(idOfertaCurricular, idTurma);
            }
            return GetAlunosPorDisciplinaRegular(idOfertaCurricular);
        }

        private static Result<List<AlunoTurno>> GetAlunosPorDisciplinaRegular(int idOfertaCurricular)
        {
            if (idOfertaCurricular == 0)
            {
                return Result<List<AlunoTurno>>.FromError();
            }
            TurmaServiceNovoLayout services = new TurmaServiceNovoLayout();
            var dados = services.DaListaAlunosTurmaEDisciplinaParaTurnos(idOfertaCurricular);
            if (dados == null || !dados.Any())
            {
                return Result<List<AlunoTurno>>.FromError();
            }
            // School-level ordering settings are read for school 1 and decide both the sort order
            // and which number is shown as the class number.
            var config = new InovarDal.DALENSINOBASICO.Configuracao(InovarDal.DALENSINOBASICO.Configuracao.Columns.Fk_Escola, 1);
            // The list is sorted in place (hence ref) by name, class order number or process
            // number, according to the two configuration flags.
            InovarServices.GLOBAL_.UtilService.SetStudentsSorted(ref dados,
                x => x.Nome, x => x.NumeroOrdemTurma, x => x.Processo,
                config.OrdenarPautasAlfabeticamente, config.NumeroNaPautaProcesso);
            // When NumeroNaPautaProcesso is set, NumeroOrdemTurma carries the process number
            // instead of the class order number, so callers always read the displayed number from
            // one field.
            return Result<List<AlunoTurno>>.FromOk(dados.Select(x => new AlunoTurno
            {
                IdAluno = x.PK_Aluno,
                Processo = x.Processo,
                Nome = x.Nome,
                NumeroOrdemTurma = config.NumeroNaPautaProcesso ? x.Processo : x.NumeroOrdemTurma,
                NumeroTurno = x.NumeroTurno,
                IdLinhaMatricula = x.FK_LinhaMatricula,
                IdMatricula = x.FK_Matricula,
                IdOfertaTurno = x.FK_OfertaTurno
            }).ToList());
        }

        private static Result<List<AlunoTurno>> GetAlunosPorDisciplinaProfissional(int idOfertaCurricular, int idTurma)
        {
            if (idOfertaCurricular == 0)
            {
                return Result<List<AlunoTurno>>.FromError();
            }
            InovarProfissionalDAL.DAL.TurmaService services = new InovarProfissionalDAL.DAL.TurmaService();
            var dados = services.DaListaAlunosTurmaTurno(idTurma, idOfertaCurricular);
            if (dados == null || !dados.Any())
            {
                return Result<List<AlunoTurno>>.FromError();
            }
            var config = new InovarProfissionalDAL.DAL.Configuracao(InovarProfissionalDAL.DAL.Configuracao.Columns.Fk_Escola, 1);
            InovarServices.GLOBAL_.UtilService.SetStudentsSorted(ref dados,
                x => x.Nome_Aluno, x => x.Numero_Ordem, x => x.Numero_Processo,
                config.OrdemPautasAlfabetica, config.NumeroNaPautaProcesso);
            // Unlike the regular mapping, IdOfertaTurno is not filled here and keeps its default
            // value.
            return Result<List<AlunoTurno>>.FromOk(dados.Select(x => new AlunoTurno
            {
                IdAluno = x.FK_Aluno,
                Processo = x.Numero_Processo,
                Nome = x.Nome_Aluno,
                NumeroOrdemTurma = config.NumeroNaPautaProcesso ? x.Numero_Processo : x.Numero_Ordem,
                NumeroTurno = x.Numero_Turno,
                IdLinhaMatricula = x.PK_LinhaMatricula,
                IdMatricula = x.FK_Matricula
            }).ToList());
        }

        /// <summary>
        /// A null argument falls through to SaveRegular, which returns the error result.
        /// </summary>
        public static Result SaveDistribuicaoTurnos(TurnosToSave turnos, string userName, string userIp)
        {
            if (turnos != null && turnos.App == (int)InovarMais.Core.Shared.AppItem.PROF)
            {
                return SaveProfissional(turnos, userName, userIp);
            }
            return SaveRegular(turnos, userName, userIp);
        }

        private static Result SaveRegular(TurnosToSave turnos, string userName, string userIp)
        {
            if(turnos == null || !turnos.Alunos.Any())
            {
                return Result.FromError();
            }
            List<DTOAlunoDaTurmaParaTurno> dados = new List<DTOAlunoDaTurmaParaTurno>();
            TurmaServiceNovoLayout serviceRegular = new TurmaServiceNovoLayout();
            // This call runs before the save and outside the try, so an exception from it
            // propagates to the caller instead of becoming an error result.
            serviceRegular.ApagarOfertasTurnoRepetidas();
            var idOfertaCurricular = turnos.IdOfertaCurricular;

            foreach (var item in turnos.Alunos)
            {
                // Each submitted shift number is clamped by CorrigeTurnos before saving; the
                // maximum is looked up again for every student.
                var turno = CorrigeTurnos(item.NumeroTurno, idOfertaCurricular);
                var dadosToSave = new DTOAlunoDaTurmaParaTurno(item.IdAluno, item.Nome, item.Processo, item.IdMatricula, item.IdLinhaMatricula, item.IdOfertaTurno, turno, item.NumeroOrdemTurma);
                dados.Add(dadosToSave);
            }
            try
            {
                serviceRegular.GravaTurnosAlunosTurma(dados,
                    idOfertaCurricular, userName, userIp);
                return Result.FromOk();
            }
            catch
            {
                return Result.FromError("Não foi possível efetuar a gravação. Por favor, tente novamente.");
            }
            
        }

        private static Result SaveProfissional(TurnosToSave turnos, string userName, string userIp)
        {
            if (turnos == null || !turnos.Alunos.Any())
            {
                return Result.FromError();
            }
            InovarProfissionalDAL.DAL.TurmaService serviceProfissional = new InovarProfissionalDAL.DAL.TurmaService();
            try
            {
                // Each student is written with its own call and unclamped shift number; if one
                // call throws, the students already written stay written and the result is an
                // error.
                foreach (var item in turnos.Alunos)
                {
                    serviceProfissional.GravaTurnoAluno(item.IdLinhaMatricula, turnos.IdOfertaCurricular, 
                        item.NumeroTurno, userName, userIp);
                }
                return Result.FromOk();
            }
            catch
            {
                return Result.FromError("Não foi possível efetuar a gravação. Por favor, tente novamente.");
            }
        }

        /// <summary>
        /// Reads the maximum number of shifts for a subject offer from the basic-education layer;
        /// the professional save path does not use it.
        /// </summary>
        public static int GetNumMaxTurnos(int idOfertaCurricular)
        {
            return new InovarServices.EnsinoBasico.TurmaService().DaNumeroMaximoTurnosPelaOfertaCurricular(idOfertaCurricular);
        }

        #region Métodos partilhados

        /// <summary>
        /// Maps an unassigned shift (0) to shift 1 and caps values above the maximum. For example,
        /// with a maximum of 2: 0 becomes 1, 2 stays 2, and 3 becomes 2.
        /// </summary>
        private static int CorrigeTurnos(int turno, int idOfertaCurricular)
        {
            int numeroMaximoTurnosPorOferta = GetNumMaxTurnos(idOfertaCurricular);
            if(turno == 0)
            {
                return 1;
            }
            else if (turno > numeroMaximoTurnosPorOferta)
            {
                return numeroMaximoTurnosPorOferta;
            }
            return turno;
        }

        /// <summary>
        /// Builds a year-to-value table for school 1 and returns that year's entry. For a year
        /// missing from the table, a year before 2012 gets 0.75, so 2010 gives 0.75, and 2012 or
        /// later gets 50.
        /// </summary>
        private static double GetValorFormulaParaMinutosTempoLectivo(int anoLetivo)
        {
            var codigoEscola = new InovarServices.GLOBAL_.EscolaService().DaCodigoEscolaMISI(1).ToString();
            var valorFormula = new InovarProfissionalDAL.DAL.UtilService().ConstroiValorFormulaParaMinutosTempoLectivo(1, codigoEscola);
            if (valorFormula.ContainsKey(anoLetivo))
            {
                return valorFormula[anoLetivo];
            }
            else if (anoLetivo < 2012)
            {
                return 0.75;
            }
            else
            {
                return 50;
            }
        }

        #endregion
    }
}
