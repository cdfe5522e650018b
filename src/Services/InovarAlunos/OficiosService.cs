/*
 * Manages formal letters sent by post to a class's students, their guardians or other recipients.
 * Each letter is stored as communication records grouped into packages in a communications store.
 * Most operations first build a profile string from the teacher, the class and whether that
 * teacher is class director, and that profile scopes which packages are read, archived or
 * restored. Saving renders one PDF per ticked recipient, registers a communication with that PDF
 * attached, logs guardian letters in the class-director log, then groups all new communications
 * into one package and returns the PDFs zipped. Listing rebuilds letters by matching stored
 * receivers' external ids against the class roster, and separate methods edit the student's and
 * guardian's addresses.
 */
using galnevex.API.Models;
using galnevex.Services.Responses;
using InovarMais.Comunicacoes.Hub.API.V1;
using InovarMais.Comunicacoes.Hub.Domain;
using InovarMais.Core;
using InovarMais.Core.Extensions;
using InovarMais.Core.Shared;
using InovarMais.Reporting;
using InovarServices;
using InovarServices.EnsinoBasico;
using InovarServices.GLOBAL_;
using InovarServices.GLOBAL_.Profissional;
using Relatorios.Alunos.RelatorioOficioAlunos;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text.RegularExpressions;
using Telerik.Reporting;
using InovarMais.Core.Extensions.Objects;
using InovarMais.Core.Extensions.Collections;
using InovarMais.Reporting.Constants;
using InovarMais.Core.Extensions.Images;
using InovarMais.Reporting.Utils;
using InovarMais.Core.Extensions.Streams;
using InovarMais.Core.Extensions.Dates;
using galnevex.Services.Responses.Extensions;
using InovarDal.DALIDENT;
using InovarDal.DataStructRegular;
using InovarDal.DALMISI;
using InovarDal.DALENSINOBASICO;
using InovarDal.IdentOrmModel;
using InovarDal.DALMATRICULAS;
using InovarServices.DALDTOs;
using InovarProfissionalDAL.DAL;
using AlunoService = InovarServices.GLOBAL_.AlunoService;
using TurmaService = InovarProfissionalDAL.DAL.TurmaService;

namespace galnevex.API.Services.InovarAlunos
{
    public class OficiosService
    {
        /// <summary>
        /// Client-system name passed with every call to the communications store below, so all
        /// reads and writes here use the same value.
        /// </summary>
        private const string SistemaCliente = "InovarAlunos";

        /// <summary>
        /// Shared reader and writer built once from the communications and global connection
        /// strings; all store access in this class goes through these two static instances.
        /// </summary>
        private static readonly ReadAPI LeituraBD = new ReadAPI(
            SQL.GetConnectionString(BdItem.Comunicacoes),
            SQL.GetConnectionString(BdItem.InovarGlobal));
        private static readonly WriteAPI GravarBD = new WriteAPI(
            SQL.GetConnectionString(BdItem.Comunicacoes),
            SQL.GetConnectionString(BdItem.InovarGlobal));

        /// <summary>
        /// Wraps the class-director check in a Result that is always Ok, carrying false when the
        /// teacher is not the class director.
        /// </summary>
        public static Result<bool> CheckDiretorTurma(int idTurma, int idProfessor, AppItem app)
        {
            var result = CheckIsDT(idTurma, idProfessor, app);
            return Result<bool>.FromOk(result);
        }

        /// <summary>
        /// Returns the user's HTML email signature only when the current teacher is the one who
        /// started the letter; an initial id of 0 or less, or a different teacher, yields Ok with
        /// an empty string.
        /// </summary>
        public static Result<string> GetAssinaturaDocente(int idProfessor, int idProfessorInicial, int userId)
        {
            var mesmoDocente = idProfessorInicial > 0 && idProfessorInicial == idProfessor;
            var assinatura = "";
            if (mesmoDocente)
            {
                assinatura = InovarServices.EMAIL.EmailAssinaturaService.GetAssinaturaComLineBreaksHtml(userId);
            }
            return Result<string>.FromOk(assinatura);
        }

