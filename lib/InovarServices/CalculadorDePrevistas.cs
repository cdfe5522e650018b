/*
 * Counts planned lessons from a class's weekly timetable and its school-day calendar, compares
 * those counts with the numbers stored for the class, and saves edited numbers. ContagemPrevistas
 * counts two ways: lessons per shift offer, or days with any lesson. The term calculators keep
 * their numbers in PrevistaDisciplina and PrevistaGlobal and take their term and interim dates
 * from the class's ConfigTurmaAvaliacao. The semester calculators keep one PrevistaMomento row per
 * offer and moment, using offer 0 for the whole class. Each Get method recomputes the counts to
 * set the equality flags, and SaveData writes numbers and locks back without reading those flags.
 */
using Dapper;
using InovarDal;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;

namespace InovarServices
{
    /// <summary>
    /// Counts from a class's timetable and its year's school days: lessons per shift offer, or
    /// days with lessons, between two days.
    /// </summary>
    internal static class ContagemPrevistas
    {
        /// <summary>
        /// Reads the class's school year, then keeps that year's school days from inicio to fim.
        /// Both ends are included, and only the date part of each bound is used.
        /// </summary>
        static List<DateTime> DiasLectivos(IDbConnection db, int idTurma, DateTime inicio, DateTime fim)
        {
            var ano = db.ExecuteScalar<int>("SELECT AnoLectivo FROM Turma WHERE Pk_Turma = @idTurma", new { idTurma });
            return new EnsinoBasico.AnoLectivo.TempoLectivo.Dias.Service(ano).DatasLectivas.Where(d => d >= inicio.Date && d <= fim.Date).ToList();
        }

        /// <summary>
        /// Returns one tuple per timetable slot; a slot with no shift offer is given offer 0.
        /// DiaSemana is compared with DayOfWeek as an int, where Sunday is 0.
        /// </summary>
        static List<(int DiaSemana, int Fk_OfertaTurno)> Horario(IDbConnection db, int idTurma)
        {
            return db.Query<(int, int)>("SELECT DiaSemana, IFNULL(Fk_OfertaTurno, 0) FROM HorarioTurma WHERE IdTurma = @idTurma", new { idTurma }).ToList();
        }

        /// <summary>The lessons of each shift offer in the timetable on the school days from inicio to fim.</summary>
        internal static Dictionary<int, int> AulasPorOferta(int idTurma, DateTime inicio, DateTime fim)
        {
            using (var db = Connections.Open("InovarGlobal"))
            {
                var dias = DiasLectivos(db, idTurma, inicio, fim);
                // Each slot adds the number of school days that fall on its weekday. For example,
                // an offer with two Monday slots over a range holding 10 school Mondays counts 20.
                // An offer with no slots is absent from the result.
                return Horario(db, idTurma).GroupBy(h => h.Fk_OfertaTurno)
                    .ToDictionary(g => g.Key, g => g.Sum(h => dias.Count(d => (int)d.DayOfWeek == h.DiaSemana)));
            }
        }

        /// <summary>The school days from inicio to fim on which the class has lessons.</summary>
        internal static int DiasComAulas(int idTurma, DateTime inicio, DateTime fim)
        {
            using (var db = Connections.Open("InovarGlobal"))
            {
                // Uses distinct weekdays, so a day counts once however many slots it has. With
                // lessons on Monday and Wednesday and 4 school days of each in range, the result
                // is 8.
                var diasSemana = Horario(db, idTurma).Select(h => h.DiaSemana).Distinct().ToList();
                return DiasLectivos(db, idTurma, inicio, fim).Count(d => diasSemana.Contains((int)d.DayOfWeek));
            }
        }
    }

    /// <summary>Planned lessons of a class's shift offers per term and interim assessment.</summary>
    public static class CalculadorDePrevistas
    {
        /// <summary>
        /// One shift offer with its stored numbers. 1P, 2P and 3P are the three terms; Intercalares
        /// are the counts up to each term's interim date; the bloq fields are lock flags.
        /// </summary>
        public class Prevista
        {
            public int idOfertaTurno { get; set; }
            public string nomeDisciplina { get; set; }
            public int numTurno { get; set; }
            public int numPrevistas1P { get; set; }
            public int numPrevistas2P { get; set; }
            public int numPrevistas3P { get; set; }
            public int numIntercalares1P { get; set; }
            public int numIntercalares2P { get; set; }
            public int numIntercalares3P { get; set; }
            public bool bloqPrevistas1P { get; set; }
            public bool bloqPrevistas2P { get; set; }
            public bool bloqPrevistas3P { get; set; }
            public bool bloqIntercalares1P { get; set; }
            public bool bloqIntercalares2P { get; set; }
            public bool bloqIntercalares3P { get; set; }
            /// <summary>Whether each stored number is the one the calendar gives now.</summary>
            public bool Iguais1P { get; set; }
            public bool Iguais2P { get; set; }
            public bool Iguais3P { get; set; }
            public bool Iguais1PInt { get; set; }
            public bool Iguais2PInt { get; set; }
            public bool Iguais3PInt { get; set; }
        }

