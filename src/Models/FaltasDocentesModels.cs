/*
 * Data shapes for teacher absences: a request holding an appointment with teacher, year, date
 * range and a summary-removal flag; a class entry tagged with its application; a written summary;
 * and two Result subclasses adding a summary flag or an appointment.
 */
using InovarServices.EnsinoBasico.Professor;
using galnevex.Services.Responses;
using InovarMais.Core.Shared;
using InovarServices;
using System;
using static InovarServices.EnsinoBasico.Professor.PresencaService;
namespace galnevex.API.Models
{
	public class FaltasDocentesHelper
	{
		public Appointment Falta { get; set; }
		public int IdProfessor { get; set; }
		public int AnoLetivo { get; set; }

		public DateTime DataInicio { get; set; }
		public DateTime DataFim { get; set; }

		public bool RemoverSumarios { get; set; }
	}

	public class FaltasDocenteTurma
	{
		public int Id { get; set; }
		public string Name { get; set; }
		public AppItem App { get; set; }

	}

	public class SumarioEscrito
	{
		public int IDSumario { get; set; }

		public string Descricao { get; set; }

		public TipoSumario Tipo { get; set; }

		public AppItem AplicacaoOrigem { get; set; }
	}

	public class VerificarSumarioResult : Result
	{
		public bool TemSumario { get; set; }

		/// <summary>
		/// Sets the inherited Ok and Message with the new flag so a complete result is built in one
		/// call. FaltasDocenteResult does the same with the appointment.
		/// </summary>
		public VerificarSumarioResult(bool temsumario, bool ok, string message)
		{
			TemSumario = temsumario;
			Ok = ok;
			Message = message;
		}
	}

	public class FaltasDocenteResult : Result
	{
		public Appointment Falta { get; set; }
		
		public FaltasDocenteResult(Appointment falta, bool ok, string message)
		{
			Falta = falta;
			Ok = ok;
			Message = message;
		}
	}
}
