/*
 * Reads, saves and recalculates per-moment previstas counts for a semester-based turma in one of
 * two modes: one global count per moment, or one count per subject offering (idOfertaTurno).
 * GetPrevistas builds the view model from the two calculator classes plus an ordered moment list,
 * and Save maps a posted model back to the calculator types and hands it on. Calcular recomputes
 * counts for the requested moments from each moment's date range and returns them for review or,
 * in bulk mode, saves them at once. Every method is static and keeps no state; GetPrevistas and
 * Calcular look up the mode through PrevistasTurmaService, while Save follows the model's flag.
 */
using InovarDal.DataStructRegular;
using InovarDal.IdentOrmModel;
using InovarServices;
using InovarServices.Semestres;
using System;
using System.Collections.Generic;
using System.Linq;

namespace galnevex.API.Services.InovarAlunos.Turmas.AulasPrevistas
{
    public class PrevistasSemestraisService
    {
        /// <summary>
        /// Returns an error with an empty message when idTurma is 0. In global mode GlobalSemestre
        /// is filled and DisciplinasSemestre is an empty list rather than null; otherwise
        /// GlobalSemestre is null. Either part therefore tells the caller which mode applied, along
        /// with IsPrevistasGlobais.
        /// </summary>
        public static galnevex.Services.Responses.Result<Models.Turmas.AulasPrevistas.PrevistasTurmaResult> GetPrevistas(int idTurma)
        {
            if (idTurma == 0)
                return galnevex.Services.Responses.Result<Models.Turmas.AulasPrevistas.PrevistasTurmaResult>.FromError(string.Empty);

            bool isPrevistasGlobais = IsPrevistasGlobais(idTurma);
            bool isBloqueado = IsPrevistasBloqueadas(idTurma);
            var momentos = GetMomentos(idTurma);

            var result = new Models.Turmas.AulasPrevistas.PrevistasTurmaResult
            {
                IsPrevistasGlobais = isPrevistasGlobais,
                PrevistasBloqueadas = isBloqueado,
                Momentos = momentos
            };

            if (isPrevistasGlobais)
            {
                var prev = CalculadorDePrevistasGlobaisSemestre.GetPrevistas(idTurma);
                result.GlobalSemestre = MapGlobalSemestre(prev);
                result.DisciplinasSemestre = new List<Models.Turmas.AulasPrevistas.PrevistasDisciplinaSemestre>();
            }
            else
            {
                var previstas = CalculadorDePrevistasSemestre.GetListaDisciplinasTurma(idTurma);
                result.GlobalSemestre = null;
                result.DisciplinasSemestre = previstas.Select(MapDisciplinaSemestre).ToList();
            }

            return galnevex.Services.Responses.Result<Models.Turmas.AulasPrevistas.PrevistasTurmaResult>.FromOk(result);
        }

        /// <summary>
        /// The mode comes from model.IsPrevistasGlobais and is not checked against the turma, so
        /// the matching part of the model (GlobalSemestre or DisciplinasSemestre) must be non-null,
        /// because it is mapped without a check.
        /// </summary>
        public static galnevex.Services.Responses.Result Save(Models.Turmas.AulasPrevistas.PrevistasTurmaToSave model, string user, string ip)
        {
            if (model == null || model.IdTurma == 0)
                return galnevex.Services.Responses.Result.FromError(string.Empty);

            if (model.IsPrevistasGlobais)
            {
                var prevista = MapToPrevistaGlobalSemestreVm(model.GlobalSemestre);
                CalculadorDePrevistasGlobaisSemestre.SaveData(prevista, user);
            }
            else
            {
                var previstas = model.DisciplinasSemestre.Select(MapToPrevistaVm).ToList();
                CalculadorDePrevistasSemestre.SaveData(previstas, user);
            }

            return galnevex.Services.Responses.Result.FromOk();
        }

