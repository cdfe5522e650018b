/*
 * Data shapes for timetable grids: a named grid per school year with its automation flag and
 * minutes per period, one period row whose start and end times are strings, and a copy request
 * naming a grid, school, level and target classes.
 */
using InovarMais.Core.Shared;
using InovarServices.EnsinoBasico.Escola;
using InovarServices.EnsinoBasico;
using InovarServices;
using galnevex.Services.Models;
using galnevex.Services.Extensions;
using System.Collections.Generic;

namespace galnevex.API.Models
{
	public class Grelha
	{
		public string Designacao { get; set; }

		public int AnoLetivo { get; set; }

		public bool AutomatismoAtivado { get; set; }

		public int MinutosPorTempo { get; set; }

	}
	public class GrelhaTempoLetivo
	{

		public int PK_AnoLectivoTempoLectivo { get; set; }
		public int FK_AnoLectivo { get; set; }
		
		public int Tempo { get; set; }
		public string HoraInicio { get; set; }
		public string HoraTermo { get; set; }
		
		public int FK_EscolaAgrupamentoNivelEnsino { get; set; }
	}


	public class GrelhaToCopy
	{
		public int AnoLetivo { get; set; }
		public int IdEscolaAgrupamento { get; set; }
		public int IdNivel { get; set; }
		public string Grelha { get; set; }
		public List<TurmaModel> Turmas { get; set; }
	}
}
