/*
 * Wraps the InovarServices school and utility services to manage the schools of a school group. It
 * covers syncing schools, listing and configuring them, choosing coordinators, teaching levels and
 * lesson-time grids, and writing group and school records to MISI. Most methods check their
 * arguments, create new service instances, copy the service DTOs into API models and wrap the
 * outcome in a Result, using FromError("") for bad or empty input. Several methods hardcode school
 * id 1 as the admin school. Whether that school is private decides if school codes starting with
 * "1" are allowed. No state is kept between calls.
 */
using galnevex.API.Models;
using galnevex.Services.Models;
using galnevex.Services.Responses;
using InovarDal.DALDTOs;
using InovarServices;
using InovarServices.DALDTOs;
using InovarServices.EnsinoBasico;
using ServiceStack.Common;
using System;
using System.Collections.Generic;
using System.Linq;

namespace galnevex.API.Services.InovarAlunos.Diversos.Agrupamento
{
    public class AgrupamentoService
    {
        /// <summary>
        /// idEscola only decides which sync runs: the Azores sync when VerificaEscolaAcores is
        /// true, the regular one otherwise. Neither sync call receives idEscola, only userName and
        /// ip.
        /// </summary>
        public static Result<int> SincronizarAgrupamento(int idEscola, string userName, string ip)
        {
            int novas = 0;
            var svcEscola = new InovarServices.GLOBAL_.EscolaService();
            var escolaAcores = svcEscola.VerificaEscolaAcores(idEscola);

            if(escolaAcores == true)
            {
                novas = new InovarServices.GLOBAL_.EscolaService().SincronizaAgrupamentosAcores
                                                                    (userName, ip);
            }
            else
            {
                novas = new InovarServices.GLOBAL_.EscolaService().SincronizaAgrupamentos
                                                                    (userName, ip);
            }

            // Success means at least one record was created, so a sync that finds nothing new
            // returns a failed Result carrying the value 0.
            return new Result<int>(novas > 0, "", novas);
        }

        /// <summary>
        /// Lists the schools under admin school 1. anoLetivo is only used in the coordinator
        /// lookup, but it is validated even when soAtivas is false.
        /// </summary>
        public static Result<List<ConfiguracaoEscolaSimples>> GetAgrupamentoEscolas(bool soAtivas, int anoLetivo)
        {
            if (anoLetivo <= 0)
                return Result<List<ConfiguracaoEscolaSimples>>.FromError("");
            var svcEscola = new InovarServices.GLOBAL_.EscolaService();
            const int idEscola = 1;

            var adminEscola = svcEscola.DaListaEscolaAgrupamento(idEscola, soAtivas);
            var escola = svcEscola.TryGetDadosEscola(idEscola);
            // The private status of the admin school controls the code filter in the loop below.
            var escolaPrivada = svcEscola.VerificaEscolaPrivada(escola.CodigoEscola);

            List<ConfiguracaoEscolaSimples> escolas = new List<ConfiguracaoEscolaSimples>();
            foreach (var item in adminEscola)
            {
                // For a non-private admin school, schools whose code starts with "1" are skipped.
                // For example, "123456" is dropped and "234567" is kept. A private admin school
                // keeps every school.
                if (escolaPrivada || !item.CodigoEscola.StartsWith("1"))
                    escolas.Add(new ConfiguracaoEscolaSimples
                    {
                        IdEscolaAgrupamento = item.Pk_EscolaAgrupamento,
                        IdEscola = item.Fk_Escola,
                        NomeEscola = item.NomeEscola,
                        CodigoEscola = item.CodigoEscola,
                        Ativa = item.Activa
                    });
            }

            // Coordinator and percursos are only filled when soAtivas is true; otherwise those
            // properties keep their defaults. The loop changes the objects already in the list, so
            // the returned list holds the extra data.
            if (soAtivas)
                foreach (var item in escolas)
                {
                    var coord = svcEscola.DaPKProfessorCoordenadorDaEscolaAgrupamento(anoLetivo, item.IdEscolaAgrupamento);
                    var lstTemp = svcEscola.DaNiveisEnsinoEscolaAgrupamento(item.IdEscolaAgrupamento);

                    item.IdCoordenador = coord;
                    // Each teaching-level pair becomes a NamedItem, with Key as Id and Value as
                    // Name.
                    item.Percursos = lstTemp.Select(x => new NamedItem<int>
                    {
                        Id = x.Key,
                        Name = x.Value
                    }).ToList();
                }

            return Result<List<ConfiguracaoEscolaSimples>>.FromOk(escolas);
        }