        /// <summary>
        /// Needs a non-null, non-empty IdsMomentos. With emMassa the counts are saved at once and
        /// an empty result is returned. Without it nothing is stored, and the recalculated counts
        /// come back so the caller can review them and send them to Save.
        /// </summary>
        public static galnevex.Services.Responses.Result<Models.Turmas.AulasPrevistas.PrevistasTurmaResult> Calcular(Models.Turmas.AulasPrevistas.PrevistasTurmaParaCalculo model, string user, string ip, bool emMassa = false)
        {
            if (model == null || model.IdTurma == 0 || !model.IdsMomentos.Any())
                return galnevex.Services.Responses.Result<Models.Turmas.AulasPrevistas.PrevistasTurmaResult>.FromError(string.Empty);

            int idTurma = model.IdTurma;
            // Built before the mode check but read only by the per-subject branch; the global
            // branch takes its periods from ConfigTurmaAvaliacaoSemestres.
            var moh = new MomentosDeAvaliacaoHelper(idTurma);
            var helper = moh.GetAllMomentosEIntercalaresParaMenu();
            var result = new Models.Turmas.AulasPrevistas.PrevistasTurmaResult();

            if (IsPrevistasGlobais(idTurma))
            {
                var prevista = CalculadorDePrevistasGlobaisSemestre.GetPrevistas(idTurma);
                IDadosExtraTurmaService dadosExtra = new DadosExtraTurmaService();
                var config = dadosExtra.Get<ConfigTurmaAvaliacaoSemestres>(idTurma);

                foreach (int idMomento in model.IdsMomentos)
                {
                    // Requested ids not found among the configured periods are skipped without an
                    // error.
                    var momentoModel = config.Periodos.FirstOrDefault(x => x.Id == idMomento);
                    if (momentoModel == null)
                        continue;

                    DateTime inicio = momentoModel.Inicio;
                    // An intercalar moment is counted from its parent's start to its own end. With
                    // parent start P and intercalar end F the range is P..F, and the intercalar's
                    // own Inicio is used only when the parent is missing.
                    if (momentoModel.Intercalar)
                    {
                        var momentoPai = config.Periodos.FirstOrDefault(x => x.Id == momentoModel.IdOrganizacaoPeriodoBase);
                        if (momentoPai != null)
                            inicio = momentoPai.Inicio;
                    }

                    var prevMomento = prevista.momentos.FirstOrDefault(x => x.idMomento == idMomento);
                    // A moment with no stored entry is created and appended, so its count is kept
                    // when the prevista is saved or returned; its id keeps the type's default.
                    if (prevMomento == null)
                    {
                        prevMomento = new CalculadorDePrevistasGlobaisSemestre.Momento { idMomento = idMomento };
                        prevista.momentos.Add(prevMomento);
                    }

                    // An end year of 1900 or earlier counts as no end date. For example, a default
                    // DateTime (year 1) gives 0 instead of calling Calcula.
                    prevMomento.numero = momentoModel.Fim.Year <= 1900
                        ? 0
                        : CalculadorDePrevistasGlobaisSemestre.Calcula(idTurma, inicio, momentoModel.Fim);
                }

                // BloquearTodos locks every moment of the prevista, not only the recalculated
                // ones. When it is false the existing locks are left as they are.
                if (emMassa)
                {
                    if (model.BloquearTodos)
                    {
                        prevista.momentos.ForEach(x => x.bloqueado = 1);
                    }

                    CalculadorDePrevistasGlobaisSemestre.SaveData(prevista, user);
                    return galnevex.Services.Responses.Result<Models.Turmas.AulasPrevistas.PrevistasTurmaResult>.FromOk(result);
                }

                result.GlobalSemestre = MapGlobalSemestre(prevista);
            }
            else
            {
                // Per-subject mode: counts are stored for each subject offering, with one momentos
                // list per subject.
                var previstas = CalculadorDePrevistasSemestre.GetListaDisciplinasTurma(idTurma);

                foreach (int idMomento in model.IdsMomentos)
                {
                    var momentoModel = helper.momentos.FirstOrDefault(x => x.Id == idMomento);
                    if (momentoModel == null)
                        continue;

                    DateTime inicio = momentoModel.Inicio;
                    if (momentoModel.Intercalar)
                    {
                        var momentoPai = helper.momentos.FirstOrDefault(x => x.Id == momentoModel.IdOrganizacaoPeriodoBase);
                        if (momentoPai != null)
                            inicio = momentoPai.Inicio;
                    }

                    // Each subject's count for this moment is first reset to 0, so a subject that
                    // Calcula gives no value for ends at 0 rather than keeping its old number.
                    foreach (var prev in previstas)
                    {
                        if (emMassa)
                        {
                            // Unlike the global branch, a false BloquearTodos here clears every
                            // lock. This runs inside the moment loop, so it repeats for each
                            // requested moment, with the same outcome each time.
                            prev.momentos.ForEach(x => x.bloqueado = model.BloquearTodos ? 1 : 0);
                        }

                        var prevMomento = prev.momentos.FirstOrDefault(x => x.idMomento == idMomento);
                        if (prevMomento != null)
                            prevMomento.numero = 0;
                    }

                    if (momentoModel.Fim.Year > 1900)
                    {
                        // Calcula yields pairs keyed by idOfertaTurno. Keys with no matching
                        // subject, or subjects without an entry for this moment, are ignored, and
                        // unlike the global branch no missing moment entry is created.
                        var res = CalculadorDePrevistasSemestre.Calcula(idTurma, inicio, momentoModel.Fim);
                        foreach (var entry in res)
                        {
                            var by = previstas.Find(x => x.idOfertaTurno == entry.Key);
                            if (by != null)
                            {
                                var cf = by.momentos.FirstOrDefault(x => x.idMomento == idMomento);
                                if (cf != null)
                                    cf.numero = entry.Value;
                            }
                        }
                    }
                }

                // The bulk save happens after all requested moments are processed, and the
                // returned result stays empty.
                if (emMassa)
                {
                    CalculadorDePrevistasSemestre.SaveData(previstas, user);
                    return galnevex.Services.Responses.Result<Models.Turmas.AulasPrevistas.PrevistasTurmaResult>.FromOk(result);
                }

                result.DisciplinasSemestre = previstas.Select(MapDisciplinaSemestre).ToList();
            }

            return galnevex.Services.Responses.Result<Models.Turmas.AulasPrevistas.PrevistasTurmaResult>.FromOk(result);
        }

