/*
 * Provides class data to the API. It covers the classes a user can see in a school year, whether a
 * class uses semesters, whether a teacher directs a class, the class's active assessment period,
 * and the lesson slots for a class on a date. Each method calls the school services and maps their
 * records into API models wrapped in Result. GetTurmas and GetTemposByConfigTurma return an error
 * Result for invalid input, and GetTurmas also does so when no class is found.
 */
using galnevex.API.InovarAlunos.Security;
using galnevex.API.Models;
using galnevex.Services.Responses;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web.Http;
using InovarDal.DataAcessFactorys;
using InovarMais.Core;
using InovarDal.DataStructBase;
using InovarDal.DataStructRegular;
using InovarMais.Core.Exceptions;
using System.Dynamic;
using InovarServices.GLOBAL_;
using InovarMais.Core.Persistence.Repository;
using InovarMais.Core.Interfaces;
using InovarDal.DAL;
using InovarDal;
using Microsoft.Web.Http;
using System.Net.Http;
using System.Net.Http.Headers;
using static InovarMais.Core.Globals;
using Swashbuckle.Swagger.Annotations;
using InovarServices;
using InovarServices.EnsinoBasico;
using ServiceStack.OrmLite;
using SubSonic;
using InovarMais.Core.Shared.Classes.Communications;
using InovarMais.Core.Shared.Classes.Utilities;
using MembershipRolesProfiles.Service;
using InovarDal.IdentOrmModel;
using MembershipRolesProfiles.Models.Membership;
using galnevex.Services.Managers;
using galnevex.Services.Integrations.Moodle;
using InovarProfissionalDAL.DAL;
using InovarServices.Semestres;
using DALDTOs = InovarServices.DALDTOs;

namespace galnevex.API.Services.InovarAlunos
{
    public class TurmasService
    {
        /// <summary>
        /// Builds and returns a list of the school's classes. 
        /// </summary>
        /// <param name="anoLetivo"></param>
        /// <returns type="List[Turma]">
        /// List of classes registered in the school.
        /// </returns> 
        public static Result<List<Models.TurmaModel>> GetTurmas(int anoLetivo, int userId)
        {
            // A non-positive school year is rejected before any lookup; the year is passed below
            // as both the start and the end year.
            if (anoLetivo <= 0)
            {
                return Result<List<Models.TurmaModel>>.FromError("");
            }
            // The professional-courses flag is read only when the subsystem has professional
            // education. It comes from the configuration row whose school key is 1, and otherwise
            // stays false.
            bool temProfissional = false;
            if (SubSistema.TemProfissional())
            {
                var configP = new Configuracao(Configuracao.Columns.Fk_Escola, 1);
                temProfissional = configP.AnoCurricular123;
            }
            // Lists the classes visible to this user for the single year. The other arguments are
            // fixed filter flags, with the professional flag passed last.
            List<DALDTOs.DTOTurmas> turmasBD = new InovarServices.GLOBAL_.TurmaService().DaListaTurmasParaUtilizador(1, anoLetivo, anoLetivo, userId, 0, true, false, false, false, false, temProfissional);
            // An empty list gives an error Result, not an empty successful one.
            if (!turmasBD.Any())
            {
                return Result<List<Models.TurmaModel>>.FromError("");
            }
            List<Models.TurmaModel> dto = new List<Models.TurmaModel>();
            foreach (DALDTOs.DTOTurmas c in turmasBD)
            {
                // verificar qual organização para esta turma
                int idOrg = 0;
                // The organisation id depends on how the class is evaluated. Semester classes read
                // it from their stored semester configuration and keep 0 when none is stored;
                // other classes use the year's classic-periods organisation.
                if (MomentosAvaliacaoHelper.VerificaTurmaUsaSemestres(c.PK_Turma, c.AppItem_))
                {
                    var cfSemestres = ((IDadosExtraTurmaService)new DadosExtraTurmaService()).Get<ConfigTurmaAvaliacaoSemestres>(c.PK_Turma);
                    if (cfSemestres != null)
                    {
                        idOrg = cfSemestres.IdOrganizacao;
                    }
                }
                else
                {
                    // This lookup depends only on the school year, so every non-semester class
                    // gets the same id. A non-positive result leaves idOrg at 0.
                    var idOrgClassico = OrganizacaoFactory.GetIdByAnoLetivoETipo(anoLetivo, (InovarDal.IdentOrmModel.Organizacao.TipoOrganizacao)TipoOrganizacao.PeriodosClassicos);
                    if (idOrgClassico > 0)
                    {
                        idOrg = idOrgClassico;
                    }
                }

                dto.Add(new Models.TurmaModel
                {
                    AnoEscolar = c.AnoEscolar,
                    AnoLectivo = c.AnoLectivo,
                    AppItem = c.AppItem_,
                    Curso = c.Curso,
                    DiaSemanaAtende_DT = c.DiaSemanaAtende_DT,
                    HoraInicioAtendimentoDT = c.HoraInicioAtendimentoDT,
                    HoraTermoAtendimentoDT = c.HoraTermoAtendimentoDT,
                    IdAno = c.FK_Ano,
                    IdCurso = c.FK_Curso,
                    IdDirectorTurma = c.FK_DirectorTurma,
                    IdEscolaAgrupamento = c.FK_EscolaAgrupamento,
                    IdGestor = c.FK_Gestor,
                    IdNivelEnsino = c.FK_NivelEnsino,
                    IdProfessorSecretario = c.FK_ProfessorSecretario,
                    IDQuestionarioCaracterizacao = c.IDQuestionarioCaracterizacao,
                    IdSubDirectorTurma = c.FK_SubDirectorTurma,
                    IdTurma = c.PK_Turma,
                    MigrouTurmaNovoAno = c.MigrouTurmaNovoAno,
                    ModalidadeEnsino = c.ModalidadeEnsino_,
                    NomeAnoEscolarFinal = c.NomeAnoEscolarFinal,
                    NomeEscola = c.NomeEscola,
                    NomeTurma = c.NomeTurma,
                    IdOrganizacao = idOrg
                });
            }
            return Result<List<Models.TurmaModel>>.FromOk(dto);
        }