        /// <summary>
        /// Builds the letters visible to the current profile, one per stored package that has at
        /// least one communication, each matched against the class roster.
        /// </summary>
        public static Result<List<Oficio>> GetOficios(int idTurma, int idProfessor, AppItem app)
        {
            var perfil = GetPerfil(idTurma, idProfessor, app);
            var alunos = GetAlunosTurma(app, idTurma);
            var oficios = new List<Oficio>();
            // Packages are scoped by the profile string, so the same teacher sees a different set
            // when their class-director status changes.
            var pacotes = LeituraBD.CarregarPacotesPorPerfil(SistemaCliente, perfil);
            foreach (var pacote in pacotes)
            {
                var registos = LeituraBD.CarregarRegistosPorPacote(SistemaCliente, pacote.Id);
                // Empty packages are skipped so no letter without communications is listed.
                if (registos.Count == 0) continue;
                oficios.Add(PreencheObjOficio(registos.ToList(), pacote, alunos, idTurma, idProfessor, app));
            }
            // A class director also sees guardian letters linked from the class-director log for
            // any student in the class, even when they were issued under another profile.
            if (CheckIsDT(idTurma, idProfessor, app))
            {
                var idsComunicacoesDirTurmaATratar = RegistosDirectorTurmaService
                    .DaPksRegistoComunicacaoEnviadasAsMatriculas(alunos.Select(x => x.IdMatricula).Distinct(), app).ToList();
                // Communications already reached through the profile's own packages are removed so
                // no guardian letter is listed twice; e.g. log ids {5, 8, 9} minus already loaded
                // {8} leaves {5, 9}. Only guardian ids are compared because Save only logs
                // guardian letters.
                var idsComunicacoesJaRecuperadas = oficios.SelectMany(x => x.Destinatarios)
                    .Where(x => x.EE != null && x.EE.IdComunicacao != null).Select(x => x.EE.IdComunicacao.Value).ToList();
                idsComunicacoesDirTurmaATratar = idsComunicacoesDirTurmaATratar.Except(idsComunicacoesJaRecuperadas).ToList();

                if (idsComunicacoesDirTurmaATratar != null && idsComunicacoesDirTurmaATratar.Any())
                {
                    // The remaining communications are regrouped by their package, and each group
                    // becomes a package object whose subject and dates come from its first
                    // communication.
                    foreach (var item in LeituraBD.CarregarRegistosComunicacao(SistemaCliente, idsComunicacoesDirTurmaATratar)
                        .GroupBy(x => x.IdPacoteComunicacoes))
                    {
                        var pct = new Pacote() { Id = item.Key, Assunto = item.First().Assunto, DataComunicacao = item.First().DataComunicacao, DataEnvio = item.First().DataEnvio };
                        // The prefix keeps these ids distinct from the profile's own package ids
                        // in the returned list.
                        pct.Id = $"DTSubstituto_{pct.Id}";
                        oficios.Add(PreencheObjOficio(item.ToList(), pct, alunos, idTurma, idProfessor, app));
                    }
                }
            }
            // Having no letters at all is reported as an error with an empty message, not as an
            // empty Ok list.
            if (oficios.Any() == false)
            {
                return Result<List<Oficio>>.FromError("");
            }

            return Result<List<Oficio>>.FromOk(oficios);
        }

        /// <summary>
        /// Returns the class roster as letter recipients; class id 0 or an empty roster is an
        /// error.
        /// </summary>
        public static Result<List<OficioDestinatario>> GetDestinatarios(int idTurma, AppItem app)
        {
            if (idTurma == 0)
            {
                return Result<List<OficioDestinatario>>.FromError("");
            }
            var alunos = GetAlunosTurma(app, idTurma);
            if (alunos == null || alunos.Any() == false)
            {
                return Result<List<OficioDestinatario>>.FromError("");
            }

            return Result<List<OficioDestinatario>>.FromOk(alunos);
        }

        /// <summary>
        /// Archives a letter through the store's package call that takes the letter id and the
        /// profile recomputed from the letter's class, teacher and app; any exception becomes a
        /// generic error with no detail.
        /// </summary>
        public static Result ArquivarOficio(Oficio oficio)
        {
            if (oficio == null)
            {
                return Result.FromError("");
            }
            // The profile is recomputed from current data, so it matches the one used at save time
            // only if the teacher's director status is unchanged.
            var perfil = GetPerfil(oficio.IdTurma, oficio.IdProfessor, oficio.App);
            try
            {
                GravarBD.ApagarPacoteComunicacao(SistemaCliente, oficio.IdOficio, perfil);
                return Result.FromOk("");
            }
            catch
            {
                return Result.FromError("");
            }
        }

        /// <summary>
        /// Lists archived letters for the profile, one per package, with subject, dates and message
        /// text taken from the first communication of each group; recipients are not filled in.
        /// </summary>
        public static Result<List<Oficio>> GetOficiosArquivados(int idTurma, int idProfessor, AppItem app)
        {
            var perfil = GetPerfil(idTurma, idProfessor, app);
            var oficios = new List<Oficio>();
            // The flag is passed as true here, unlike the reads in GetOficios, and every letter
            // built from the result is marked both archived and sent.
            var registos = LeituraBD.CarregarRegistosPorPerfil(SistemaCliente, perfil, true);
            if (registos.Any() == false)
            {
                return Result<List<Oficio>>.FromError("");
            }
            foreach (var comunicacoes in registos.GroupBy(x => x.IdPacoteComunicacoes))
            {
                oficios.Add(new Oficio()
                {
                    Assunto = comunicacoes.FirstOrDefault().Assunto,
                    DataComunicacao = comunicacoes.FirstOrDefault().DataComunicacao,
                    Data = comunicacoes.FirstOrDefault().DataEnvio.Value,
                    IdOficio = comunicacoes.FirstOrDefault().IdPacoteComunicacoes,
                    Mensagem = comunicacoes.FirstOrDefault().ConteudoText,
                    Arquivado = true,
                    Enviado = true
                });
            }
            if (oficios == null || oficios.Any() == false)
            {
                return Result<List<Oficio>>.FromError("");
            }

            return Result<List<Oficio>>.FromOk(oficios);
        }

