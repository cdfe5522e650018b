/*
 * Reads, saves and recalculates the per-moment counts of a class whose year has three periods,
 * each with an intercalar moment, so six moments in all. A class is either global, with one set of
 * counts, or per subject, with one set per subject offering, and IsPrevistasGlobais picks the
 * branch. Calculator records from CalcGlobV and CalcV are copied into flat period models and then
 * turned into lists of moment items keyed by IdPeriodo 1 to 6, the shape the client reads and
 * sends back. Save reverses that mapping. Calcular reloads the stored records and overwrites only
 * the requested moments, then either returns them or, in bulk mode, saves them at once.
 */
using galnevex.API.Models;
using galnevex.API.Models.Turmas.AulasPrevistas;
using galnevex.Services.Responses;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;

using CalcV = InovarServices.CalculadorDePrevistas;
using CalcGlobV = InovarServices.CalculadorDePrevistasGlobais;
using InovarServices;
using InovarDal.DataStructRegular;

namespace galnevex.API.Services.InovarAlunos.Turmas.AulasPrevistas
{
    /// <summary>
    /// Calcula com base nos períodos nativos NI
    /// </summary>
    public class PrevistasPeriodosService
    {
        
        /// <summary>
        /// Returns the stored counts for one class as moment items, together with the mode flags
        /// and the fixed moment list. In global mode GlobalSemestre is filled and
        /// DisciplinasSemestre is an empty list. Otherwise GlobalSemestre is null and each subject
        /// offering returned by CalcV gets one row. Past the id check, both fields are set in
        /// either branch, so the mode is read from IsPrevistasGlobais rather than from a null list.
        /// </summary>
        public static Result<PrevistasTurmaResult> GetPrevistas(int idTurma)
        {
            // Zero is treated as no class, and the error carries an empty message.
            if (idTurma == 0)
            {
                return Result<PrevistasTurmaResult>.FromError("");
            }

            var isGlobal = IsPrevistasGlobais(idTurma);
            var isBloqueadas = IsPrevistasBloqueadas(idTurma);
            var momentos = GetMomentosPeriodos();            

            var res = new PrevistasTurmaResult
            {
                IsPrevistasGlobais = isGlobal,
                PrevistasBloqueadas = isBloqueadas,
                Momentos = momentos
            };

            if (isGlobal)
            {
                // The calculator record goes through the flat PrevistaGlobal before being turned
                // into moment items, and the Iguais flags reach the client through both steps.
                CalcGlobV.Prevista valGlob = CalcGlobV.GetPrevistas(idTurma);
                var newGlob = MapGlobal(valGlob);
                res.GlobalSemestre = MapGlobalToSemestre(idTurma, newGlob);
                res.DisciplinasSemestre = new List<PrevistasDisciplinaSemestre>();
            }
            else
            {
                List<CalcV.Prevista> previstas = CalcV.GetListaDisciplinasTurma(idTurma);
                res.GlobalSemestre = null;
                res.DisciplinasSemestre = previstas.Select(d => MapDisciplinaToSemestre(MapDisciplina(d))).ToList();
            }

            return Result<PrevistasTurmaResult>.FromOk(res);
        }

        /// <summary>
        /// Persists the counts the client edited. The moment-item lists are folded back into flat
        /// per-period fields by IdPeriodo, then into calculator records, and are passed with the
        /// user name to the matching SaveData.
        /// </summary>
        public static Result Save(PrevistasTurmaToSave model, string user, string ip)
        {
            if (model == null || model.IdTurma == 0)
            {
                return Result.FromError("");
            }
            
            // The branch follows the mode flag sent in the model, not the class's stored mode, so
            // a model built from GetPrevistas must keep that flag.
            if (model.IsPrevistasGlobais)
            {
                // Only the id, count and lock fields take this path. A moment missing from
                // GlobalSemestre.Momentos is saved with the values of a new PrevistasMomentoItem.
                CalcGlobV.SaveData(MapToPrevistaGlobalVm(MapSemestreGlobalToPeriodos(model.GlobalSemestre)), user);
            }
            else
            {                
                // One calculator record is built per subject row, in the order of
                // DisciplinasSemestre.
                CalcV.SaveData(MapSemestreDisciplinasToPeriodos(model.DisciplinasSemestre)
                    .Select(MapToPrevistaVm).ToList(), user);
            }

            return Result.FromOk();
        }
        
