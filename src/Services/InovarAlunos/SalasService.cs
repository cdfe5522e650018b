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
using DALDTOs = InovarServices.DALDTOs;

namespace galnevex.API.Services.InovarAlunos
{
    /// <summary>
    /// Classroom queries, mapped to the API's room model.
    /// </summary>
    public class SalasService
    {
        /// <summary>
        /// Builds and returns a list of the school's classrooms. 
        /// </summary>
        /// <returns type="List[Sala]">
        /// List of classrooms registered in the school.
        /// </returns> 
        public static Result<List<Models.Sala>> GetSalasAtivas()
        {
            // true is passed to DaListaDeSalas; each room's active flag is still copied through to
            // the result.
            IEnumerable<DALDTOs.DTOHorarioSala> salas = InovarServices.GLOBAL_.SalasService.DaListaDeSalas(true).ToList();
            List<Models.Sala> dto = new List<Models.Sala>();
            foreach (DALDTOs.DTOHorarioSala s in salas)
            {
                Models.Sala sala = new Models.Sala();
                sala.Id = s.Pk_Sala;
                sala.Nome = s.Abreviatura;
                sala.Ativa = s.Activa;
                dto.Add(sala);
            }
            return Result<List<Models.Sala>>.FromOk(dto);
        }


        /// <summary>
        /// Builds and returns a list of the school's classrooms and its respective indication of availability. 
        /// </summary>
        /// <param name="inicio">Filters all free classrooms from this date forward.</param>
        /// <param name="fim">Filters all free classrooms until this date.</param>
        /// <returns type="List[SalaDisponivel]">
        /// List of classrooms that are available in the interval of the given dates.
        /// </returns> 
        public static Result<List<Models.SalaDisponivel>> GetSalasDisponiveis(DateTime inicio, DateTime fim, bool ativas)
        {
            try
            {
                // A default DateTime here means the value was not supplied, so the request is
                // refused rather than searched over.
                if (inicio == DateTime.MinValue || fim == DateTime.MinValue)
                {
                    return Result<List<Models.SalaDisponivel>>.FromError("");
                }
                // Only the date of inicio is used, together with the clock times of both values.
                // For example, 10:00 on one day to 12:00 on the next is checked as 10:00–12:00 on
                // the first day.
                IEnumerable<DALDTOs.DTOHorarioSalaDisponibilidade> salas = GestorSalasService.DaListaSalasComIndicacaoDisponibilidade(inicio.Date, inicio.ToString("HH:mm"), fim.ToString("HH:mm"), ativas).ToList();
                List<Models.SalaDisponivel> dto = new List<Models.SalaDisponivel>();
                foreach (DALDTOs.DTOHorarioSalaDisponibilidade s in salas)
                {
                    Models.SalaDisponivel sala = new Models.SalaDisponivel();
                    sala.Id = s.Pk_Sala;
                    sala.Nome = s.Abreviatura;
                    sala.Ativa = s.Activa;
                    sala.Disponivel = s.Disponivel;
                    dto.Add(sala);
                }
                return Result<List<Models.SalaDisponivel>>.FromOk(dto);
            }
            catch
            {
                return Result<List<Models.SalaDisponivel>>.FromError("");
            }
        }
    }
}