        /// <summary>
        /// Restores packages by id under the caller's profile; an empty id list, class 0 or teacher
        /// 0 is rejected before any store call.
        /// </summary>
        public static Result RecuperarOficios(OficiosARecuperar oficios)
        {
            if (oficios.Ids.Any() == false || oficios.IdTurma == 0 || oficios.IdProfessor == 0)
            {
                return Result.FromError("");
            }
            var perfil = GetPerfil(oficios.IdTurma, oficios.IdProfessor, oficios.App);
            try
            {
                GravarBD.RecuperarPacotesComunicacao(SistemaCliente, oficios.Ids, perfil);
                return Result.FromOk("");
            }
            catch
            {
                return Result.FromError("");
            }
        }

        /// <summary>
        /// Address editing rules: without sensitive-data access the answer is always an error; an
        /// admin is always allowed; anyone else must be class director and the class setting
        /// allowing the director to edit identification data must be on.
        /// </summary>
        public static Result<bool> CheckCanEditMorada(int idTurma, int idProfessor, bool podeAcederDadosSensiveis, bool isAdmin,
            AppItem app)
        {
            var msgErro = $"Não pode aceder a dados sensíveis.";
            if (podeAcederDadosSensiveis)
            {
                if (isAdmin)
                {
                    return Result<bool>.FromOk(true);
                }
                // A non-director gets the same generic sensitive-data message as a caller without
                // access.
                if (!CheckIsDT(idTurma, idProfessor, app))
                {
                    return Result<bool>.FromError(msgErro);
                }
                // Class settings are loaded per app; when the flag is off the error names the
                // setting to turn on.
                var configTurma = DadosExtraTurmaFactory.GetService(app).Get<ConfigTurmaAluno>(idTurma);
                if (configTurma.DTEditaIdent == false)
                {
                    return Result<bool>.FromError($"Não tem permissões para editar estes dados." +
                        $"{Environment.NewLine}" +
                        $"A opção \"Permissoes DT » DT pode editar as identificações\" não está ativa nas configurações da turma.");
                }
                return Result<bool>.FromOk(true);
            }
            return Result<bool>.FromError(msgErro);
        }

        /// <summary>
        /// Saves the student's own address to the student record, then copies it to the guardian
        /// record only when that guardian record has type 9, the student-as-guardian case.
        /// </summary>
        public static Result SaveDadosAluno(OficioDestinatario dados, string userName, int userId, string ip)
        {
            if (dados == null || dados.Aluno == null) { return Result.FromError(""); }

            var result = new List<string>();
            try
            {
                var aSvc = new AlunoService();
                // The student record is loaded by process number and written back with the new
                // residence and postal-code id, leaving its other fields as loaded.
                var identAluno = aSvc.DaDadosAluno(dados.NumeroProcesso);
                identAluno.Residencia = dados.Aluno.Residencia;
                identAluno.Id_Codigo_Postal = dados.Aluno.IdCodPostal;
                aSvc.GravaAlunoBasico(identAluno, null, null, userName, ip,
                    "D2C470C8-C4C4-4357-AF72-A2E89334E96E", userId, false);
                if (dados.App == AppItem.Profissional)
                {
                    SaveProprioOuDaTipoEEProfissional(dados, userName, userId, ip, apenasProprio: true);
                }
                else
                {
                    SaveProprioOuDaTipoEERegular(dados, userName, userId, ip, apenasProprio: true);
                }
            }
            catch 
            {
                // Any failure in either save collapses into one fixed message; the student record
                // may already be written when the later guardian save throws.
                var msgErro = "Problemas ao gravar edição de dados de aluno.";
                result.Add(msgErro);
            }

            if (result.Any())
            {
                return Result.FromError(String.Join($"{Environment.NewLine}", result));
            }

            return Result.FromOk();
        }

        /// <summary>
        /// Saves the guardian address to the enrolment's guardian record, then, for a father (type
        /// 1) or mother (type 2), also copies the address and postal code into the matching parent
        /// fields on the student record.
        /// </summary>
        public static Result SaveDadosEE(OficioDestinatario dados, string userName, int userId, string ip)
        {
            var result = new List<string>();
            try
            {
                var tipoEE = 0;
                if (dados.App == AppItem.Profissional)
                {
                    // With apenasProprio false the guardian record is always written; for type 9
                    // it receives the student's address instead of the guardian's.
                    tipoEE = SaveProprioOuDaTipoEEProfissional(dados, userName, userId, ip, apenasProprio: false);
                }
                else
                {
                    tipoEE = SaveProprioOuDaTipoEERegular(dados, userName, userId, ip, apenasProprio: false);
                }

                if (tipoEE.IsIn(1, 2)) //Só grava na ficha do aluno se for Pai ou Mãe
                {
                    var aSvc = new AlunoService();
                    var identAluno = aSvc.DaDadosAluno(dados.NumeroProcesso);
                    var utilSvc = new InovarServices.GLOBAL_.UtilService();
                    // The postal code id is resolved into its CP4, CP3 and locality parts, which
                    // the student record stores as separate fields for each parent.
                    var dtoCodPostal = utilSvc.DaDadosCodigoPostal(dados.EE.IdCodPostal);
                    // The outer check allows only 1 or 2, so the else branch is always the mother.
                    if (tipoEE == 1)
                    {
                        identAluno.MoradaPai = dados.EE.Residencia;

                        identAluno.CP4Pai = dtoCodPostal.CP4;
                        identAluno.CP3Pai = dtoCodPostal.CP3;
                        identAluno.CPLocalidadePai = dtoCodPostal.Localidade;
                    }
                    else
                    {
                        identAluno.MoradaMae = dados.EE.Residencia;

                        identAluno.CP4Mae = dtoCodPostal.CP4;
                        identAluno.CP3Mae = dtoCodPostal.CP3;
                        identAluno.CPLocalidadeMae = dtoCodPostal.Localidade;
                    }
                    aSvc.GravaAlunoBasico(identAluno, null, null, userName, ip,
                        "D2C470C8-C4C4-4357-AF72-A2E89334E96E", userId, false);
                }
            }
            catch 
            {
                var msgErro = "Problemas ao gravar edição de dados de Encarregado de Educação.";
                result.Add(msgErro);
            }

            if (result.Any())
            {
                return Result.FromError(String.Join($"{Environment.NewLine}", result));
            }
            return Result.FromOk();
        }