        /// <summary>
        /// Recomputes the counts for the moments named in IdsMomentos and leaves the others at
        /// their stored values. A period is counted from its start date to its end date in
        /// ConfigTurmaAvaliacao. An intercalar runs from the same start date to that period's
        /// intercalar date. With emMassa the updated records are saved straight away and the result
        /// carries no data. Without it nothing is saved, and the caller gets the recalculated
        /// values to review and later send to Save.
        /// </summary>
        public static Result<PrevistasTurmaResult> Calcular(PrevistasTurmaParaCalculo model, string user, string ip, bool emMassa = false)
        {
            if (model == null || model.IdTurma == 0)
            {
                return Result<PrevistasTurmaResult>.FromError("");
            }

            // A null IdsMomentos becomes an empty list, so nothing is recalculated and the stored
            // values come back unchanged. Example: [1, 4] sets only Periodo1 and Intercalar1,
            // which gives two calculator calls in either branch.
            PeriodosParaCalculo periodos = MapIdsMomentosToPeriodos(model.IdTurma, model.IdsMomentos ?? new List<int>());
            int idTurma = model.IdTurma;
            // The dates for all six moments come from this one configuration record for the class.
            var datasDesdobramento = ((IDadosExtraTurmaService)new DadosExtraTurmaService()).Get<ConfigTurmaAvaliacao>(idTurma);

            // res stays empty in bulk mode, because both emMassa branches return it before any
            // field is filled.
            var res = new PrevistasTurmaResult();
            if (IsPrevistasGlobais(idTurma))
            {
                CalcGlobV.Prevista valGlob = CalcGlobV.GetPrevistas(idTurma);
                // Example: with IdsMomentos [2, 5], only the Periodo2 and Intercalar2 lines run.
                // numPrevistas2P gets the count from Inicio2P to Fim2P, and numIntercalares2P gets
                // the count from Inicio2P to Intercalar2P. Every other field keeps the value just
                // loaded.
                if (periodos.Periodo1) valGlob.numPrevistas1P = CalcGlobV.Calcula(idTurma, datasDesdobramento.Inicio1P, datasDesdobramento.Fim1P);
                if (periodos.Periodo2) valGlob.numPrevistas2P = CalcGlobV.Calcula(idTurma, datasDesdobramento.Inicio2P, datasDesdobramento.Fim2P);
                if (periodos.Periodo3) valGlob.numPrevistas3P = CalcGlobV.Calcula(idTurma, datasDesdobramento.Inicio3P, datasDesdobramento.Fim3P);
                if (periodos.Intercalar1) valGlob.numIntercalares1P = CalcGlobV.Calcula(idTurma, datasDesdobramento.Inicio1P, datasDesdobramento.Intercalar1P);
                if (periodos.Intercalar2) valGlob.numIntercalares2P = CalcGlobV.Calcula(idTurma, datasDesdobramento.Inicio2P, datasDesdobramento.Intercalar2P);
                if (periodos.Intercalar3) valGlob.numIntercalares3P = CalcGlobV.Calcula(idTurma, datasDesdobramento.Inicio3P, datasDesdobramento.Intercalar3P);

                // The record is saved with the lock flags it was loaded with, unless BloquearTodos
                // sets all six to true. A false BloquearTodos never clears a lock.
                if (emMassa)
                {
                    if (model.BloquearTodos)
                        valGlob.bloqIntercalares3P = valGlob.bloqPrevistas3P = valGlob.bloqIntercalares2P = valGlob.bloqPrevistas2P = valGlob.bloqIntercalares1P = valGlob.bloqPrevistas1P = true;

                    CalcGlobV.SaveData(valGlob, user);
                    return Result<PrevistasTurmaResult>.FromOk(res);
                }

                var newGlob = MapGlobal(valGlob);
                res.IsPrevistasGlobais = true;
                res.GlobalSemestre = MapGlobalToSemestre(model.IdTurma, newGlob);
                res.DisciplinasSemestre = new List<PrevistasDisciplinaSemestre>();
            }
            else
            {
                // Each CalcV.Calcula call returns counts keyed by subject offering id, and
                // AplicaCalculoDisciplinas writes them into this loaded list in place.
                List<CalcV.Prevista> previstasDisc = CalcV.GetListaDisciplinasTurma(idTurma);
                if (periodos.Periodo1) AplicaCalculoDisciplinas(previstasDisc, CalcV.Calcula(idTurma, datasDesdobramento.Inicio1P, datasDesdobramento.Fim1P), 1, false);
                if (periodos.Periodo2) AplicaCalculoDisciplinas(previstasDisc, CalcV.Calcula(idTurma, datasDesdobramento.Inicio2P, datasDesdobramento.Fim2P), 2, false);
                if (periodos.Periodo3) AplicaCalculoDisciplinas(previstasDisc, CalcV.Calcula(idTurma, datasDesdobramento.Inicio3P, datasDesdobramento.Fim3P), 3, false);
                if (periodos.Intercalar1) AplicaCalculoDisciplinas(previstasDisc, CalcV.Calcula(idTurma, datasDesdobramento.Inicio1P, datasDesdobramento.Intercalar1P), 1, true);
                if (periodos.Intercalar2) AplicaCalculoDisciplinas(previstasDisc, CalcV.Calcula(idTurma, datasDesdobramento.Inicio2P, datasDesdobramento.Intercalar2P), 2, true);
                if (periodos.Intercalar3) AplicaCalculoDisciplinas(previstasDisc, CalcV.Calcula(idTurma, datasDesdobramento.Inicio3P, datasDesdobramento.Intercalar3P), 3, true);

                // The whole list is saved, including subjects and moments that were not
                // recalculated. BloquearTodos locks all six moments on every subject.
                if (emMassa)
                {
                    if (model.BloquearTodos)
                        previstasDisc.ForEach(x => x.bloqIntercalares3P = x.bloqPrevistas3P = x.bloqIntercalares2P = x.bloqPrevistas2P = x.bloqIntercalares1P = x.bloqPrevistas1P = true);

                    CalcV.SaveData(previstasDisc, user);
                    return Result<PrevistasTurmaResult>.FromOk(res);
                }

                res.DisciplinasSemestre = previstasDisc.Select(d => MapDisciplinaToSemestre(MapDisciplina(d))).ToList();
            }

            // Momentos is set only after the branches, so it appears in the review response but
            // not in the empty bulk response.
            res.Momentos = GetMomentosPeriodos();
            return Result<PrevistasTurmaResult>.FromOk(res);
        }

