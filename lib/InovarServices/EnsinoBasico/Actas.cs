/*
 * Reads and deletes a class's meeting-minutes data with Dapper. It covers teaching-team minutes
 * with their agenda and attached files, and guardians' meetings with their files and agenda. It
 * also covers the classes linked to teaching-team minutes, a class's discipline offers and shift
 * counts, and a lesson summary's signatures. Each public method opens its own "InovarGlobal"
 * connection and disposes it on return. The list methods read the minutes first, then fill each
 * one's Ficheiros through AnexoActa.Da on the same open connection, passing the kind that tells
 * the two sets of minutes apart.
 */
using Dapper;
using InovarDal;
using InovarMais.Core.Shared;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;

namespace InovarServices.EnsinoBasico
{
    /// <summary>A file attached to minutes.</summary>
    public class AnexoActa
    {
        public int IDFile { get; set; }
        public int IDLigacaoFilea { get; set; }
        public byte[] File { get; set; }
        public string FileNAme { get; set; }
        public int Num { get; set; }
        public string Descricao { get; set; }

        /// <summary>The files of the minutes of that kind (EquipaPedagogica or ReuniaoEE), in order.</summary>
        internal static List<AnexoActa> Da(IDbConnection db, string tipo, int idActa)
        {
            // Tipo is the kind the caller passes ("EquipaPedagogica" or "ReuniaoEE"), so one
            // IdActa value can hold files of either set of minutes. The caller's connection is
            // reused and must already be open. No files gives an empty list.
            return db.Query<AnexoActa>(
                "SELECT IDFile, IDLigacaoFilea, File, FileNAme, Num, Descricao FROM AnexoActa WHERE Tipo = @tipo AND IdActa = @idActa ORDER BY Num",
                new { tipo, idActa }).ToList();
        }
    }

    /// <summary>Minutes of a class's teaching-team meeting.</summary>
    public class ActaEquipaPedagogica
    {
        public int Pk_EquipaPedagogicaActas { get; set; }
        /// <summary>
        /// Read-only alias of Pk_EquipaPedagogicaActas. It has no setter, so query mapping fills
        /// only the key.
        /// </summary>
        public int idActa => Pk_EquipaPedagogicaActas;
        public DateTime Data { get; set; }
        public string Hora { get; set; }
        public int FK_Sala { get; set; }
        public int NumeroAta { get; set; }
        public string TextoActa { get; set; }
        public bool ActaBloqueada { get; set; }
        /// <summary>
        /// Both lists start empty rather than null. DaListaDataHorasEAnexoActas fills only
        /// Ficheiros, and DaActaEquipaPedagogica fills only OrdemTrabalhos.
        /// </summary>
        public List<OrdemTrabalhoActa> OrdemTrabalhos { get; set; } = new List<OrdemTrabalhoActa>();
        public List<AnexoActa> Ficheiros { get; set; } = new List<AnexoActa>();
    }

    public class OrdemTrabalhoActa
    {
        public int idTrabalho { get; set; }
        public string TextoTrabalho { get; set; }
    }

    /// <summary>Minutes of a class's meeting with the students' guardians.</summary>
    public class ReuniaoEncarregadoEducacao
    {
        public int PK_ReuniaoEncarregadoDeEducacao { get; set; }
        public DateTime Data { get; set; }
        public bool Encerrada { get; set; }
        public int FK_Sala { get; set; }
        public int NumAta { get; set; }
        public string TextoAta { get; set; }
        public List<AnexoActa> Ficheiros { get; set; } = new List<AnexoActa>();
    }

    public class ReuniaoEncarregadoEducacaoOrdemTrabalho
    {
        public int Pk_ReuniaoEncarregadoEducacaoOrdemTrabalho { get; set; }
        public string OrdemTrabalho { get; set; }
    }

    public static class EB111
    {
        /// <summary>The classes whose teaching team the minutes belong to.</summary>
        public static List<int> GetIdsTurmasEquipaPedagogica(int idActa)
        {
            using (var db = Connections.Open("InovarGlobal"))
            {
                // UNION merges the class on the minutes row with the extra classes in
                // EquipaPedagogicaActaTurma and drops duplicates, so a class listed in both
                // appears once. No match gives an empty list.
                return db.Query<int>(
                    @"SELECT IdTurma FROM EquipaPedagogicaActa WHERE Pk_EquipaPedagogicaActas = @idActa
                      UNION SELECT IdTurma FROM EquipaPedagogicaActaTurma WHERE IdActa = @idActa", new { idActa }).ToList();
            }
        }
    }

    public class OfertaDisciplina
    {
        public int IDOferta { get; set; }
        public string Nome { get; set; }
        public bool MostraNaImpressao { get; set; }
    }

    public class TurmaService
    {
        /// <summary>How many shifts the curricular offer is split into.</summary>
        public int DaNumeroMaximoTurnosPelaOfertaCurricular(int idOfertaCurricular)
        {
            using (var db = Connections.Open("InovarGlobal"))
            {
                // Reading as int? lets a missing offer or a NULL NumeroTurnos come back as null,
                // which ?? turns into 0.
                return db.ExecuteScalar<int?>("SELECT NumeroTurnos FROM OfertaCurricular WHERE Pk_OfertaCurricular = @idOfertaCurricular",
                    new { idOfertaCurricular }) ?? 0;
            }
        }