        /// <summary>
        /// Returns lessons per shift-offer id between the two dates.
        /// </summary>
        public static Dictionary<int, int> Calcula(int idTurma, DateTime inicio, DateTime fim)
        {
            return ContagemPrevistas.AulasPorOferta(idTurma, inicio, fim);
        }

        /// <summary>The class's shift offers with their stored planned lessons.</summary>
        public static List<Prevista> GetListaDisciplinasTurma(int idTurma)
        {
            using (var db = Connections.Open("InovarGlobal"))
            {
                // The left join keeps offers that have no stored row, so they appear with zero
                // numbers and no locks. p.* fills the stored columns by name into the same-named
                // properties.
                var previstas = db.Query<Prevista>(
                    @"SELECT o.Id AS idOfertaTurno, d.NomeExtenso AS nomeDisciplina, o.Turno AS numTurno, p.* FROM OfertaTurno o
                      JOIN Disciplina d ON d.Pk_Disciplina = o.IdDisciplina LEFT JOIN PrevistaDisciplina p ON p.IdOfertaTurno = o.Id
                      WHERE o.IdTurma = @idTurma ORDER BY d.NomeExtenso, o.Turno", new { idTurma }).ToList();
                // The term start, end and interim dates come from the class's
                // ConfigTurmaAvaliacao.
                var datas = ((IDadosExtraTurmaService)new DadosExtraTurmaService()).Get<ConfigTurmaAvaliacao>(idTurma);
                // For one date range, computes the counts once and sets one equality flag on every
                // offer. An offer missing from the count is compared with 0.
                Func<DateTime, DateTime, Func<Prevista, int>, Action<Prevista, bool>, bool> compara = (inicio, fim, numero, iguais) =>
                {
                    var calculo = Calcula(idTurma, inicio, fim);
                    previstas.ForEach(p => iguais(p, numero(p) == (calculo.TryGetValue(p.idOfertaTurno, out var n) ? n : 0)));
                    return true;
                };
                compara(datas.Inicio1P, datas.Fim1P, p => p.numPrevistas1P, (p, v) => p.Iguais1P = v);
                compara(datas.Inicio2P, datas.Fim2P, p => p.numPrevistas2P, (p, v) => p.Iguais2P = v);
                compara(datas.Inicio3P, datas.Fim3P, p => p.numPrevistas3P, (p, v) => p.Iguais3P = v);
                // The interim ranges start at the term's start and end at the term's interim date.
                compara(datas.Inicio1P, datas.Intercalar1P, p => p.numIntercalares1P, (p, v) => p.Iguais1PInt = v);
                compara(datas.Inicio2P, datas.Intercalar2P, p => p.numIntercalares2P, (p, v) => p.Iguais2PInt = v);
                compara(datas.Inicio3P, datas.Intercalar3P, p => p.numIntercalares3P, (p, v) => p.Iguais3PInt = v);
                return previstas;
            }
        }

        /// <summary>
        /// Writes every row in one transaction, so a failure stores none of them. INSERT OR REPLACE
        /// overwrites any row it conflicts with on a unique key instead of failing.
        /// </summary>
        public static void SaveData(List<Prevista> previstas, string user)
        {
            using (var db = Connections.Open("InovarGlobal"))
            using (var transaction = db.BeginTransaction())
            {
                foreach (var p in previstas)
                {
                    // Each property of the row becomes a named parameter, and user is added for
                    // the Utilizador column.
                    var parametros = new DynamicParameters(p);
                    parametros.Add("user", user);
                    db.Execute(@"INSERT OR REPLACE INTO PrevistaDisciplina (IdOfertaTurno, numPrevistas1P, numPrevistas2P, numPrevistas3P,
                                 numIntercalares1P, numIntercalares2P, numIntercalares3P, bloqPrevistas1P, bloqPrevistas2P, bloqPrevistas3P,
                                 bloqIntercalares1P, bloqIntercalares2P, bloqIntercalares3P, Utilizador)
                                 VALUES (@idOfertaTurno, @numPrevistas1P, @numPrevistas2P, @numPrevistas3P, @numIntercalares1P, @numIntercalares2P,
                                 @numIntercalares3P, @bloqPrevistas1P, @bloqPrevistas2P, @bloqPrevistas3P, @bloqIntercalares1P, @bloqIntercalares2P,
                                 @bloqIntercalares3P, @user)", parametros, transaction);
                }
                transaction.Commit();
            }
        }
    }

