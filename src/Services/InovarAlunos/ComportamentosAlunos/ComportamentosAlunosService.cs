/*
 * Static API methods for student behaviour records: listing, grade lookup, student search, saving
 * and deleting. Each one checks its input, calls ComportamentoAlunoService and wraps the outcome
 * in a Result. Listed records carry CanEdit and CanDelete flags from the same validation methods
 * that Save and Eliminar call. For non-admins, listing builds a map from application to class ids,
 * which MapToModel uses to decide whether the teacher counts as class director for each record.
 */
using InovarDal.DataStructRegular.ConfigTurmaComportamento;
using InovarMais.Core.Shared;
using InovarServices;
using InovarServices.AppServices.InovarApp;
using InovarServices.DALDTOs;
using InovarServices.EnsinoBasico;
using InovarServices.GLOBAL_;
using InovarProfissionalDAL.DAL;
using galnevex.API.Models;
using galnevex.API.Models.ComportamentosAlunos;
using galnevex.Services.Extensions;
using galnevex.Services.Responses;
using System;
using System.Collections.Generic;
using System.Linq;
using TurmaService = InovarProfissionalDAL.DAL.TurmaService;
using AlunoService = InovarServices.GLOBAL_.AlunoService;

namespace galnevex.API.Services.InovarAlunos.ComportamentosAlunos
{
	public class ComportamentosAlunosService
	{

		/// <summary>
		/// Rejects a non-positive year, then both dates, which are parsed as yyyy-MM-dd; a null
		/// parse result returns an error. Admins get every record of the year in the range. Others
		/// get records filtered by their user and, when any class ids were found, by those ids
		/// grouped per application.
		/// </summary>
		public static Result<List<ComportamentoAlunoModel>> GetLista(int anoLetivo, string dataInicio, string dataFim, int idProfessor, int idUtilizador, bool isAdmin)
		{
			if (anoLetivo <= 0)
				return Result<List<ComportamentoAlunoModel>>.FromError("Parâmetros inválidos.");

            DateTime? inicio = dataInicio.ToDateNullable("yyyy-MM-dd");
            DateTime? fim = dataFim.ToDateNullable("yyyy-MM-dd");

            if (!inicio.HasValue || !fim.HasValue)
				return Result<List<ComportamentoAlunoModel>>.FromError("Datas inválidas.");

			ComportamentoAlunoService service = new ComportamentoAlunoService();
			if (isAdmin)
			{
				List<DTOComportamentoAluno> todos = service.GetComportamentosAlunosPorAnoLetivo(anoLetivo, inicio, fim);
                // Admins pass a null class map, so MapToModel never marks their rows as a
                // director's; the admin flag goes to both permission checks instead.
                return Result<List<ComportamentoAlunoModel>>.FromOk(todos.Select(x => MapToModel(x, idProfessor, idUtilizador, isAdmin, null)).ToList());
			}

			// Keys are applications and values are the teacher's class ids. The map stays empty
			// when idProfessor is 0 or no ids come back, and an empty map is sent to the query as
			// null.
			Dictionary<AppItem, List<int>> idsTurmas = new Dictionary<AppItem, List<int>>();

			if (idProfessor > 0)
			{
				// Ids from ProfessorService go under DOCENTE; a null or empty list adds no key.
				List<int> dtDocente = new ProfessorService().DaListaPKTurmasProfDT(idProfessor, anoLetivo); if (dtDocente != null && dtDocente.Any()) { idsTurmas[AppItem.DOCENTE] = dtDocente; }

				// Only when the professional subsystem is present are ids from
				// GetTurmasDirectorTurmaNoAnoLectivo looked up, and they are stored under
				// PROFISSIONAL.
				if (SubSistema.TemProfissional())
				{
					TurmaWebService turmaWebService = new TurmaWebService();
					List<int> idsTurmasDirector = turmaWebService.GetTurmasDirectorTurmaNoAnoLectivo(anoLetivo, idProfessor);
					if (idsTurmasDirector != null && idsTurmasDirector.Any()) { idsTurmas[AppItem.PROFISSIONAL] = idsTurmasDirector; }
				}
			}

			List<DTOComportamentoAluno> list = service.GetComportamentosAlunosPorUtilizador(anoLetivo, idUtilizador, inicio, fim, idsTurmas.Any() ? idsTurmas : null);
			return Result<List<ComportamentoAlunoModel>>.FromOk(list.Select(x => MapToModel(x, idProfessor, idUtilizador, isAdmin, idsTurmas)).ToList());
		}