        /// <summary>
        /// Loads the guardian record by the guardian id and returns its type so callers can branch
        /// on it. With apenasProprio true it writes only for type 9 and otherwise returns
        /// untouched; with false it always writes, taking the address from the student part for
        /// type 9 and from the guardian part for any other type.
        /// </summary>
        private static int SaveProprioOuDaTipoEERegular(OficioDestinatario dados, string userName, int userId, string ip, bool apenasProprio)
        {
            var mSvc = new MatriculaService();
            var dtoEE = mSvc.DaDadosEncarregadoEducacao(dados.EE.Id);
            if (apenasProprio && dtoEE.Tipo != 9) //Gravar apenas os dados da própria ficha se estiver a editar dados do aluno para não afetar os dados de EE porque agora tem a ficha própria alterada para EE=Aluno...
            {
                return dtoEE.Tipo;
            }
            if (dtoEE.Tipo == 9) //Gravar a morada do EE na ficha do próprio aluno
            {
                dtoEE.Residencia = dados.Aluno.Residencia;
                dtoEE.Fk_CodigoPostal = dados.Aluno.IdCodPostal;
            }
            else
            {
                dtoEE.Residencia = dados.EE.Residencia;
                dtoEE.Fk_CodigoPostal = dados.EE.IdCodPostal;
            }
            // The record is saved against the enrolment id, not the guardian id it was loaded by.
            mSvc.GravaDadosMatriculaEncEdu(dados.IdMatricula, dtoEE, userName, ip);
            return dtoEE.Tipo;
        }

        /// <summary>
        /// Same steps as the regular variant, done through the professional enrolment service.
        /// </summary>
        private static int SaveProprioOuDaTipoEEProfissional(OficioDestinatario dados, string userName, int userId, string ip, bool apenasProprio)
        {
            var profMSvc = new ProfissionalMatriculaService();
            // The guardian is read with useProfBd true but saved with useProfBd false; both calls
            // pass the flag explicitly.
            var dtoEE = profMSvc.DaDadosEncarregadoEducacao(dados.EE.Id, useProfBd: true);
            if (apenasProprio && dtoEE.Tipo != 9) //Gravar apenas os dados da própria ficha se estiver a editar dados do aluno para não afetar os dados de EE porque agora tem a ficha própria alterada para EE=Aluno...
            {
                return dtoEE.Tipo;
            }
            if (dtoEE.Tipo == 9) //Gravar a morada do EE na ficha do próprio aluno
            {
                dtoEE.Residencia = dados.Aluno.Residencia;
                dtoEE.Fk_CodigoPostal = dados.Aluno.IdCodPostal;
            }
            else
            {
                dtoEE.Residencia = dados.EE.Residencia;
                dtoEE.Fk_CodigoPostal = dados.EE.IdCodPostal;
            }
            profMSvc.GravaDadosMatriculaEncEdu(dados.IdMatricula, dtoEE, userName, ip, useProfBd: false);
            return dtoEE.Tipo;
        }