        /// <summary>
        /// Returns the teachers for the given year and school as id/name pairs, in the order the
        /// service gives them.
        /// </summary>
        public static Result<List<NamedItem<int>>> GetProfessores(int anoLetivo, int idEscola)
        {
            if (anoLetivo <= 0 || idEscola <= 0)
                return Result<List<NamedItem<int>>>.FromError("");
            var svcProfessor = new InovarServices.EnsinoBasico.ProfessorServiceNovoLayout();

            var teamTotal = svcProfessor.DaListaProfessores(anoLetivo, idEscola, true, true);

            List<NamedItem<int>> professores = new List<NamedItem<int>>();
            foreach (var item in teamTotal)
            {
                // An entry with key 0 is always relabelled with the placeholder text, whatever
                // name the service gave it, so it works as the empty choice of a coordinator
                // picker.
                if (item.Key == 0)
                    professores.Add(new NamedItem<int> { Id = 0, Name = "Selecionar Coordenador(a)" });
                else
                    professores.Add(new NamedItem<int> { Id = item.Key, Name = item.Value });
            }

            return Result<List<NamedItem<int>>>.FromOk(professores);
        }

        /// <summary>
        /// Only reports whether the school can be deleted. DeleteEscola does not run this check
        /// itself.
        /// </summary>
        public static Result<bool> PodeEliminarEscola(int idEscolaAgrupamento)
        {
            if (idEscolaAgrupamento <= 0)
                return Result<bool>.FromError("");
            var svcEscola = new InovarServices.GLOBAL_.EscolaService();
            bool result = svcEscola.VerificaPodeApagarEscolaAgrupamento(idEscolaAgrupamento);

            return Result<bool>.FromOk(result);
        }

        /// <summary>
        /// Saves only the active flag of each school, keyed by IdEscolaAgrupamento. All other
        /// fields of the models are ignored.
        /// </summary>
        public static Result SaveEscolas(List<ConfiguracaoEscolaSimples> escolas, string userName, string ip)
        {
            if (escolas == null || !escolas.Any())
                return Result.FromError("");

            var svcEscola = new InovarServices.GLOBAL_.EscolaService();
            Dictionary<int, bool> activacoes = new Dictionary<int, bool>();

            foreach (var item in escolas)
            {
                // Dictionary.Add throws if two entries share an IdEscolaAgrupamento, so a
                // duplicate stops the method before anything is saved.
                activacoes.Add(item.IdEscolaAgrupamento, item.Ativa);
            }
            svcEscola.GravaListaActivacaoEscolasAgrupamentos(activacoes, userName, ip);

            return Result.FromOk();
        }

        public static Result DeleteEscola(int idEscolaAgrupamento)
        {
            if (idEscolaAgrupamento <= 0)
                return Result.FromError("");
            var svcEscola = new InovarServices.GLOBAL_.EscolaService();
            svcEscola.ApagaEscolaAgrupamento(idEscolaAgrupamento);

            return Result.FromOk();
        }