    /// <summary>Planned days with lessons of a whole class (first and second cycle) per term.</summary>
    public static class CalculadorDePrevistasGlobais
    {
        /// <summary>
        /// The whole class's stored day counts and locks per term and interim, with one equality
        /// flag per number.
        /// </summary>
        public class Prevista
        {
            public int idTurma { get; set; }
            public int numPrevistas1P { get; set; }
            public int numPrevistas2P { get; set; }
            public int numPrevistas3P { get; set; }
            public int numIntercalares1P { get; set; }
            public int numIntercalares2P { get; set; }
            public int numIntercalares3P { get; set; }
            public bool bloqPrevistas1P { get; set; }
            public bool bloqPrevistas2P { get; set; }
            public bool bloqPrevistas3P { get; set; }
            public bool bloqIntercalares1P { get; set; }
            public bool bloqIntercalares2P { get; set; }
            public bool bloqIntercalares3P { get; set; }
            /// <summary>Whether each stored number is the one the calendar gives now.</summary>
            public bool Iguais1P { get; set; }
            public bool Iguais2P { get; set; }
            public bool Iguais3P { get; set; }
            public bool Iguais1PInt { get; set; }
            public bool Iguais2PInt { get; set; }
            public bool Iguais3PInt { get; set; }
        }

        /// <summary>
        /// Counts days with lessons, not lessons, between the two dates.
        /// </summary>
        public static int Calcula(int idTurma, DateTime inicio, DateTime fim)
        {
            return ContagemPrevistas.DiasComAulas(idTurma, inicio, fim);
        }

        public static Prevista GetPrevistas(int idTurma)
        {
            using (var db = Connections.Open("InovarGlobal"))
            {
                // A class with no stored row gets a blank Prevista, so every number is 0 and each
                // flag is true only if the calendar also gives 0.
                var p = db.Query<Prevista>("SELECT IdTurma AS idTurma, * FROM PrevistaGlobal WHERE IdTurma = @idTurma", new { idTurma }).FirstOrDefault()
                    ?? new Prevista { idTurma = idTurma };
                var d = ((IDadosExtraTurmaService)new DadosExtraTurmaService()).Get<ConfigTurmaAvaliacao>(idTurma);
                // Each of the six flags runs its own count. The interim ranges go from the term
                // start to the interim date.
                p.Iguais1P = p.numPrevistas1P == Calcula(idTurma, d.Inicio1P, d.Fim1P);
                p.Iguais2P = p.numPrevistas2P == Calcula(idTurma, d.Inicio2P, d.Fim2P);
                p.Iguais3P = p.numPrevistas3P == Calcula(idTurma, d.Inicio3P, d.Fim3P);
                p.Iguais1PInt = p.numIntercalares1P == Calcula(idTurma, d.Inicio1P, d.Intercalar1P);
                p.Iguais2PInt = p.numIntercalares2P == Calcula(idTurma, d.Inicio2P, d.Intercalar2P);
                p.Iguais3PInt = p.numIntercalares3P == Calcula(idTurma, d.Inicio3P, d.Intercalar3P);
                return p;
            }
        }

        /// <summary>
        /// A single INSERT OR REPLACE keyed on the class, with user added for the Utilizador
        /// column.
        /// </summary>
        public static void SaveData(Prevista p, string user)
        {
            using (var db = Connections.Open("InovarGlobal"))
            {
                var parametros = new DynamicParameters(p);
                parametros.Add("user", user);
                db.Execute(@"INSERT OR REPLACE INTO PrevistaGlobal (IdTurma, numPrevistas1P, numPrevistas2P, numPrevistas3P, numIntercalares1P,
                             numIntercalares2P, numIntercalares3P, bloqPrevistas1P, bloqPrevistas2P, bloqPrevistas3P, bloqIntercalares1P,
                             bloqIntercalares2P, bloqIntercalares3P, Utilizador)
                             VALUES (@idTurma, @numPrevistas1P, @numPrevistas2P, @numPrevistas3P, @numIntercalares1P, @numIntercalares2P,
                             @numIntercalares3P, @bloqPrevistas1P, @bloqPrevistas2P, @bloqPrevistas3P, @bloqIntercalares1P, @bloqIntercalares2P,
                             @bloqIntercalares3P, @user)", parametros);
            }
        }
    }
}

namespace InovarServices.Semestres
{
    /// <summary>A stored number of one assessment moment (IdOfertaTurno 0: the whole class's).</summary>
    internal static class PrevistasMomentos
    {
        /// <summary>
        /// One PrevistaMemento row: a number and lock for one offer and moment of the class.
        /// </summary>
        internal class Linha
        {
            public int Id { get; set; }
            public int IdOfertaTurno { get; set; }
            public int IdMomento { get; set; }
            public int Numero { get; set; }
            /// <summary>
            /// Lock value, kept as the stored int.
            /// </summary>
            public int Bloqueado { get; set; }
        }