        /// <summary>
        /// The integer app is cast to the AppItem enum before the semester check.
        /// </summary>
        public static bool TurmaUsaSemestres(int idTurma, int app)
        {
            return MomentosAvaliacaoHelper.VerificaTurmaUsaSemestres(idTurma, (InovarMais.Core.Shared.AppItem)app);
        }

        public static bool VerificaSeDT(int idTurma, int idProf)
        {
            return new TurmaServiceNovoLayout().VerificaDirectorTumaDaTurma(idTurma, idProf);
        }

        /// <summary>
        /// Copies the id, dates and names from the moment the class's helper reports as active.
        /// IsSemestres is computed separately from the app argument, which that helper never
        /// receives.
        /// </summary>
        public static Result<Models.PeriodoLetivoModel> MomentoAtivoTurma(int idTurma, int app)
        {
            var momentos = new MomentosDeAvaliacaoHelper(idTurma);
            var periodoLectivo = momentos.GetMomentoAtivo();

            var periodo = new Models.PeriodoLetivoModel
            {
                IdPeriodo = periodoLectivo.Id,
                Ativo = periodoLectivo.Ativo,
                IsSemestres = MomentosAvaliacaoHelper.VerificaTurmaUsaSemestres(idTurma, (InovarMais.Core.Shared.AppItem)app),
                PeriodoClassico = periodoLectivo.PeriodoClassico,
                Abreviatura = periodoLectivo.DesignacaoCurta,
                Descricao = periodoLectivo.Designacao,
                Inicio = periodoLectivo.Inicio,
                Fim = periodoLectivo.Fim
            };

            return Result<Models.PeriodoLetivoModel>.FromOk(periodo);
        }

        /// <summary>
        /// Builds the lesson slots a summary can be attached to for a class on a date. A class id
        /// of 0 is rejected with a message.
        /// </summary>
        public static Result<List<Models.TempoLetivoSimples>> GetTemposByConfigTurma(int idTurma, DateTime data)
        {
            if (idTurma == 0)
            {
                return Result<List<Models.TempoLetivoSimples>>.FromError("Não foi possível carregar os dados.");
            }

            List<Models.TempoLetivoSimples> lTemposLetivo = new List<Models.TempoLetivoSimples>();
            string _TodoODia = "Todo o dia";
            // Slot 0, labelled all day for both start and end, is always the first entry,
            // whichever source fills the rest.
            lTemposLetivo.Add(new Models.TempoLetivoSimples { Tempo = 0, HoraInicio = _TodoODia, HoraFim = _TodoODia });

            var configTurma = ((IDadosExtraTurmaService)new DadosExtraTurmaService()).Get<ConfigTurmaSumario>(idTurma);
            // When summaries are restricted to the timetable, the slots come from that day's
            // timetable, so a date is required. Otherwise they come from the class's configured
            // periods and the date is ignored.
            if (configTurma.SumarioRestritoAoHorario)
            {
                if (data == DateTime.MinValue)
                {
                    return Result<List<Models.TempoLetivoSimples>>.FromError("Não foi possível carregar os dados.");
                }
                // obter os tempos letivos com base do horário
                var temposLectivos = new HorariosService().Get_TemposLectivosTurmaDoDia(data, idTurma);
                foreach (var tempo in temposLectivos)
                {
                    lTemposLetivo.Add(new Models.TempoLetivoSimples { Tempo = tempo.Tempo, HoraInicio = tempo.HoraInicio, HoraFim = tempo.HoraTermo });
                }
            }
            else
            {
                // obter tempos letivos com base na config da turma
                var temposLectivos = new TurmaServiceNovoLayout().DaTemposLectivosTurma(idTurma, false);
                foreach (var tempo in temposLectivos)
                {
                    // Configured periods without a start time are skipped. Example: periods 1, 2
                    // and 3, where 3 has a blank start, give slots 0, 1 and 2.
                    if (!string.IsNullOrWhiteSpace(tempo.HoraInicio))
                    {
                        lTemposLetivo.Add(new Models.TempoLetivoSimples { Tempo = tempo.Tempo, HoraInicio = tempo.HoraInicio, HoraFim = tempo.HoraTermo });
                    }
                }
            }
            return Result<List<Models.TempoLetivoSimples>>.FromOk(lTemposLetivo);
        }

    }
}