        /// <summary>
        /// Writes one moment's calculated counts into the subject records in place. First the
        /// chosen field (period or intercalar, for period 1, 2 or 3) is set to 0 on every subject.
        /// Then each dictionary entry is matched by idOfertaTurno and its value is stored. A
        /// subject missing from calc ends at 0, an entry with no matching subject is ignored, and a
        /// periodo outside 1 to 3 changes nothing. Example: calc {10: 30, 11: 28}, periodo 2,
        /// intercalar false, on subjects 10, 11 and 12 gives numPrevistas2P of 30, 28 and 0.
        /// </summary>
        private static void AplicaCalculoDisciplinas(List<CalcV.Prevista> disciplinas, Dictionary<int, int> calc, int periodo, bool intercalar)
        {
            foreach (var d in disciplinas)
            {
                if (intercalar)
                {
                    if (periodo == 1) d.numIntercalares1P = 0;
                    if (periodo == 2) d.numIntercalares2P = 0;
                    if (periodo == 3) d.numIntercalares3P = 0;
                }
                else
                {
                    if (periodo == 1) d.numPrevistas1P = 0;
                    if (periodo == 2) d.numPrevistas2P = 0;
                    if (periodo == 3) d.numPrevistas3P = 0;
                }
            }

            // Find takes the first match, so if two records share an idOfertaTurno, only the first
            // gets the value and the other stays at 0.
            foreach (var entry in calc)
            {
                var d = disciplinas.Find(x => x.idOfertaTurno == entry.Key);
                if (d != null)
                {
                    if (intercalar)
                    {
                        if (periodo == 1) d.numIntercalares1P = entry.Value;
                        if (periodo == 2) d.numIntercalares2P = entry.Value;
                        if (periodo == 3) d.numIntercalares3P = entry.Value;
                    }
                    else
                    {
                        if (periodo == 1) d.numPrevistas1P = entry.Value;
                        if (periodo == 2) d.numPrevistas2P = entry.Value;
                        if (periodo == 3) d.numPrevistas3P = entry.Value;
                    }
                }
            }
        }

