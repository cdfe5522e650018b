/*
 * Plain data shapes for subjects: a class-level entry with a print flag, a simple subject record
 * with names, acronym and order, and a full record that extends it with offer, shift, type and
 * matrix ids.
 */
namespace galnevex.API.Models
{
	public class DisciplinaTurma
	{
		public int IdOferta { get; set; }
		public string Nome { get; set; }
		public bool MostraNaImpressao { get; set; }
	}

	public class DisciplinaModelSimples
	{
		public int IdDisciplina { get; set; }
		public string NomeExtenso { get; set; }
		public string NomeReduzido { get; set; }

		public string Sigla { get; set; }

		public int Ordem { get; set; }
	}
	public class DisciplinaModel : DisciplinaModelSimples
	{
        public int IdGrupoOpcaoDisciplinar { get; set; }

		public int IdOfertaCurricular { get; set; }

		public int IdOfertaTurno { get; set; }

		public int Turno { get; set; }

		public string Info { get; set; }

		public int IdTipoDisciplina { get; set; }
		public int IdMatrizModuloVocacional { get; set; }

		public string Componente { get; set; }
		public int IdMatrizCurricular { get; set; }

		public DisciplinaModel() { }
		/// <summary>
		/// Sets every field except Ordem and IdMatrizCurricular, which stay 0. NomeExtenso gets
		/// infoDisciplina appended with no separator, while Info keeps the suffix alone. For
		/// example, "Inglês" with " (T1)" gives "Inglês (T1)", and a null suffix leaves the name
		/// unchanged.
		/// </summary>
		public DisciplinaModel(int idDisciplina, string nomeExtenso, string nomeReduzido, string sigla, int idGrupoOpcaoDisciplinar, int idOfertaCurricular, int idOfertaTurno, int turno, string infoDisciplina, int idTipoDisciplina, int idMatrizModuloVocacional, string componente)
        {
            IdDisciplina = idDisciplina;
            NomeExtenso = nomeExtenso + infoDisciplina;
            NomeReduzido = nomeReduzido;
            Sigla = sigla;
            IdGrupoOpcaoDisciplinar = idGrupoOpcaoDisciplinar;
            IdOfertaCurricular = idOfertaCurricular;
            IdOfertaTurno = idOfertaTurno;
            Turno = turno;
            Info = infoDisciplina;
            IdTipoDisciplina = idTipoDisciplina;
            IdMatrizModuloVocacional = idMatrizModuloVocacional;
            Componente = componente;
        }
	}
}