        /// <summary>
        /// Creates and stores a letter. For each roster entry it renders and registers one
        /// communication per ticked target (student, guardian, other), reusing one registration
        /// template whose receiver list is replaced each time. It then groups all new ids into one
        /// package and returns the PDFs zipped.
        /// </summary>
        public static Result<byte[]> Save(Oficio oficio, string user, string ip)
        {
            if (oficio == null) { return Result<byte[]>.FromError(""); }

            var perfil = GetPerfil(oficio.IdTurma, oficio.IdProfessor, oficio.App);
            // Shared template for every communication of this letter: the same subject, text,
            // dates, postal delivery and the single emitting profile.
            var registo = new NovoRegistoComunicacao()
            {
                Assunto = oficio.Assunto,
                ConteudoText = oficio.Mensagem,
                DataComunicacao = oficio.DataComunicacao,
                DataEnvio = oficio.Data,
                MeioEnvio = MeioComunicacao.Correio,
                PerfisDeEmissao = new List<string>() { perfil }
            };
            // Running list of communication ids and map from file name to PDF, both filled by
            // SaveDestinatario across all recipients.
            var idsComunicacao = new List<int>();
            var dictFiles = new Dictionary<string, byte[]>();
            foreach (var dest in oficio.Destinatarios)
            {
                if (dest.ParaAluno)
                {
                    SaveDestinatario(registo, oficio, dest, dest.Aluno, ref dictFiles, ref idsComunicacao);
                }
                if (dest.ParaEE)
                {
                    // SaveDestinatario sets dest.EE.IdComunicacao, which the director-log entry
                    // below reads with .Value, so this save must come first.
                    SaveDestinatario(registo, oficio, dest, dest.EE, ref dictFiles, ref idsComunicacao);

                    var dirTurmaService = new RegistosDirectorTurmaService();
                    int tipoRegisto = (int)TiposRegisto.Comunicacao;
                    // Designation of the communication record type, looked up from the type table,
                    // with an empty TipoRegisto as the fallback.
                    var tipoRegistoComunicacao = InovarServices.EnsinoBasico.UtilService.HashTipoRegisto(new[] { tipoRegisto }).Try(tipoRegisto, new TipoRegisto()).Designacao;
                    // The log entry stores the message as plain text, the student's enrolment and
                    // app, and a link to the guardian communication just created; GetOficios
                    // follows these links to find a director's guardian letters.
                    var registoDTOUpd =
                        new DTORegistoDirectorTurma(0, DateTime.Now, tipoRegistoComunicacao, tipoRegisto,
                        HtmlStripper(oficio.Mensagem),
                        dest.IdMatricula, oficio.App)
                        {
                            FK_RegistoComunicacao = dest.EE.IdComunicacao.Value,
                        };
                    dirTurmaService.GravaRegistoDT(registoDTOUpd, user, ip);
                }
                if (dest.ParaOutro)
                {
                    SaveDestinatario(registo, oficio, dest, dest.Outro, ref dictFiles, ref idsComunicacao);
                }
            }

            // When no target was ticked, nothing was registered, so an error is returned and no
            // package is created.
            if (idsComunicacao.Any() == false)
            {
                return Result<byte[]>.FromError("");
            }
            // Packaging happens only after every communication exists, grouping them all into one
            // package.
            GravarBD.AssociarComunicacoesEmPacote(SistemaCliente, idsComunicacao);
            return Result<byte[]>.FromOk(InovarServices.Zip.CompressBytes(dictFiles));
        }

        /// <summary>
        /// Renders one recipient's PDF, adds it under its file name, registers the communication
        /// with the PDF attached, and stores the new id both on the recipient object and in the
        /// running list. File names must be unique within one letter, since Dictionary.Add throws
        /// on a repeated key.
        /// </summary>
        private static void SaveDestinatario(NovoRegistoComunicacao registo, Oficio oficio, OficioDestinatario aluno, OficioDestinatarioSimples dest,
            ref Dictionary<string, byte[]> dictFiles, ref List<int> idsComunicacao)
        {
            var fileName = dest.BuildReportName(aluno.NomeAluno);
            var file = GetReport(oficio, aluno, dest);
            dictFiles.Add(fileName, file);
            dest.IdComunicacao = SaveComunicacao(registo, dest.Id, dest.Tipo, fileName, file);
            idsComunicacao.Add(dest.IdComunicacao.Value);
        }

        /// <summary>
        /// Profile string is the role followed by the teacher and class ids with no separator, e.g.
        /// teacher 12 directing class 345 gives "diretorturma12345", and a plain teacher gives
        /// "professor12345".
        /// </summary>
        private static string GetPerfil(int idTurma, int idProfessor, AppItem app)
        {
            var perfil = "";
            if (CheckIsDT(idTurma, idProfessor, app))
            {
                perfil = "diretorturma";
            }
            else
            {
                perfil = "professor";
            }
            return $"{perfil}{idProfessor}{idTurma}";
        }

        /// <summary>
        /// The receiver carries the raw id plus a typed external id; the external id is what
        /// PreencheObjOficio matches on when letters are read back.
        /// </summary>
        private static Receptor FillReceptor(int idDestinatario, TipoDestinatario tipo)
        {
            return new Receptor()
            {
                UserId = idDestinatario,
                ExternalUserId = BuildExternalUserId(tipo, idDestinatario)
            };
        }

        private static string BuildExternalUserId(TipoDestinatario tipo, int idDestinatario)
        {
            return $"{GetPrefixUser(tipo)}{idDestinatario}";
        }

        /// <summary>
        /// Prefixes keep ids of different recipient kinds apart, e.g. guardian 7 becomes "EE_7"
        /// while student 7 becomes "Aluno_7"; any other type gets no prefix.
        /// </summary>
        private static string GetPrefixUser(TipoDestinatario tipo)
        {
            switch (tipo)
            {
                case TipoDestinatario.Aluno:
                    return "Aluno_";
                case TipoDestinatario.EE:
                    return "EE_";
                case TipoDestinatario.Outro:
                    return "Outro_";
            }
            return "";
        }

        /// <summary>
        /// Converts HTML to plain text: closing p, li and ul tags and br tags become newlines, all
        /// other tags are removed, entities are decoded and leading and trailing newline characters
        /// are trimmed. E.g. "&lt;p&gt;Ol&amp;aacute;&lt;/p&gt;&lt;p&gt;Bom dia&lt;/p&gt;" becomes
        /// "Olá", a newline, then "Bom dia".
        /// </summary>
        private static string HtmlStripper(string html)
        {
            html = WebUtility.HtmlDecode(Regex.Replace(Regex.Replace(html, @"<(\/(p|br|li|ul)|br\s*\/?)>", Environment.NewLine, RegexOptions.IgnoreCase), @"<[^>]*(>|$)", string.Empty));
            return html.Trim(Environment.NewLine.ToCharArray());
        }