        /// <summary>
        /// Both checks call PrevistasTurmaService, which is also what routes classes to this
        /// service.
        /// </summary>
        private static bool IsPrevistasGlobais(int idTurma) => PrevistasTurmaService.IsPrevistasGlobais(idTurma);
        private static bool IsPrevistasBloqueadas(int idTurma) => PrevistasTurmaService.IsPrevistasBloqueadas(idTurma);

        /// <summary>
        /// Field-by-field copy of the calculator record, including the six Iguais flags, into the
        /// flat model that MapGlobalToSemestre reads.
        /// </summary>
        private static PrevistaGlobal MapGlobal(CalcGlobV.Prevista p) => new PrevistaGlobal
        {
            IdTurma = p.idTurma,
            NumPrevistas1P = p.numPrevistas1P, NumPrevistas2P = p.numPrevistas2P, NumPrevistas3P = p.numPrevistas3P,
            NumIntercalares1P = p.numIntercalares1P, NumIntercalares2P = p.numIntercalares2P, NumIntercalares3P = p.numIntercalares3P,
            BloqPrevistas1P = p.bloqPrevistas1P, BloqPrevistas2P = p.bloqPrevistas2P, BloqPrevistas3P = p.bloqPrevistas3P,
            BloqIntercalares1P = p.bloqIntercalares1P, BloqIntercalares2P = p.bloqIntercalares2P, BloqIntercalares3P = p.bloqIntercalares3P,
            Iguais1P = p.Iguais1P, Iguais2P = p.Iguais2P, Iguais3P = p.Iguais3P,
            Iguais1PInt = p.Iguais1PInt, Iguais2PInt = p.Iguais2PInt, Iguais3PInt = p.Iguais3PInt
        };

        /// <summary>
        /// Same copy for one subject offering, keeping IdOfertaTurno, NomeDisciplina and NumTurno
        /// for the row.
        /// </summary>
        private static PrevistasDisciplina MapDisciplina(CalcV.Prevista d) => new PrevistasDisciplina
        {
            IdOfertaTurno = d.idOfertaTurno, NomeDisciplina = d.nomeDisciplina, NumTurno = d.numTurno,
            NumPrevistas1P = d.numPrevistas1P, NumPrevistas2P = d.numPrevistas2P, NumPrevistas3P = d.numPrevistas3P,
            NumIntercalares1P = d.numIntercalares1P, NumIntercalares2P = d.numIntercalares2P, NumIntercalares3P = d.numIntercalares3P,
            BloqPrevistas1P = d.bloqPrevistas1P, BloqPrevistas2P = d.bloqPrevistas2P, BloqPrevistas3P = d.bloqPrevistas3P,
            BloqIntercalares1P = d.bloqIntercalares1P, BloqIntercalares2P = d.bloqIntercalares2P, BloqIntercalares3P = d.bloqIntercalares3P,
            Iguais1P = d.Iguais1P, Iguais2P = d.Iguais2P, Iguais3P = d.Iguais3P,
            Iguais1PInt = d.Iguais1PInt, Iguais2PInt = d.Iguais2PInt, Iguais3PInt = d.Iguais3PInt
        };