        /// <summary>
        /// Returns every stored row of the class, including the whole-class rows with offer 0.
        /// </summary>
        internal static List<Linha> Da(IDbConnection db, int idTurma)
        {
            return db.Query<Linha>("SELECT Id, IdOfertaTurno, IdMomento, Numero, Bloqueado FROM PrevistaMomento WHERE IdTurma = @idTurma", new { idTurma }).ToList();
        }

        /// <summary>
        /// For each line, deletes the row for that class, offer and moment, then inserts the new
        /// one, all inside one transaction. Each line replaces its earlier number, and rows of the
        /// class that are not passed are left alone.
        /// </summary>
        internal static void Grava(int idTurma, IEnumerable<Linha> linhas, string user)
        {
            using (var db = Connections.Open("InovarGlobal"))
            using (var transaction = db.BeginTransaction())
            {
                foreach (var l in linhas)
                {
                    db.Execute(@"DELETE FROM PrevistaMomento WHERE IdTurma = @idTurma AND IdOfertaTurno = @IdOfertaTurno AND IdMomento = @IdMomento;
                                 INSERT INTO PrevistaMomento (IdTurma, IdOfertaTurno, IdMomento, Numero, Bloqueado, Utilizador)
                                 VALUES (@idTurma, @IdOfertaTurno, @IdMomento, @Numero, @Bloqueado, @user)",
                        new { idTurma, l.IdOfertaTurno, l.IdMomento, l.Numero, l.Bloqueado, user }, transaction);
                }
                transaction.Commit();
            }
        }

        /// <summary>The class's moments with the first day they count from (an interim one: its term's).</summary>
        internal static List<(int Id, DateTime Inicio, DateTime Fim)> Momentos(int idTurma)
        {
            var momentos = new InovarDal.IdentOrmModel.MomentosDeAvaliacaoHelper(idTurma).GetAllMomentosEIntercalaresParaMenu().momentos;
            // An interim moment starts at the start of its base moment, found by
            // IdOrganizacaoPeriodoBase, so its count covers the whole term up to the interim's
            // end. If the base is not in the list, the interim keeps its own start.
            return momentos.Select(m => (m.Id, m.Intercalar ? momentos.FirstOrDefault(b => b.Id == m.IdOrganizacaoPeriodoBase)?.Inicio ?? m.Inicio : m.Inicio, m.Fim)).ToList();
        }
    }

    /// <summary>Planned lessons of a class's shift offers per semester moment.</summary>
    public static class CalculadorDePrevistasSemestre
    {
        /// <summary>
        /// One moment of an offer. id is the stored row id, or 0 when nothing is stored.
        /// </summary>
        public class Momento
        {
            public int id { get; set; }
            public int idMomento { get; set; }
            public int numero { get; set; }
            public int bloqueado { get; set; }
            public bool iguais { get; set; }
        }

        public class Prevista
        {
            public int idOfertaTurno { get; set; }
            public string nomeDisciplina { get; set; }
            public int numTurno { get; set; }
            /// <summary>
            /// The list starts empty, so a Prevista built by the query has a list before the loop
            /// fills it.
            /// </summary>
            public List<Momento> momentos { get; set; } = new List<Momento>();
        }

        public static Dictionary<int, int> Calcula(int idTurma, DateTime inicio, DateTime fim)
        {
            return ContagemPrevistas.AulasPorOferta(idTurma, inicio, fim);
        }