        /// <summary>
        /// Replaces the template's receivers with this single recipient before registering, so each
        /// communication has exactly one receiver; PreencheObjOficio relies on this by reading
        /// Receptores[0].
        /// </summary>
        private static int SaveComunicacao(NovoRegistoComunicacao registo, int idDestinatario, TipoDestinatario tipo, string fileName, byte[] file)
        {
            registo.Receptores = new List<Receptor>()
            {
                FillReceptor(idDestinatario, tipo)
            };
            var id = GravarBD.RegistarComunicacao(SistemaCliente, registo);
            // The attachment is added after registration because it needs the new communication
            // id.
            GravarBD.AssociarAnexoNaComunicacao(SistemaCliente, id, fileName, file);
            return id;
        }

        /// <summary>
        /// Combines the school header data with one recipient's name and address, renders the
        /// letter report and returns it as PDF bytes; Save and PreVisualizarOficio both use it, so
        /// previews match stored letters.
        /// </summary>
        private static byte[] GetReport(Oficio oficio, OficioDestinatario aluno, OficioDestinatarioSimples dest)
        {
            var printer = new Relatorios.Alunos.RelatorioOficioAlunos.ODS.Imprime();
            var obj = PreparaOficio(oficio);

            obj.CodPostalEntidade = dest.CodPostal + " " + dest.Localidade;
            obj.MoradaEntidade = dest.Residencia;
            // Guardian and other letters also print the student's name; letters to the student
            // leave it unset.
            obj.DestinatarioEEouOutro = dest.Tipo == TipoDestinatario.EE || dest.Tipo == TipoDestinatario.Outro;
            obj.Entidade = dest.Nome;
            if (obj.DestinatarioEEouOutro)
            {
                obj.NomeAluno = aluno.NomeAluno;
            }
            // An empty or blank care-of field is passed to the report as the literal "vazio".
            obj.ResponsavelEntidade = !String.IsNullOrWhiteSpace(dest.AoCuidado) ? dest.AoCuidado : "vazio";
            // The font is read from the message HTML so the report uses the font chosen in the
            // editor.
            var rpt = printer.Imprime(obj, DevolveTipoLetra(oficio.Mensagem));
            var bytes = new MemoryStream(rpt.ToPDF()).ToByteArray(8192);
            return bytes;
        }

        /// <summary>
        /// Returns the stored PDF of one communication using its first attachment name; id 0 or a
        /// missing attachment is an error.
        /// </summary>
        public static Result<OficioFile> PrintOficio(int idComunicacao)
        {
            if (idComunicacao == 0)
            {
                return Result<OficioFile>.FromError("");
            }
            var nomesDocs = LeituraBD.CarregarNomesAnexos(SistemaCliente, idComunicacao);
            var fileName = nomesDocs.First();
            var file = LeituraBD.CarregarAnexo(SistemaCliente, idComunicacao, fileName);
            if (file == null)
            {
                return Result<OficioFile>.FromError("");
            }

            return Result<OficioFile>.FromOk(new OficioFile()
            {
                File = file,
                FileName = fileName
            });
        }

        /// <summary>
        /// Renders the same PDFs Save would for each ticked target, without storing anything, and
        /// merges them into one PDF for preview.
        /// </summary>
        public static Result<OficioFile> PreVisualizarOficio(Oficio oficio)
        {
            if (oficio == null)
            {
                return Result<OficioFile>.FromError("");
            }
            var bytes = new List<byte[]>();
            foreach (var dest in oficio.Destinatarios)
            {
                if (dest.ParaAluno)
                {
                    var file = GetReport(oficio, dest, dest.Aluno);
                    bytes.Add(file);
                }
                if (dest.ParaEE)
                {
                    var file = GetReport(oficio, dest, dest.EE);
                    bytes.Add(file);
                }
                if (dest.ParaOutro)
                {
                    var file = GetReport(oficio, dest, dest.Outro);
                    bytes.Add(file);
                }
            }
            if (bytes.Any() == false)
            {
                return Result<OficioFile>.FromError("");
            }
            var finalFile = InovarServices.GLOBAL_.UtilService.JuntarVariosPDFsNumSo(bytes, false, false);
            return Result<OficioFile>.FromOk(new OficioFile()
            {
                File = finalFile,
                FileName = "Pre_visualizar_oficios.pdf"
            });
        }