        /// <summary>
        /// Builds the full configuration of one school. The admin school 1 supplies the Privada and
        /// PodeEditarNome flags.
        /// </summary>
        public static Result<ConfiguracaoEscola> GetEscolaById(int idEscolaAgrup, int anoLetivo)
        {
            if (anoLetivo <= 0 || idEscolaAgrup <= 0)
                return Result<ConfiguracaoEscola>.FromError("");
            var svcEscola = new InovarServices.GLOBAL_.EscolaService();
            var svcUtil = new InovarServices.GLOBAL_.UtilService();
            const int IDESCOLA = 1;

            var escola = svcEscola.DaDadosEscolaAgrupamento(idEscolaAgrup, anoLetivo);
            // An unknown id or year gives an error instead of an empty model.
            if (escola == null)
                return Result<ConfiguracaoEscola>.FromError("");

            var adminEscola = svcEscola.TryGetDadosEscola(IDESCOLA);
            var escolaPrivada = svcEscola.VerificaEscolaPrivada(adminEscola.CodigoEscola);
            // PodeEditarNome is true when the admin school is private or its contract type equals
            // 1.
            var tipoContratoME = adminEscola.Fk_TipoContratoME;

            ConfiguracaoEscola esc = new ConfiguracaoEscola
            {
                IdEscolaAgrupamento = escola.Pk_EscolaAgrupamento,
                CodigoEscola = escola.CodigoEscola,
                NomeEscola = escola.NomeEscola,
                CodigoEscolaMISI = escola.CodigoEscolaMISI,
                IdEscolaSede = escola.Fk_EscolaSede,
                Sigla = escola.Sigla,
                Morada = escola.Morada,
                IdEscola = escola.Fk_Escola,
                Ativa = escola.Activa,
                Privada = escolaPrivada,
                PodeEditarNome = escolaPrivada || (tipoContratoME == 1),
            };

            // The postal code is only looked up and attached when the stored id is positive.
            // Otherwise esc.CodigoPostal keeps its default.
            if (escola.Id_CodigoPostal > 0)
            {
                CodigoPostal cp = new CodigoPostal
                {
                    Id_CodigoPostal = escola.Id_CodigoPostal
                };
                // Copies the two code parts and the locality from the utility service into the
                // model.
                var codpostal = svcUtil.DaDadosCodigoPostal(escola.Id_CodigoPostal);
                cp.CodPostal4 = codpostal.CP4;
                cp.CodPostal3 = codpostal.CP3;
                cp.Localidade = codpostal.Localidade;
                esc.CodigoPostal = cp;
            }
            
            return Result<ConfiguracaoEscola>.FromOk(esc);
        }

        /// <summary>
        /// Returns the MISI name of the school. A null, empty or whitespace name is reported as an
        /// error.
        /// </summary>
        public static Result<string> GetNomeEscola(int idEscolaAgrup)
        {
            if (idEscolaAgrup <= 0)
                return Result<string>.FromError("");
            var svcEscola = new InovarServices.GLOBAL_.EscolaService();

            var nome = svcEscola.DaNomeEscolaMISI(idEscolaAgrup);
            if (string.IsNullOrWhiteSpace(nome))
                return Result<string>.FromError("");

            return Result<string>.FromOk(nome);
        }

        /// <summary>
        /// Checks run in order: code prefix, then duplicates for new schools, then postal code
        /// resolution, then the save. The first failing check returns its message.
        /// </summary>
        public static Result SaveEscola(ConfiguracaoEscola escola, string userName, string ip)
        {
            if (escola == null)
                return Result.FromError("");

            var svcEscola = new InovarServices.GLOBAL_.EscolaService();
            var adminEscola = svcEscola.TryGetDadosEscola(1);//1 refere-se ao id da escola do Admin
            var escolaPrivada = svcEscola.VerificaEscolaPrivada(adminEscola.CodigoEscola);//verifica a escola do Admin é privada
            if(escolaPrivada == false)//se a escola for do MISI
            {
                if (escola.CodigoEscola.StartsWith("1"))//se o código da escola escolhida começar por 1 retorna mensagem de erro
                    return Result.FromError("Código da escola inválido.");
            }


            // An IdEscolaAgrupamento of 0 means a new school. Only then are code and name checked
            // against the schools of admin school 1, so an edit that keeps its own code or name is
            // not rejected.
            if(escola.IdEscolaAgrupamento == 0)
            {
                var listaEscolas = new InovarServices.GLOBAL_.EscolaService().DaListaCodigoEscolaENome(1);

                List<string> errors = new List<string>();
                // The lookup is keyed by code, with names as values. Both clashes are collected,
                // so a school that repeats both gets a two-line message joined with
                // Environment.NewLine.
                if (listaEscolas.ContainsKey(escola.CodigoEscola))
                    errors.Add("Existem escolas com o mesmo código");
                
                if(listaEscolas.ContainsValue(escola.NomeEscola))
                    errors.Add("Existem escolas com o mesmo nome");

                if (errors.Any())
                    return Result.FromError(string.Join(Environment.NewLine, errors));
            }
            
            var svcUtil = new InovarServices.GLOBAL_.UtilService();
            // The id of the first match is used. With no match the id is set to 0, which
            // GetEscolaById treats as having no postal code.
            var codigoPostal = svcUtil.ValidaCodigoPostal(escola.CodigoPostal.CodPostal4, escola.CodigoPostal.CodPostal3, escola.CodigoPostal.Localidade);
            if (codigoPostal.Count > 0)
                escola.CodigoPostal.Id_CodigoPostal = codigoPostal[0].ToInt();
            else
                escola.CodigoPostal.Id_CodigoPostal = 0;

            const int idEscola = 1;
            // A null CodigoEscolaMISI becomes 0 through the null-conditional call and
            // GetValueOrDefault.
            int codEscolaMisi = (escola.CodigoEscolaMISI?.ToInt()).GetValueOrDefault();
            // The school is saved under admin school 1. Any return value of 0 or less is reported
            // as a failure with an empty message.
            var ok = new InovarServices.GLOBAL_.EscolaService().GravaEscolaAgrupamento(escola.IdEscolaAgrupamento, escola.CodigoEscola, codEscolaMisi,
                                                                    escola.NomeEscola, idEscola,
                                                                    escola.IdEscolaSede,
                                                                    userName,
                                                                    escola.Sigla, ip ,
                                                                    escola.AnoLetivo, escola.Morada,
                                                                    escola.CodigoPostal.Id_CodigoPostal) > 0;
            if (!ok)
                return Result.FromError("");

            return Result.FromOk();
        }

