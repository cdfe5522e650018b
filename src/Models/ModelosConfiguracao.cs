/*
 * Data shapes for school configuration: a basic school entry with its pathways and optional
 * coordinator, and a full entry adding codes, address, year and edit flags. It also covers
 * requests to save a coordinator or a set of teaching levels, and a school or cluster row with
 * location names and optional numeric codes.
 */
using InovarServices;
using galnevex.Services.Models;
using System.Collections.Generic;
using System.Net.Mail;
using static InovarServices.Constants.AplicationConstants;
namespace galnevex.API.Models
{
	public class ConfiguracaoEscolaSimples
	{
		public int IdEscolaAgrupamento { get; set; }
		public string CodigoEscola { get; set; }
		public string NomeEscola { get; set; }
		public int IdEscola { get; set; }
		public bool Ativa { get; set; }
		public List<NamedItem<int>> Percursos { get; set; }
		/// <summary>
		/// Nullable, so a school can have no coordinator; CoordenadorToSave uses the same nullable
		/// id.
		/// </summary>
		public int? IdCoordenador { get; set; }
	}

	public class ConfiguracaoEscola : ConfiguracaoEscolaSimples
	{
		public string CodigoEscolaMISI { get; set; }
		public int IdEscolaSede { get; set; }
		public bool RegistoAutomatico { get; set; }
		public string Sigla { get; set; }
		public string Morada { get; set; }
		public int AnoLetivo { get; set; }
		public bool Privada { get; set; }
		/// <summary>
		/// Starts as a new instance, so it is not null unless a caller assigns null.
		/// </summary>
		public CodigoPostal CodigoPostal { get; set; } = new CodigoPostal();
		public bool PodeEditarNome { get; set; }
	}

	public class CoordenadorToSave
	{
		public int? IdCoordenador { get; set; }
		public int IdEscola { get; set; }
		public int AnoLetivo { get; set; }
	}

	public class NivelEnsinoToSave
	{
		public int IdEscolaAgrupamento { get; set; }
		public List<int> Ids { get; set; }
		public int AnoLetivo { get; set; }
	}
	public class AgrupamentoEscolaMisi
	{
		public int? CodAgrupamento { get; set; }
		public string NomeAgrupamento { get; set; }
		public string CodEscola { get; set; }
		public int? CodEscolaAgrup { get; set; }
		public bool Sede { get; set; }
		public string Nome { get; set; }
		public string Freguesia { get; set; }
		public string Distrito { get; set; }
		public string Concelho { get; set; }
	}
}