        /// <summary>
        /// Rebuilds a letter from one package's communications. Each roster entry is deep-cloned,
        /// tagged with the letter id and checked for a student, guardian and other communication by
        /// external id; only entries with at least one match become recipients.
        /// </summary>
        private static Oficio PreencheObjOficio(List<RegistoComunicacaoV1> registos, Pacote pacot, List<OficioDestinatario> alunos, int idTurma, int idProf, AppItem app)
        {
            var oficio = new Oficio()
            {
                Assunto = pacot.Assunto,
                Data = pacot.DataEnvio.Value,
                DataComunicacao = pacot.DataComunicacao,
                IdOficio = pacot.Id,
                App = app,
                IdProfessor = idProf,
                IdTurma = idTurma
            };
            // Keyed by the first receiver's external id, e.g. "EE_7"; a key with no records yields
            // an empty sequence, so FirstOrDefault gives null.
            var lookup = registos.ToLookup(x => x.Receptores[0].ExternalUserId);
            // Deep copy so the flags and ids set below stay out of the shared roster, which
            // GetOficios reuses for every package.
            var alunosCopy = alunos.DeepClone();
            foreach (var aluno in alunosCopy)
            {
                aluno.IdOficio = oficio.IdOficio;

                var comunAluno = lookup[$"{GetPrefixUser(TipoDestinatario.Aluno)}{aluno.IdAluno}"].FirstOrDefault();
                if (comunAluno != null)
                {
                    aluno.Aluno.Gerado = true;
                    aluno.Aluno.IdComunicacao = comunAluno.Id;
                    // Each match overwrites the message, so the letter ends with the text of the
                    // last matched communication.
                    oficio.Mensagem = comunAluno.ConteudoText;
                }

                var comunEE = lookup[$"{GetPrefixUser(TipoDestinatario.EE)}{aluno.EE.Id}"].FirstOrDefault();
                if (comunEE != null)
                {
                    aluno.EE.Gerado = true;
                    aluno.EE.IdComunicacao = comunEE.Id;
                    oficio.Mensagem = comunEE.ConteudoText;
                }

                // Other recipients are looked up under the student's id with the Outro_ prefix.
                var comunOutro = lookup[$"{GetPrefixUser(TipoDestinatario.Outro)}{aluno.IdAluno}"].FirstOrDefault();
                if (comunOutro != null)
                {
                    aluno.Outro.Gerado = true;
                    aluno.Outro.IdComunicacao = comunOutro.Id;
                    oficio.Mensagem = comunOutro.ConteudoText;
                }

                if (comunAluno != null || comunEE != null || comunOutro != null)
                {
                    oficio.Destinatarios.Add(aluno);
                }
            }

            return oficio;
        }

        /// <summary>
        /// Chooses the roster source by app; both sources return an empty list for class 0.
        /// </summary>
        private static List<OficioDestinatario> GetAlunosTurma(AppItem app, int idTurma)
        {
            if (app == AppItem.Profissional)
            {
                return GetAlunosTurmaProfissional(idTurma);
            }
            return GetAlunosTurmaRegular(idTurma);
        }

        private static List<OficioDestinatario> GetAlunosTurmaRegular(int idTurma)
        {
            if (idTurma == 0)
            {
                return new List<OficioDestinatario>();
            }
            var alunosAux = new InovarServices.OFICIOS.OficiosCon().DaListaAlunosTurma(idTurma);
            // Ordering settings are loaded for school key 1 and decide whether the roster is
            // sorted by name or by order number and whether the process number is used.
            var conf = new InovarDal.DALENSINOBASICO.Configuracao(InovarDal.DALENSINOBASICO.Configuracao.Columns.Fk_Escola, 1);
            InovarServices.GLOBAL_.UtilService.SetStudentsSorted(ref alunosAux, x => x.NomeAluno, x => x.NumeroOrdem, x => x.NumeroProcesso,
                conf.OrdenarPautasAlfabeticamente, conf.NumeroNaPautaProcesso);
            return PreencheAlunosTurma(alunosAux, AppItem.Regular);
        }

        private static List<OficioDestinatario> GetAlunosTurmaProfissional(int idTurma)
        {
            if (idTurma == 0)
            {
                return new List<OficioDestinatario>();
            }
            var alunosAux = new ProfissionalTurmaService().DaListaAlunosTurmaParaOficios(idTurma);
            var conf = new InovarProfissionalDAL.DAL.Configuracao(InovarProfissionalDAL.DAL.Configuracao.Columns.Fk_Escola, 1);
            InovarServices.GLOBAL_.UtilService.SetStudentsSorted(ref alunosAux, x => x.NomeAluno, x => x.NumeroOrdem, x => x.NumeroProcesso,
                conf.OrdemPautasAlfabetica, conf.NumeroNaPautaProcesso);
            return PreencheAlunosTurma(alunosAux, AppItem.Profissional);
        }

