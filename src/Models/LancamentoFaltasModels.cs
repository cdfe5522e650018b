/*
 * Data shapes for entering student absences and shift assignments. Period times pass down a chain
 * of subclasses: shift-offer times are copied into times for an enrolment line, and those are
 * copied again into an absence object that adds the absence id, type and module matrix id. A save
 * request bundles the date, class, chosen periods and subject, plus a list of absence marks for
 * each student.
 */
using galnevex.Services.Models;
using InovarMais.Core.Shared;
using InovarServices;
using InovarServices.DALDTOs;
using InovarServices.EnsinoBasico.Professor;
using System;
using System.Collections.Generic;
using static InovarServices.EnsinoBasico.Professor.PresencaService;

namespace galnevex.API.Models
{
	public class AlunosPesquisar
	{
		public int AnoLetivo { get; set; }
		public List<int> Processos { get; set; }
	}
	public class AlunoPesquisado
	{
		public int IdAluno { get; set; }
		public int Processo { get; set; }
		public string Nome { get; set; }
		public string ResultadoProcura { get; set; }
		public string Escola { get; set; }
		public string Ano { get; set; }
		public string Turma { get; set; }
		public int IdTurma { get; set; }
		public int IdMatricula { get; set; }
		public int AppItem { get; set; }

	}
	public class AlunoTurno
	{
		public int IdAluno { get; set; }
		public string Nome { get; set; }
		public int Processo { get; set; }
		public int IdMatricula { get; set; }
		public int IdLinhaMatricula { get; set; }
		public int IdOfertaTurno { get; set; }
		public int NumeroTurno { get; set; }
		public int NumeroOrdemTurma { get; set; }

	}

	/// <summary>
	/// Save request that pairs a list of student shift rows with one curricular offer id and an
	/// application number.
	/// </summary>
	public class TurnosToSave
	{
		public List<AlunoTurno> Alunos { get; set; }
		public int IdOfertaCurricular { get; set; }
		public int App { get; set; }
	}

	public class AnoLectivoModel
	{
		public int AnoLectivo { get; set; }
		public DateTime Inicio { get; set; }
		public DateTime Termo { get; set; }
	}

	// Tempos de uma oferta de turno
	public class Tempos
	{
		public string HoraInicio { get; set; }
		public string HoraTermo { get; set; }
	}

	public class TemposOfertasTurno : Tempos
	{
		public int IdOfertaTurno { get; set; }
	}

	public class TemposLinhasMatricula : Tempos
	{
		public int IdLinhaMatricula { get; set; }
		public TemposLinhasMatricula() { }
		/// <summary>
		/// Copies only the start and end times; the offer's IdOfertaTurno is dropped and the
		/// enrolment line id comes from the caller.
		/// </summary>
		public TemposLinhasMatricula(TemposOfertasTurno t, int idLinha)
		{
			this.HoraInicio = t.HoraInicio;
			this.HoraTermo = t.HoraTermo;
			this.IdLinhaMatricula = idLinha;
		}
	}
	public class TempoLetivoTurma
	{
		public int IdTempoLectivoTurma { get; set; }

		public int IdAnoLetivo { get; set; }

		public int IdTurma { get; set; }

		public int IdOfertaTurno { get; set; }

		public int Tempo { get; set; }

		public string HoraInicio { get; set; }

		public string HoraTermo { get; set; }
		public string Descricao { get; set; }
		/// <summary>
		/// Leaves Descricao null, because only the other constructor builds the label.
		/// </summary>
		public TempoLetivoTurma() { }

		public TempoLetivoTurma(int idTempTurma, int idAnoLetivo, int idTurma, int IdOfertaTurno, int tempo, string inicio, string termo)
		{
			this.IdTempoLectivoTurma = idTempTurma;
			this.IdAnoLetivo = idAnoLetivo;
			this.IdTurma = idTurma;
			this.IdOfertaTurno = IdOfertaTurno;
			this.Tempo = tempo;
			this.HoraInicio = inicio;
			this.HoraTermo = termo;
			// The label is fixed here and is not refreshed if Tempo or the times change later. For
			// example, tempo 3 with "08:20" and "09:10" gives "3 » 08:20 - 09:10".
			this.Descricao = Tempo + " » " + HoraInicio + " - " + HoraTermo;
		}
	}

	public class AlunoFaltas
	{
		public int IdAluno { get; set; }
		public int Processo { get; set; }
		public string NomeAluno { get; set; }
		public List<Falta> Faltas { get; set; }
		public bool PodeMarcar { get; set; }
	public int IdLinhaMatricula { get; set; }
		public int IdLinhaMatriculaFalta { get; set; }
		public int IdMatricula { get; set; }

		public int NumeroAlunoPauta { get; set; }
	}

	public class Falta
	{
		public int Id { get; set; }
		public int IdTipoFalta { get; set; }
		public bool Marcada { get; set; }
	}

	public class FaltasAlunoToSave
	{
		public int App { get; set; }
		public DateTime Data { get; set; }
		public int IdTurma { get; set; }
		public List<TempoLetivoTurma> Tempos { get; set; }
		public List<AlunoFaltas> Faltas { get; set; }
		public DisciplinaModel Disciplina { get; set; }

	}

	public class FaltaObj : TemposLinhasMatricula
	{
		public int IdFalta { get; set; }

		public int IdTipo { get; set; }

		public int FK_MatrizModuloVocacional { get; set; }
		/// <summary>
		/// With no parameterless constructor, each absence object must be built from enrolment-line
		/// times plus the absence id, absence type and module matrix id.
		/// </summary>
		public FaltaObj(TemposLinhasMatricula t, int idFalta, int idTipoFalta, int idMatrizModuloVocacional)
		{
			this.HoraInicio = t.HoraInicio;
			this.HoraTermo = t.HoraTermo;
			this.IdLinhaMatricula = t.IdLinhaMatricula;
			this.IdFalta = idFalta;
			this.IdTipo = idTipoFalta;
			this.FK_MatrizModuloVocacional = idMatrizModuloVocacional;
		}


	}
}