        /// <summary>The class's shift offers, each with every moment of the class and its stored number.</summary>
        public static List<Prevista> GetListaDisciplinasTurma(int idTurma)
        {
            using (var db = Connections.Open("InovarGlobal"))
            {
                var guardadas = PrevistasMomentos.Da(db, idTurma);
                var momentos = PrevistasMomentos.Momentos(idTurma);
                // Computes one count per moment before the loop, so all offers share it; each
                // entry maps offer id to lessons. A repeated moment Id would make ToDictionary
                // throw.
                var calculos = momentos.ToDictionary(m => m.Id, m => Calcula(idTurma, m.Inicio, m.Fim));
                // Unlike the term version, no stored columns are joined here; the stored numbers
                // come from guardadas.
                var previstas = db.Query<Prevista>(
                    @"SELECT o.Id AS idOfertaTurno, d.NomeExtenso AS nomeDisciplina, o.Turno AS numTurno FROM OfertaTurno o
                      JOIN Disciplina d ON d.Pk_Disciplina = o.IdDisciplina WHERE o.IdTurma = @idTurma ORDER BY d.NomeExtenso, o.Turno", new { idTurma }).ToList();
                foreach (var p in previstas)
                {
                    p.momentos = momentos.Select(m =>
                    {
                        // An offer with no stored row for a moment gets number 0, id 0 and lock 0,
                        // and iguais is then true only if the calendar also gives 0.
                        var g = guardadas.FirstOrDefault(x => x.IdOfertaTurno == p.idOfertaTurno && x.IdMomento == m.Id);
                        var numero = g?.Numero ?? 0;
                        return new Momento
                        {
                            id = g?.Id ?? 0, idMomento = m.Id, numero = numero, bloqueado = g?.Bloqueado ?? 0,
                            iguais = numero == (calculos[m.Id].TryGetValue(p.idOfertaTurno, out var n) ? n : 0)
                        };
                    }).ToList();
                }
                return previstas;
            }
        }

        public static void SaveData(List<Prevista> previstas, string user)
        {
            // Looks up each offer's class in the database and writes each class in its own
            // transaction, so a failure in one class leaves the classes written before it saved.
            foreach (var idTurma in previstas.Select(p => Turma(p.idOfertaTurno)).Distinct())
            {
                PrevistasMomentos.Grava(idTurma, previstas.Where(p => Turma(p.idOfertaTurno) == idTurma).SelectMany(p => p.momentos.Select(m =>
                    new PrevistasMomentos.Linha { IdOfertaTurno = p.idOfertaTurno, IdMomento = m.idMomento, Numero = m.numero, Bloqueado = m.bloqueado })), user);
            }
        }

        /// <summary>
        /// Returns the class that the shift offer belongs to.
        /// </summary>
        static int Turma(int idOfertaTurno)
        {
            using (var db = Connections.Open("InovarGlobal"))
            {
                return db.ExecuteScalar<int>("SELECT IdTurma FROM OfertaTurno WHERE Id = @idOfertaTurno", new { idOfertaTurno });
            }
        }
    }

    /// <summary>Planned days with lessons of a whole class per semester moment.</summary>
    public static class CalculadorDePrevistasGlobaisSemestre
    {
        /// <summary>
        /// One whole-class moment. id is the stored row id.
        /// </summary>
        public class Momento
        {
            public int id { get; set; }
            public int idMomento { get; set; }
            public int numero { get; set; }
            public int bloqueado { get; set; }
            public bool iguais { get; set; }
        }

        /// <summary>
        /// A class's whole-class numbers, one entry per stored moment.
        /// </summary>
        public class Prevista
        {
            public int idTurma { get; set; }
            public List<Momento> momentos { get; set; } = new List<Momento>();
        }

        public static int Calcula(int idTurma, DateTime inicio, DateTime fim)
        {
            return ContagemPrevistas.DiasComAulas(idTurma, inicio, fim);
        }

        /// <summary>The class's stored numbers per moment.</summary>
        public static Prevista GetPrevistas(int idTurma)
        {
            using (var db = Connections.Open("InovarGlobal"))
            {
                var momentos = PrevistasMomentos.Momentos(idTurma);
                return new Prevista
                {
                    idTurma = idTurma,
                    momentos = PrevistasMomentos.Da(db, idTurma).Where(l => l.IdOfertaTurno == 0).Select(l => new Momento
                    {
                        id = l.Id, idMomento = l.IdMomento, numero = l.Numero, bloqueado = l.Bloqueado,
                        iguais = momentos.Where(m => m.Id == l.IdMomento).Any(m => Calcula(idTurma, m.Inicio, m.Fim) == l.Numero)
                    }).ToList()
                };
            }
        }

        public static void SaveData(Prevista prevista, string user)
        {
            // IdOfertaTurno stays at 0, which marks these rows as the whole class's.
            PrevistasMomentos.Grava(prevista.idTurma, prevista.momentos.Select(m =>
                new PrevistasMomentos.Linha { IdMomento = m.idMomento, Numero = m.numero, Bloqueado = m.bloqueado }), user);
        }
    }
}