        /// <summary>
        /// The int app is cast to AppItem without a range check, since C# allows any integer in an
        /// enum cast. Each grade from the class's behaviour configuration keeps its grade,
        /// description and active flag, with Positiva copied to Positivo.
        /// </summary>
        public static Result<List<GrauComportamentoModel>> GetGraus(int app, int idTurma)
        {
            if (idTurma <= 0)
                return Result<List<GrauComportamentoModel>>.FromError("Turma inválida.");

            AppItem appItem = (AppItem)app;
            ComportamentoAlunoService service = new ComportamentoAlunoService();
            ConfiguracaoTurmaComportamento config = service.GetConfigDadosExtraTurmaComportamento(appItem, idTurma);
            List<GrauComportamentoModel> list = config.GetGraus().Select(g => new GrauComportamentoModel
            {
                Grau = g.Grau,
                Descricao = g.Descricao,
                Positivo = g.Positiva,
                Ativo = g.Ativo
            }).ToList();
            return Result<List<GrauComportamentoModel>>.FromOk(list);
        }
        /// <summary>
        /// A blank text or non-positive year returns an empty successful list, not an error.
        /// Trimmed text that parses as an int is searched as a process number, so "  1234 " finds
        /// process 1234, while "12a" goes to the name search. Both branches map rows the same way.
        /// </summary>
        public static Result<List<AlunoPesquisado>> PesquisaAlunos(int anoLetivo, string texto)
        {
            if (string.IsNullOrWhiteSpace(texto) || anoLetivo <= 0)
                return Result<List<AlunoPesquisado>>.FromOk(new List<AlunoPesquisado>());

            List<AlunoPesquisado> lista;
            if (int.TryParse(texto.Trim(), out int processo))
            {
                List<DTOProcuraAlunos> dt = new AlunoService().DaAlunosProcuraPorProcessos(new List<int> { processo }, anoLetivo);
                lista = dt.Select(x => new AlunoPesquisado
                {
                    Ano                = x.Ano,
                    AppItem            = (int)x.AppItem,
                    Escola             = x.Escola,
                    IdAluno            = x.PK_Aluno,
                    IdMatricula        = x.FK_Matricula,
                    IdTurma            = x.FK_Turma,
                    Nome               = x.Nome,
                    Processo           = x.Processo,
                    ResultadoProcura   = x.ResultadoProcura,
                    Turma              = x.Turma
                }).ToList();
            }
            else
            {
                List<DTOProcuraAlunos> dt = new AlunoService().DaAlunosProcuraPorNome(texto.Trim(), anoLetivo);
                lista = dt.Select(x => new AlunoPesquisado
                {
                    Ano                = x.Ano,
                    AppItem            = (int)x.AppItem,
                    Escola             = x.Escola,
                    IdAluno            = x.PK_Aluno,
                    IdMatricula        = x.FK_Matricula,
                    IdTurma            = x.FK_Turma,
                    Nome               = x.Nome,
                    Processo           = x.Processo,
                    ResultadoProcura   = x.ResultadoProcura,
                    Turma              = x.Turma
                }).ToList();
            }

            // Só considerar alunos com matrícula no ano letivo (FK_Turma preenchido)
            return Result<List<AlunoPesquisado>>.FromOk(lista.Where(x => x.IdTurma > 0).ToList());
        }

		/// <summary>
		/// Id 0 means a new record owned by the calling user. Any other id must match a stored
		/// record, whose original IdUtilizador is kept so an edit does not change the author. Data
		/// is validated before permissions, so a malformed request reports its data error first.
		/// The record is written only when both checks pass.
		/// </summary>
		public static Result<int> Save(ComportamentoAlunoModel model, int idProfessor, int idUtilizador, bool isAdmin, string user, string ip)
		{
			if (model == null)
				return Result<int>.FromError("Dados inválidos.");

			ComportamentoAlunoService service = new ComportamentoAlunoService();
			int idUtilizadorRegisto = idUtilizador;
			if (model.Id != 0)
			{
				DTOComportamentoAluno existente = service.GetComportamentoById(model.Id);
				if (existente == null)
					return Result<int>.FromError("Registo não encontrado.");
				idUtilizadorRegisto = existente.IdUtilizador;
			}

			AppItem appItem = (AppItem)model.App;
			// The client's Hora becomes HoraInicio, and HoraTermo is always sent as an empty
			// string.
			DTOComportamentoAluno dto = new DTOComportamentoAluno
			{
				Pk_MatriculaComportamentoAluno = model.Id,
				Fk_Matricula = model.IdMatricula,
				FK_Aluno = model.IdAluno,
				FK_Turma = model.IdTurma,
				FK_Disciplina = model.IdDisciplina,
				AppItem = appItem,
				AnoLetivo = model.AnoLetivo,
				Data = model.Data,
				HoraInicio = model.Hora,
				HoraTermo = string.Empty,
				Local = model.Local,
				IdUtilizador = idUtilizadorRegisto,
				Comportamento = model.Comportamento,
				Grau = model.Grau,
				Grau_Descricao = model.GrauDescricao,
				Grau_Positivo = model.GrauPositivo,
				ConhecimentoDirecao = model.CcDirecao,
				DisponivelEE = model.DisponivelEE
			};

			ValidationResult r = ComportamentoAlunoService.ValidaDadosComportamentoAlunoParaGravar(dto);
			if (!r.IsValid)
				return Result<int>.FromError(r.Message);

			r = ComportamentoAlunoService.ValidaPermissoesComportamentoAlunoParaEditar(isAdmin, idProfessor, dto, idUtilizador);
			if (!r.IsValid)
				return Result<int>.FromError(r.Message);

			int id = service.GravaMatriculaComportamentoAluno(dto, user, ip);

			return Result<int>.FromOk(id);
		}