        /// <summary>
        /// Copies only the id, count and lock fields back into a calculator record for SaveData.
        /// The Iguais flags are not copied.
        /// </summary>
        private static CalcGlobV.Prevista MapToPrevistaGlobalVm(PrevistaGlobal g) => new CalcGlobV.Prevista
        {
            idTurma = g.IdTurma,
            numPrevistas1P = g.NumPrevistas1P, numPrevistas2P = g.NumPrevistas2P, numPrevistas3P = g.NumPrevistas3P,
            numIntercalares1P = g.NumIntercalares1P, numIntercalares2P = g.NumIntercalares2P, numIntercalares3P = g.NumIntercalares3P,
            bloqPrevistas1P = g.BloqPrevistas1P, bloqPrevistas2P = g.BloqPrevistas2P, bloqPrevistas3P = g.BloqPrevistas3P,
            bloqIntercalares1P = g.BloqIntercalares1P, bloqIntercalares2P = g.BloqIntercalares2P, bloqIntercalares3P = g.BloqIntercalares3P
        };

        /// <summary>
        /// Subject counterpart of MapToPrevistaGlobalVm, with the same set of copied fields plus
        /// the offering id, name and NumTurno.
        /// </summary>
        private static CalcV.Prevista MapToPrevistaVm(PrevistasDisciplina d) => new CalcV.Prevista
        {
            idOfertaTurno = d.IdOfertaTurno, nomeDisciplina = d.NomeDisciplina, numTurno = d.NumTurno,
            numPrevistas1P = d.NumPrevistas1P, numPrevistas2P = d.NumPrevistas2P, numPrevistas3P = d.NumPrevistas3P,
            numIntercalares1P = d.NumIntercalares1P, numIntercalares2P = d.NumIntercalares2P, numIntercalares3P = d.NumIntercalares3P,
            bloqPrevistas1P = d.BloqPrevistas1P, bloqPrevistas2P = d.BloqPrevistas2P, bloqPrevistas3P = d.BloqPrevistas3P,
            bloqIntercalares1P = d.BloqIntercalares1P, bloqIntercalares2P = d.BloqIntercalares2P, bloqIntercalares3P = d.BloqIntercalares3P
        };

        /// <summary>
        /// Fixed list of the six moments in display order, each intercalar ahead of its period: 4,
        /// 1, 5, 2, 6, 3. Ids 1 to 3 are the periods and 4 to 6 their intercalars. The moment
        /// items, GetMomento lookups and MapIdsMomentosToPeriodos all use the same ids, so they
        /// must change together.
        /// </summary>
        public static List<PeriodoLetivoModel> GetMomentosPeriodos()
        {
            return new List<PeriodoLetivoModel>
            {
                new PeriodoLetivoModel { IdPeriodo = 4, Descricao = "1.ª Intercalar", Abreviatura = "Int. 1.º P" },
                new PeriodoLetivoModel { IdPeriodo = 1, Descricao = "1.º Período", Abreviatura = "1.º P" },
                new PeriodoLetivoModel { IdPeriodo = 5, Descricao = "2.ª Intercalar", Abreviatura = "Int. 2.º P" },
                new PeriodoLetivoModel { IdPeriodo = 2, Descricao = "2.º Período", Abreviatura = "2.º P" },
                new PeriodoLetivoModel { IdPeriodo = 6, Descricao = "3.ª Intercalar", Abreviatura = "Int. 3.º P" },
                new PeriodoLetivoModel { IdPeriodo = 3, Descricao = "3.º Período", Abreviatura = "3.º P" }
            };
        }