        /// <summary>
        /// Turns roster rows into recipients with student and guardian address blocks; the other
        /// target keeps the object's defaults.
        /// </summary>
        private static List<OficioDestinatario> PreencheAlunosTurma(List<DTOAlunoOficios> alunos, AppItem app)
        {
            if (alunos.Any() == false)
            {
                return new List<OficioDestinatario>();
            }
            // Postal codes for all students and guardians are fetched in one call, keyed by id; an
            // id not found falls back to a new empty postal-code object.
            var codigoPostal = InovarServices.EnsinoBasico.UtilService.HashCodigoPostal(alunos
                .Select(x => x.idCPaluno).Union(alunos.Select(x => x.idCPEE)).ToList());
            var lista = new List<OficioDestinatario>();
            foreach (var aluno in alunos)
            {
                var codigoPostalAluno = codigoPostal.Try(aluno.idCPaluno, new T_Codigos_Postai());
                var codigoPostalEE = codigoPostal.Try(aluno.idCPEE, new T_Codigos_Postai());
                // The guardian type is fetched with one service call per student and stored on
                // both the student and guardian entries, where the save methods read it back.
                int tipoRspPrincipal = 0;
                if (app == AppItem.Profissional)
                {
                    tipoRspPrincipal = new ProfissionalMatriculaService().DaDadosEncarregadoEducacao(aluno.IdEE, useProfBd: false).Tipo;
                }
                else
                {
                    tipoRspPrincipal = new MatriculaService().DaDadosEncarregadoEducacao(aluno.IdEE).Tipo;
                }
                // Postal text is the code, a hyphen, then the CP3 part, e.g. 4000 and 123 give
                // "4000-123".
                lista.Add(new OficioDestinatario()
                {                            
                    IdAluno = aluno.IdAluno,
                    IdMatricula = aluno.idMatricula,
                    NomeAluno = aluno.NomeAluno,
                    NumeroProcesso = aluno.NumeroProcesso,
                    NumeroOrdem = aluno.NumeroOrdem,
                    Aluno = new OficioDestinatarioSimples(TipoDestinatario.Aluno, aluno.IdAluno,
                        aluno.NomeAluno, aluno.ResidenciaAluno, $"{codigoPostalAluno.Codigo}-{codigoPostalAluno.CP3}",
                        codigoPostalAluno.Localidade, aluno.idCPaluno, tipoRspPrincipal),
                    EE = new OficioDestinatarioSimples(TipoDestinatario.EE, aluno.IdEE,
                        aluno.NomeEE, aluno.ResidenciaEE, $"{codigoPostalEE.Codigo}-{codigoPostalEE.CP3}",
                        codigoPostalEE.Localidade, aluno.idCPEE, tipoRspPrincipal),
                    App = app
                });
            }
            return lista;
        }

        /// <summary>
        /// Every role decision in this class, including the profile, the director checks and
        /// address editing, goes through this one call.
        /// </summary>
        private static bool CheckIsDT(int idTurma, int idProfessor, AppItem app)
        {
            return TurmaService.IsDiretorTurma(idProfessor, app, idTurma);
        }

        /// <summary>
        /// Gathers the report header for school key 1: contact details, school and regulator logos
        /// (turned into white images when empty), the letter date as zero-padded day-month-year,
        /// and the letter header and footer images for that school's key.
        /// </summary>
        private static Relatorios.Alunos.RelatorioOficioAlunos.ODS PreparaOficio(Oficio oficio)
        {
            var escolaSvc = new EscolaService();
            var escola = escolaSvc.TryGetDadosEscola(1);


            var imgSvc = new ImagensService();
            var logs = imgSvc.DaLogotiposRelatoriosByte(1);
            return new Relatorios.Alunos.RelatorioOficioAlunos.ODS()
            {
                Assunto = oficio.Assunto,
                Mensagem = oficio.Mensagem,
                ImagemCabecalhoLogotipoEscola = logs.Logotipo_Escola.ToWhiteImageIfEmpty(),
                ImagemCabecalhoOrgaoRegulador = logs.Logotipo_ME.ToWhiteImageIfEmpty(),
                Data = oficio.Data.To_ddmmyyyy_ZeroPadded(),
                Email = escola.Email,
                Fax = escola.Fax,
                NomeEscola = escola.NomeImpressao,
                Telefone = escola.Telefone,
                Morada = escola.Morada,
                ImagemCabecalho = imgSvc
                    .DaImagemCabecalhoOficioByte(escola.Pk_Escola, useBasesNormais: true).ToImage(),
                ImagemRodape = imgSvc.DaImagemRodapeOficioByte(escola.Pk_Escola, useBasesNormais: true).ToImage()
            };
        }

        /// <summary>
        /// Picks the report font from the message HTML: the first font-family style value, or else
        /// the first font face attribute, cut at the first comma and trimmed; the default is
        /// Trebuchet MS.
        /// </summary>
        private static string DevolveTipoLetra(string mensagemOficio)
        {
            if (string.IsNullOrEmpty(mensagemOficio))
                return  "Trebuchet MS";


            var result = "Trebuchet MS";

            if (mensagemOficio.Contains("font-family"))
            {
                // E.g. style="font-family: Arial, sans-serif;" gives " Arial, sans-serif" after
                // removing the prefix, then "Arial" after the comma cut and trim.
                var pos = mensagemOficio.IndexOf("font-family");
                // The value ends at its semicolon, or at the end of the style attribute.
                var fim = mensagemOficio.IndexOfAny(new[] { ';', '"' }, pos + 1);
                result = mensagemOficio.Substring(pos, fim - pos);
                result = result.Replace("font-family:", "");
                result = result.Replace(";\"", "");
            }
            else
            if (mensagemOficio.Contains("font face"))
            {
                // E.g. <font face="Verdana"> gives the text from the opening quote up to the
                // closing one, the quote becomes a space, and trimming leaves "Verdana".
                var pos = mensagemOficio.IndexOf(@"font face=""");
                pos = mensagemOficio.IndexOf(@"""", pos);
                var fim = mensagemOficio.IndexOf(@"""", pos + 1);
                result = mensagemOficio.Substring(pos, fim - pos).Replace('"', ' ');
            }

            // Requiring limite > 0 keeps a value that starts with a comma whole.
            var limite = result.IndexOf(@",");
            if (limite > 0)
            {
                result = result.Substring(0, limite);
            }

            return result.Trim();
        }
    }
}
