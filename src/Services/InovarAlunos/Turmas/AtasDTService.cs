/*
 * Maps meeting minutes data from the Inovar service layer into API models wrapped in Result
 * values. Two methods read a class's pedagogical team minutes, one as a list of summaries with
 * their files and one as a single detailed minute with its agenda. A third reads a class's
 * guardians' meeting minutes, and a fourth gathers the subjects of the classes tied to one minute.
 * Each method is static, and a zero id produces an error Result with an empty message.
 */
using System.Collections.Generic;
using System.Linq;
using System.Web;
using InovarMais.Core.Shared;
using galnevex.API.Models;
using galnevex.API.Models.Turmas;
using galnevex.Services.Responses;
using InovarServices;
using InovarServices.EnsinoBasico;
using InovarServices.EnsinoBasico.Impressao;

namespace galnevex.API.Services.InovarAlunos.Turmas
{
    public class AtasDTService
    {
        public static Result<List<AtaDTSimples>> GetAtasCT(int idTurma)
        {
            // Zero is treated as no class chosen, so no service call is made.
            if (idTurma == 0)
            {
                return Result<List<AtaDTSimples>>.FromError("");
            }

            var atas = new List<AtaDTSimples>();

            var dt = new ProfessorServiceNovoLayout().DaListaDataHorasEAnexoActas(idTurma);

            // This early return gives the same empty list the projection would produce; it only
            // skips the mapping.
            if (!dt.Any())
            {
                return Result<List<AtaDTSimples>>.FromOk(atas);
            }

            // Each row becomes a summary, and its attached files are copied field by field into
            // FicheiroAta.
            atas = dt.Select(x => new AtaDTSimples
            {
                IdAta = x.Pk_EquipaPedagogicaActas,
                Data = x.Data,
                Hora = x.Hora,
                Ficheiros = x.Ficheiros.Select(z => new FicheiroAta
                {
                    File = z.File,
                    FileName = z.FileNAme,
                    IdFile = z.IDFile,
                    IdLigacaoFile = z.IDLigacaoFilea,
                    Num = z.Num,
                    Descricao = z.Descricao
                }).ToList()
            }).ToList();

            return Result<List<AtaDTSimples>>.FromOk(atas);
        }

        public static Result<AtaDT> GetAtaCTById(int idAta)
        {
            if (idAta == 0)
            {
                return Result<AtaDT>.FromError("");
            }

            var ata = new ProfessorServiceNovoLayout().DaActaEquipaPedagogica(idAta);

            // A minute that is not found is reported as an error. The list methods instead answer
            // with an empty list.
            if (ata == null)
            {
                return Result<AtaDT>.FromError("");
            }

            return Result<AtaDT>.FromOk(new AtaDT
            {
                IdAta = ata.idActa,
                Data = ata.Data,
                Hora = ata.Hora,
                IdSala = ata.FK_Sala,
                NumeroAta = ata.NumeroAta,
                TextoAta = ata.TextoActa,
                Encerrada = ata.ActaBloqueada,
                OrdemTrabalho = ata.OrdemTrabalhos.Select(x => new AtaOrdemTrabalho { Id = x.idTrabalho, Texto = x.TextoTrabalho }).ToList()
            });
        }

        public static Result<List<AtaDT>> GetAtasReuniaoEE(int idTurma, int app, bool apenasAtasEscritas)
        {
            // app is cast to AppItem below, so a zero value is rejected here together with a zero
            // class id.
            if (idTurma == 0 || app == 0)
            {
                return Result<List<AtaDT>>.FromError("");
            }
            
            var atas = new List<AtaDT>();

            var dt = new TurmaServiceNovoLayout().DaListaDataHorasEAnexosReunioesEncarregadoEducacao(idTurma, (AppItem)app, apenasAtasEscritas);

            if (!dt.Any())
            {
                return Result<List<AtaDT>>.FromOk(atas);
            }

            // Data keeps only the date part, and Hora is the short time string of the same
            // DateTime. For example, 14:30 on some day becomes that day at midnight plus "14:30"
            // in the current culture's format. The agenda is fetched with a new service call for
            // each meeting, so n meetings cost n extra queries.
            atas = dt.Select(x => new AtaDT
            {
                IdAta = x.PK_ReuniaoEncarregadoDeEducacao,
                Data = x.Data.Date,
                Hora = x.Data.ToShortTimeString(),
                Encerrada = x.Encerrada,
                IdSala = x.FK_Sala,
                NumeroAta = x.NumAta,
                TextoAta = x.TextoAta,
                OrdemTrabalho = new TurmaServiceNovoLayout().DaListaOrdemTrabalhoReuniaoEncEdc(x.PK_ReuniaoEncarregadoDeEducacao).Select(o => new AtaOrdemTrabalho{Id = o.Pk_ReuniaoEncarregadoEducacaoOrdemTrabalho, Texto = o.OrdemTrabalho}).ToList(),
                Ficheiros = x.Ficheiros.Select(z => new FicheiroAta
                {
                    File = z.File,
                    FileName = z.FileNAme,
                    IdFile = z.IDFile,
                    IdLigacaoFile = z.IDLigacaoFilea,
                    Num = z.Num,
                    Descricao = z.Descricao
                }).ToList()
            }).ToList();

            return Result<List<AtaDT>>.FromOk(atas);
        }

        public static Result<List<DisciplinaTurma>> GetEB111Disciplinas(int idAta)
        {
            if (idAta == 0)
            {
                return Result<List<DisciplinaTurma>>.FromError("");
            }

            var result = new List<DisciplinaTurma>();

            // The minute's id selects the classes of its pedagogical team.
            var turmasIds = EB111.GetIdsTurmasEquipaPedagogica(idAta);

            foreach (var idTurma in turmasIds)
            {
                // Zero ids among the returned classes are skipped rather than queried.
                if (idTurma == 0)
                {
                    continue;
                }
                var disciplinas = TurmaService.DaDisciplinasDaTurmasMostraOuNao(idTurma);
                
                // Subjects from several classes are appended without removing duplicates, and each
                // one has MostraNaImpressao set to true.
                result.AddRange(disciplinas.Select(x => new DisciplinaTurma{IdOferta = x.IDOferta, Nome = x.Nome, MostraNaImpressao = true}));
            }

            return Result<List<DisciplinaTurma>>.FromOk(result);
        }
    }
}