        /// <summary>
        /// Looks up a group name in MISI by its numeric code. A blank name counts as not found.
        /// </summary>
        public static Result<string> GetNomeAgrupamento(int codAgrup)
        {
            if (codAgrup <= 0)
                return Result<string>.FromError("");

            var svcEscola = new InovarServices.GLOBAL_.EscolaService();
            var nome = svcEscola.DaNomeEscolaAgrupamentoMISI(codAgrup);
            if(string.IsNullOrWhiteSpace(nome))
                return Result<string>.FromError("");

            return Result<string>.FromOk(nome);
        }

        /// <summary>
        /// Reads a MISI school and adds its freguesia, concelho and distrito codes.
        /// </summary>
        public static Result<AgrupamentoEscolaMisi> GetEscolaMisi(int codEscola)
        {
            if (codEscola <= 0)
                return Result<AgrupamentoEscolaMisi>.FromError("");

            var svcEscola = new InovarServices.GLOBAL_.EscolaService();
            var svcUtil = new InovarServices.GLOBAL_.UtilService();
            var escola = svcEscola.DaEscolaMISI(codEscola);
            if (escola == null)
                return Result<AgrupamentoEscolaMisi>.FromError("");

            var result = new AgrupamentoEscolaMisi
            {
                CodEscolaAgrup = escola.Agrup_ID,
                Nome = escola.Nome,
                Sede = (string.Equals(escola.Sede, "S", StringComparison.InvariantCultureIgnoreCase)),
            };

            // Concelho and distrito are prefixes of the freguesia code. For example, "110601"
            // gives concelho "1106" and distrito "11".
            var codFreguesia = svcUtil.DaCodFreguesia(escola.Freguesia.ToInt(0));
            string codConcelho = codFreguesia.SafeSubstring(0, 4);
            string codDistrito = codFreguesia.SafeSubstring(0, 2);
            result.Distrito = codDistrito;
            result.Concelho = codConcelho;
            result.Freguesia = codFreguesia;

            return Result<AgrupamentoEscolaMisi>.FromOk(result);
        }

        /// <summary>
        /// Runs two separate saves: the group when it has a code, then the school when it has a
        /// code. It returns success even if neither runs.
        /// </summary>
        public static Result SaveAgrupEscolaMisi(AgrupamentoEscolaMisi dados, string userName, string ip)
        {
            if (dados == null)
                return Result.FromError("");

            var svcEscola = new InovarServices.GLOBAL_.EscolaService();
            // The group record is written only for a positive CodAgrupamento. A null code counts
            // as 0 and is skipped.
            if(dados.CodAgrupamento.GetValueOrDefault() > 0)
                svcEscola.GravaAgrupamentoMISI(dados.CodAgrupamento.Value, dados.NomeAgrupamento, userName, ip);

            if (!string.IsNullOrWhiteSpace(dados.CodEscola))
            {
                // The length of the code picks the path. Six characters saves a public MISI school
                // linked to a group and freguesia. Seven characters saves a private school by its
                // string code. Any other length saves no school.
                if (dados.CodEscola.Length == 6)
                {
                    // The freguesia code is turned into its id before saving, the reverse of
                    // GetEscolaMisi. On this path CodEscolaAgrup must have a value, or .Value
                    // throws.
                    string codFreg = new InovarServices.GLOBAL_.UtilService().DaIDFreguesia(dados.Freguesia).ToString();
                    svcEscola.GravaEscolaMISI(dados.CodEscola.ToInt(), dados.CodEscolaAgrup.Value,
                                              dados.Nome, dados.Sede, codFreg, userName, ip);
                }
                else if (dados.CodEscola.Length == 7)
                {
                    svcEscola.GravaEscolaMISI_Privado(dados.CodEscola, dados.Nome, userName, ip);
                }
                
            }
            
            return Result.FromOk();
        }