        /// <summary>The class's discipline offers, by name, with whether printouts show them.</summary>
        public static List<OfertaDisciplina> DaDisciplinasDaTurmasMostraOuNao(int idTurma)
        {
            using (var db = Connections.Open("InovarGlobal"))
            {
                // Ordered by discipline name, then shift, so a discipline split into shifts gives
                // one entry per shift, side by side.
                return db.Query<OfertaDisciplina>(
                    @"SELECT o.Id AS IDOferta, d.NomeExtenso AS Nome, o.MostraNaImpressao FROM OfertaTurno o JOIN Disciplina d ON d.Pk_Disciplina = o.IdDisciplina
                      WHERE o.IdTurma = @idTurma ORDER BY d.NomeExtenso, o.Turno", new { idTurma }).ToList();
            }
        }
    }

    public partial class ProfessorServiceNovoLayout
    {
        public void ApagaAssinaturasDoSumario(int idSumario)
        {
            using (var db = Connections.Open("InovarGlobal"))
            {
                // Deletes every signature of the summary; when there are none it changes nothing.
                db.Execute("DELETE FROM AssinaturaSumario WHERE IdSumario = @idSumario", new { idSumario });
            }
        }

        /// <summary>The class's teaching-team minutes, newest first, with their files.</summary>
        public List<ActaEquipaPedagogica> DaListaDataHorasEAnexoActas(int idTurma)
        {
            using (var db = Connections.Open("InovarGlobal"))
            {
                // Sorting by Data, then Hora, both descending, puts the latest meeting of a day
                // first.
                var actas = db.Query<ActaEquipaPedagogica>(
                    "SELECT * FROM EquipaPedagogicaActa WHERE IdTurma = @idTurma ORDER BY Data DESC, Hora DESC", new { idTurma }).ToList();
                // Runs one file query per minutes on the same connection. ForEach runs at once, so
                // every query finishes before the using disposes the connection.
                actas.ForEach(a => a.Ficheiros = AnexoActa.Da(db, "EquipaPedagogica", a.Pk_EquipaPedagogicaActas));
                return actas;
            }
        }

        /// <summary>The minutes with their agenda; null when there are none with that id.</summary>
        public ActaEquipaPedagogica DaActaEquipaPedagogica(int idActa)
        {
            using (var db = Connections.Open("InovarGlobal"))
            {
                var acta = db.Query<ActaEquipaPedagogica>("SELECT * FROM EquipaPedagogicaActa WHERE Pk_EquipaPedagogicaActas = @idActa", new { idActa }).FirstOrDefault();
                // When no minutes have that id, the agenda query is skipped and null goes back to
                // the caller.
                if (acta != null)
                {
                    acta.OrdemTrabalhos = db.Query<OrdemTrabalhoActa>(
                        "SELECT idTrabalho, TextoTrabalho FROM EquipaPedagogicaActaOrdemTrabalho WHERE IdActa = @idActa ORDER BY idTrabalho", new { idActa }).ToList();
                }
                return acta;
            }
        }
    }

    public partial class TurmaServiceNovoLayout
    {
        /// <summary>The class's meetings with guardians, newest first (only the written ones when asked).</summary>
        public List<ReuniaoEncarregadoEducacao> DaListaDataHorasEAnexosReunioesEncarregadoEducacao(int idTurma, AppItem app, bool apenasAtasEscritas)
        {
            using (var db = Connections.Open("InovarGlobal"))
            {
                // With apenasAtasEscritas false the first test is true, so every meeting of the
                // class and app is kept. With true, only meetings whose TextoAta is neither NULL
                // nor empty are kept. The app enum is sent as its int value.
                var reunioes = db.Query<ReuniaoEncarregadoEducacao>(
                    @"SELECT * FROM ReuniaoEncarregadoEducacao WHERE IdTurma = @idTurma AND App = @app
                      AND (@apenasAtasEscritas = 0 OR IFNULL(TextoAta, '') <> '') ORDER BY Data DESC",
                    new { idTurma, app = (int)app, apenasAtasEscritas }).ToList();
                // Loads files the same way as the teaching-team list, with the kind "ReuniaoEE".
                reunioes.ForEach(r => r.Ficheiros = AnexoActa.Da(db, "ReuniaoEE", r.PK_ReuniaoEncarregadoDeEducacao));
                return reunioes;
            }
        }

        public List<ReuniaoEncarregadoEducacaoOrdemTrabalho> DaListaOrdemTrabalhoReuniaoEncEdc(int idReuniao)
        {
            using (var db = Connections.Open("InovarGlobal"))
            {
                // Returns the agenda items of one meeting in key order; an unknown meeting gives
                // an empty list.
                return db.Query<ReuniaoEncarregadoEducacaoOrdemTrabalho>(
                    @"SELECT Pk_ReuniaoEncarregadoEducacaoOrdemTrabalho, OrdemTrabalho FROM ReuniaoEncarregadoEducacaoOrdemTrabalho
                      WHERE FK_ReuniaoEncarregadoEducacao = @idReuniao ORDER BY Pk_ReuniaoEncarregadoEducacaoOrdemTrabalho", new { idReuniao }).ToList();
            }
        }
    }
}