        /// <summary>
        /// Turns the flat global fields into one row of six moment items, in the same order as
        /// GetMomentosPeriodos, each with its count, lock and Iguais flag. The row's IdTurma comes
        /// from the idTurma argument, not from g.IdTurma.
        /// </summary>
        public static PrevistaGlobalSemestre MapGlobalToSemestre(int idTurma, PrevistaGlobal g)
        {
            return new PrevistaGlobalSemestre
            {
                IdTurma = idTurma,
                Descricao = "N.º de dias com aulas",
                Momentos = new List<PrevistasMomentoItem>
                {
                    new PrevistasMomentoItem { IdPeriodo = 4, Numero = g.NumIntercalares1P, Bloqueado = g.BloqIntercalares1P, Iguais = g.Iguais1PInt },
                    new PrevistasMomentoItem { IdPeriodo = 1, Numero = g.NumPrevistas1P, Bloqueado = g.BloqPrevistas1P, Iguais = g.Iguais1P },
                    new PrevistasMomentoItem { IdPeriodo = 5, Numero = g.NumIntercalares2P, Bloqueado = g.BloqIntercalares2P, Iguais = g.Iguais2PInt },
                    new PrevistasMomentoItem { IdPeriodo = 2, Numero = g.NumPrevistas2P, Bloqueado = g.BloqPrevistas2P, Iguais = g.Iguais2P },
                    new PrevistasMomentoItem { IdPeriodo = 6, Numero = g.NumIntercalares3P, Bloqueado = g.BloqIntercalares3P, Iguais = g.Iguais3PInt },
                    new PrevistasMomentoItem { IdPeriodo = 3, Numero = g.NumPrevistas3P, Bloqueado = g.BloqPrevistas3P, Iguais = g.Iguais3P }
                }
            };
        }

        /// <summary>
        /// Same pivot for one subject offering. The row is identified by IdOfertaTurno,
        /// NomeDisciplina and NumTurno instead of a class id.
        /// </summary>
        public static PrevistasDisciplinaSemestre MapDisciplinaToSemestre(PrevistasDisciplina d)
        {
            return new PrevistasDisciplinaSemestre
            {
                IdOfertaTurno = d.IdOfertaTurno,
                NomeDisciplina = d.NomeDisciplina,
                NumTurno = d.NumTurno,
                Momentos = new List<PrevistasMomentoItem>
                {
                    new PrevistasMomentoItem { IdPeriodo = 4, Numero = d.NumIntercalares1P, Bloqueado = d.BloqIntercalares1P, Iguais = d.Iguais1PInt },
                    new PrevistasMomentoItem { IdPeriodo = 1, Numero = d.NumPrevistas1P, Bloqueado = d.BloqPrevistas1P, Iguais = d.Iguais1P },
                    new PrevistasMomentoItem { IdPeriodo = 5, Numero = d.NumIntercalares2P, Bloqueado = d.BloqIntercalares2P, Iguais = d.Iguais2PInt },
                    new PrevistasMomentoItem { IdPeriodo = 2, Numero = d.NumPrevistas2P, Bloqueado = d.BloqPrevistas2P, Iguais = d.Iguais2P },
                    new PrevistasMomentoItem { IdPeriodo = 6, Numero = d.NumIntercalares3P, Bloqueado = d.BloqIntercalares3P, Iguais = d.Iguais3PInt },
                    new PrevistasMomentoItem { IdPeriodo = 3, Numero = d.NumPrevistas3P, Bloqueado = d.BloqPrevistas3P, Iguais = d.Iguais3P }
                }
            };
        }