        /// <summary>
        /// Saves the coordinator for the school and year through a single service call.
        /// IdCoordenador must have a value, or .Value throws InvalidOperationException.
        /// </summary>
        public static Result SaveCoordenador(CoordenadorToSave coordenador, string userName, string ip)
        {
            if (coordenador == null)
                return Result.FromError("");
            var svcEscola = new InovarServices.GLOBAL_.EscolaService();

            svcEscola.GravaProfessorCoordenadorEscolaAgrupamentoEAtribuiPerfil(coordenador.IdEscola, coordenador.AnoLetivo,
                                                                               coordenador.IdCoordenador.Value, userName, ip);
            

            return Result.FromOk();
        }

        /// <summary>
        /// Turns the year number into the year key of admin school 1, then loads the lesson times
        /// for that school and percurso.
        /// </summary>
        public static Result<List<GrelhaTempoLetivo>> GetGrelhaLetivaByPercurso(int idEscola, int anoLetivo, int idPercurso)
        {
            if (idEscola <= 0 || anoLetivo <= 0 || idPercurso <= 0)//normalmente quando não vem preenchido l é um erro técnico
                return Result<List<GrelhaTempoLetivo>>.FromError("");
            var pkAnoLect = new AnoLectivoService().DaPKAnoLectivoAno(1, anoLetivo);
            var lista = new InovarServices.EnsinoBasico.AnoLectivoService().DaTemposLectivos(idEscola, pkAnoLect, idPercurso);
            // An empty grid is reported as an error, not as an empty success.
            if (lista == null || !lista.Any())
                return Result<List<GrelhaTempoLetivo>>.FromError("");

            List<GrelhaTempoLetivo> result = new List<GrelhaTempoLetivo>();
            // Copies each lesson time field by field into the API model, in the order the service
            // returned them.
            foreach (var tempo in lista)
            {
                result.Add(new GrelhaTempoLetivo
                {
                    FK_AnoLectivo = tempo.FK_AnoLectivo,
                    FK_EscolaAgrupamentoNivelEnsino = tempo.FK_EscolaAgrupamentoNivelEnsino,
                    HoraInicio = tempo.HoraInicio,
                    HoraTermo = tempo.HoraTermo,
                    PK_AnoLectivoTempoLectivo = tempo.PK_AnoLectivoTempoLectivo,
                    Tempo = tempo.Tempo
                });
            }

            return Result<List<GrelhaTempoLetivo>>.FromOk(result);
        }

        /// <summary>
        /// Loads the teaching levels active for the current country. The Portugal and Madeira flags
        /// come from Culture.GetCountry, so any other country passes false for both.
        /// </summary>
        public static Result<List<NamedItem<int>>> GetNiveisEnsino()
        {
            var country = InovarServices.Culture.GetCountry();

            var lista = new InovarServices.GLOBAL_.UtilService().DaListaNiveisEnsino(true, 
                                                                                    country == Culture.Country.Portugal, 
                                                                                    country == Culture.Country.Madeira);

            // A null or empty list is an error, so callers never get an empty success.
            if (lista == null || !lista.Any())
                return Result<List<NamedItem<int>>>.FromError("");

            var result = lista.Select(item => new NamedItem<int>
            {
                Id = item.PK_NivelEnsino,
                Name = item.Designacao
            }).ToList();

            return Result<List<NamedItem<int>>>.FromOk(result);
        }

        /// <summary>
        /// Saves the teaching levels of one school for a year. Ids is passed on without checks
        /// here, so its handling depends on the service.
        /// </summary>
        public static Result SaveNiveisEnsino(NivelEnsinoToSave niveis, string userName, string ip)
        {
            if (niveis == null)
                return Result.FromError("");
            var svcEscola = new InovarServices.GLOBAL_.EscolaService();

            svcEscola.GravaNiveisEnsinoEscolaAgrupamento(niveis.IdEscolaAgrupamento, niveis.Ids, niveis.AnoLetivo, userName, ip);

            return Result.FromOk();
        }
    }
}