		/// <summary>
		/// Returns an error if the record is missing. Director status comes from TurmaService for
		/// the record's application and class, and it feeds both the delete check and the deletion
		/// call. The email configuration for that application is read before
		/// TryApagaComportamentoAlunoComEmailDirecao runs, and a failure returns its message.
		/// </summary>
		public static Result Eliminar(int id, int idProfessor, int idUtilizador, bool isAdmin, string user, string ip)
		{
			ComportamentoAlunoService service = new ComportamentoAlunoService();
			DTOComportamentoAluno dto = service.GetComportamentoById(id);
			if (dto == null)
				return Result.FromError("Registo não encontrado.");

			bool isDiretorTurma = TurmaService.IsDiretorTurma(idProfessor, dto.AppItem, dto.FK_Turma);
			ValidationResult r = ComportamentoAlunoService.ValidaPodeApagarComportamentoAluno(dto, idProfessor, isAdmin, isDiretorTurma, idUtilizador);
			if (!r.IsValid)
				return Result.FromError(r.Message);

			EmailConfig emailConfig = InovarAppHelper.GetConfigEmail(dto.AppItem);
			r = service.TryApagaComportamentoAlunoComEmailDirecao(dto, idProfessor, isAdmin, isDiretorTurma, emailConfig, idUtilizador, user, ip);
			if (!r.IsValid)
				return Result.FromError(r.Message);

			return Result.FromOk();
		}

		/// <summary>
		/// Runs both permission validations once per record, so n records cost 2n checks. isDT
		/// holds only when the map has the record's application and that list contains its class.
		/// With DOCENTE mapped to [12, 15], a DOCENTE record in class 15 counts and one in class 20
		/// does not. Only the delete check uses isDT.
		/// </summary>
		private static ComportamentoAlunoModel MapToModel(DTOComportamentoAluno x, int idProfessor, int idUtilizador, bool isAdmin, Dictionary<AppItem, List<int>> turmasDT)
		{
			bool isDT = turmasDT != null && turmasDT.ContainsKey(x.AppItem) && turmasDT[x.AppItem].Contains(x.FK_Turma);
			bool canEdit = ComportamentoAlunoService.ValidaPermissoesComportamentoAlunoParaEditar(isAdmin, idProfessor, x, idUtilizador).IsValid;
			bool canDelete = ComportamentoAlunoService.ValidaPodeApagarComportamentoAluno(x, idProfessor, isAdmin, isDT, idUtilizador).IsValid;
			return new ComportamentoAlunoModel
			{
				Id = x.Pk_MatriculaComportamentoAluno,
				IdMatricula = x.Fk_Matricula,
				IdAluno = x.FK_Aluno,
				IdTurma = x.FK_Turma,
				IdDisciplina = x.FK_Disciplina,
				IdProfessor = x.Fk_Professor,
				App = (int)x.AppItem,
				AnoLetivo = x.AnoLetivo,
				AlunoNome = x.AlunoNome,
				AlunoProcesso = x.AlunoProcesso,
				Turma = x.Turma,
				Ano = x.TurmaAno,
				Data = x.Data,
				Hora = x.HoraInicio,
				Local = x.Local,
				IdUtilizador = x.IdUtilizador,
				Grau = x.Grau,
				GrauDescricao = x.Grau_Descricao,
				GrauPositivo = x.Grau_Positivo,
				Comportamento = x.Comportamento,
				Utilizador = x.Utilizador,
				Professor = x.ProfessorNomeReduzido,
				CcDirecao = x.ConhecimentoDirecao,
				DisponivelEE = x.DisponivelEE,
				CanEdit = canEdit,
				CanDelete = canDelete
			};
		}
	}
}