        /// <summary>
        /// Delegates the mode check to PrevistasTurmaService, so GetPrevistas and Calcular decide
        /// the mode the same way.
        /// </summary>
        private static bool IsPrevistasGlobais(int idTurma)
        {
            return PrevistasTurmaService.IsPrevistasGlobais(idTurma);
        }

        private static bool IsPrevistasBloqueadas(int idTurma)
        {
            return PrevistasTurmaService.IsPrevistasBloqueadas(idTurma);
        }

        /// <summary>
        /// Produces the menu order: non-intercalar moments by start date, each one preceded by its
        /// intercalars ordered by end date. A parent with two intercalars gives "1.ª Intercalar",
        /// "2.ª Intercalar", then the parent. Intercalars whose base id matches no non-intercalar
        /// moment are left out.
        /// </summary>
        private static List<Models.PeriodoLetivoModel> GetMomentos(int idTurma)
        {
            var moh = new MomentosDeAvaliacaoHelper(idTurma);
            var helper = moh.GetAllMomentosEIntercalaresParaMenu();

            var result = new List<Models.PeriodoLetivoModel>();
            foreach (var mm in helper.momentos.Where(x => !x.Intercalar).OrderBy(x => x.Inicio))
            {
                // The counter restarts for each parent, so intercalar numbering is per parent
                // moment, not across the whole year.
                int i = 1;
                foreach (var trm in helper.momentos.Where(x => x.IdOrganizacaoPeriodoBase == mm.Id).OrderBy(x => x.Fim))
                {
                    result.Add(new Models.PeriodoLetivoModel
                    {
                        IdPeriodo = trm.Id,
                        Descricao = i + ".ª Intercalar",
                        Abreviatura = i + ".ª Int."
                    });
                    i++;
                }

                // Only the parent entry sets IsSemestres; intercalar entries keep the property's
                // default.
                result.Add(new Models.PeriodoLetivoModel
                {
                    IdPeriodo = mm.Id,
                    Descricao = mm.Designacao,
                    Abreviatura = mm.DesignacaoCurta,
                    IsSemestres = true
                });
            }

            return result;
        }