        /// <summary>
        /// Inverse of MapGlobalToSemestre. Each flat field is looked up by IdPeriodo, so the order
        /// of the client's items does not matter. A null list or a missing moment yields a new
        /// PrevistasMomentoItem, and that field takes the item's default values. Iguais values in
        /// the items are not read.
        /// </summary>
        public static PrevistaGlobal MapSemestreGlobalToPeriodos(PrevistaGlobalSemestre gs)
        {
            return new PrevistaGlobal
            {
                IdTurma = gs.IdTurma,
                NumPrevistas1P = GetMomento(gs.Momentos, 1).Numero,
                BloqPrevistas1P = GetMomento(gs.Momentos, 1).Bloqueado,
                NumPrevistas2P = GetMomento(gs.Momentos, 2).Numero,
                BloqPrevistas2P = GetMomento(gs.Momentos, 2).Bloqueado,
                NumPrevistas3P = GetMomento(gs.Momentos, 3).Numero,
                BloqPrevistas3P = GetMomento(gs.Momentos, 3).Bloqueado,
                NumIntercalares1P = GetMomento(gs.Momentos, 4).Numero,
                BloqIntercalares1P = GetMomento(gs.Momentos, 4).Bloqueado,
                NumIntercalares2P = GetMomento(gs.Momentos, 5).Numero,
                BloqIntercalares2P = GetMomento(gs.Momentos, 5).Bloqueado,
                NumIntercalares3P = GetMomento(gs.Momentos, 6).Numero,
                BloqIntercalares3P = GetMomento(gs.Momentos, 6).Bloqueado
            };
        }

        /// <summary>
        /// Builds one flat record per subject row, in the same order, and passes IdOfertaTurno,
        /// NomeDisciplina and NumTurno through unchanged.
        /// </summary>
        public static List<PrevistasDisciplina> MapSemestreDisciplinasToPeriodos(List<PrevistasDisciplinaSemestre> disciplinas)
        {
            var list = new List<PrevistasDisciplina>();
            foreach (var d in disciplinas)
            {
                list.Add(new PrevistasDisciplina
                {
                    IdOfertaTurno = d.IdOfertaTurno,
                    NomeDisciplina = d.NomeDisciplina,
                    NumTurno = d.NumTurno,
                    NumPrevistas1P = GetMomento(d.Momentos, 1).Numero,
                    BloqPrevistas1P = GetMomento(d.Momentos, 1).Bloqueado,
                    NumPrevistas2P = GetMomento(d.Momentos, 2).Numero,
                    BloqPrevistas2P = GetMomento(d.Momentos, 2).Bloqueado,
                    NumPrevistas3P = GetMomento(d.Momentos, 3).Numero,
                    BloqPrevistas3P = GetMomento(d.Momentos, 3).Bloqueado,
                    NumIntercalares1P = GetMomento(d.Momentos, 4).Numero,
                    BloqIntercalares1P = GetMomento(d.Momentos, 4).Bloqueado,
                    NumIntercalares2P = GetMomento(d.Momentos, 5).Numero,
                    BloqIntercalares2P = GetMomento(d.Momentos, 5).Bloqueado,
                    NumIntercalares3P = GetMomento(d.Momentos, 6).Numero,
                    BloqIntercalares3P = GetMomento(d.Momentos, 6).Bloqueado
                });
            }
            return list;
        }

        /// <summary>
        /// Never returns null: a null list and an absent id both give a fresh item. If several
        /// items share an IdPeriodo, FirstOrDefault takes the first.
        /// </summary>
        private static PrevistasMomentoItem GetMomento(List<PrevistasMomentoItem> momentos, int idPeriodo)
        {
            if (momentos == null) return new PrevistasMomentoItem();
            var item = momentos.FirstOrDefault(x => x.IdPeriodo == idPeriodo);
            return item ?? new PrevistasMomentoItem();
        }

        /// <summary>
        /// Turns the selected ids into six flags. Ids outside 1 to 6 are ignored, and duplicates
        /// add nothing. Example: [4, 1, 9] sets Periodo1 and Intercalar1 and leaves the rest false.
        /// </summary>
        private static PeriodosParaCalculo MapIdsMomentosToPeriodos(int idTurma, List<int> idsMomentos)
        {
            return new PeriodosParaCalculo
            {
                IdTurma = idTurma,
                Periodo1 = idsMomentos.Contains(1),
                Periodo2 = idsMomentos.Contains(2),
                Periodo3 = idsMomentos.Contains(3),
                Intercalar1 = idsMomentos.Contains(4),
                Intercalar2 = idsMomentos.Contains(5),
                Intercalar3 = idsMomentos.Contains(6)
            };
        }
    }
}