        /// <summary>
        /// The integer bloqueado becomes true for any nonzero value, and Iguais is passed through
        /// for display.
        /// </summary>
        private static Models.Turmas.AulasPrevistas.PrevistaGlobalSemestre MapGlobalSemestre(CalculadorDePrevistasGlobaisSemestre.Prevista p)
        {
            return new Models.Turmas.AulasPrevistas.PrevistaGlobalSemestre
            {
                IdTurma = p.idTurma,
                Descricao = "N.º de dias com aulas",
                Momentos = p.momentos.Select(m => new Models.Turmas.AulasPrevistas.PrevistasMomentoItem
                {
                    Id = m.id,
                    IdPeriodo = m.idMomento,
                    Numero = m.numero,
                    Bloqueado = m.bloqueado != 0,
                    Iguais = m.iguais
                }).ToList()
            };
        }

        private static Models.Turmas.AulasPrevistas.PrevistasDisciplinaSemestre MapDisciplinaSemestre(CalculadorDePrevistasSemestre.Prevista d)
        {
            return new Models.Turmas.AulasPrevistas.PrevistasDisciplinaSemestre
            {
                IdOfertaTurno = d.idOfertaTurno,
                NomeDisciplina = d.nomeDisciplina,
                NumTurno = d.numTurno,
                Momentos = d.momentos.Select(m => new Models.Turmas.AulasPrevistas.PrevistasMomentoItem
                {
                    Id = m.id,
                    IdPeriodo = m.idMomento,
                    Numero = m.numero,
                    Bloqueado = m.bloqueado != 0,
                    Iguais = m.iguais
                }).ToList()
            };
        }

        /// <summary>
        /// Reverse of MapGlobalSemestre: Bloqueado is written back as 1 or 0, and Iguais is not
        /// carried over to the calculator type.
        /// </summary>
        private static CalculadorDePrevistasGlobaisSemestre.Prevista MapToPrevistaGlobalSemestreVm(Models.Turmas.AulasPrevistas.PrevistaGlobalSemestre g)
        {
            return new CalculadorDePrevistasGlobaisSemestre.Prevista
            {
                idTurma = g.IdTurma,
                momentos = g.Momentos.Select(m => new CalculadorDePrevistasGlobaisSemestre.Momento
                {
                    id = m.Id,
                    idMomento = m.IdPeriodo,
                    numero = m.Numero,
                    bloqueado = m.Bloqueado ? 1 : 0
                }).ToList()
            };
        }

        /// <summary>
        /// Reverse of MapDisciplinaSemestre for one subject offering. Like the global mapping it
        /// drops Iguais and stores Bloqueado as 1 or 0.
        /// </summary>
        private static CalculadorDePrevistasSemestre.Prevista MapToPrevistaVm(Models.Turmas.AulasPrevistas.PrevistasDisciplinaSemestre d)
        {
            return new CalculadorDePrevistasSemestre.Prevista
            {
                idOfertaTurno = d.IdOfertaTurno,
                nomeDisciplina = d.NomeDisciplina,
                numTurno = d.NumTurno,
                momentos = d.Momentos.Select(m => new CalculadorDePrevistasSemestre.Momento
                {
                    id = m.Id,
                    idMomento = m.IdPeriodo,
                    numero = m.Numero,
                    bloqueado = m.Bloqueado ? 1 : 0
                }).ToList()
            };
        }
    }
}
