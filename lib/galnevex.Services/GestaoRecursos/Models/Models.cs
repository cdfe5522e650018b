using System;
using System.Collections.Generic;

namespace galnevex.Services.GestaoRecursos.Models
{
    /// <summary>A resource of the catalogue, in its place in the tree (IdPai 0: at the top).</summary>
    public class RecursoSimples
    {
        public int Id { get; set; }
        public int IdPai { get; set; }
        public string Nome { get; set; }
        public string Localizacao { get; set; }
        public int IdCategoria { get; set; }
        public string Categoria { get; set; }
        public bool Requisitavel { get; set; }
    }

    public class RecursoPropriedade
    {
        public string Nome { get; set; }
        public string Valor { get; set; }
    }

    public class RecursoToEdit : RecursoSimples
    {
        public string Descricao { get; set; }
        public List<RecursoPropriedade> Propriedades { get; set; } = new List<RecursoPropriedade>();
    }

    /// <summary>Whether a resource is free in a time slot.</summary>
    public class RecursoDisponibilidade
    {
        public int IdRecurso { get; set; }
        public DateTime Inicio { get; set; }
        public DateTime Fim { get; set; }
    }

    /// <summary>The bookings of some resources in a time slot.</summary>
    public class RequisicaoDisponibilidade
    {
        public List<int> IdsRecursos { get; set; } = new List<int>();
        public DateTime Inicio { get; set; }
        public DateTime Fim { get; set; }
    }

    public class CriarRequisicao
    {
        public int IdRecurso { get; set; }
        public int AnoLetivo { get; set; }
        public DateTime Inicio { get; set; }
        public DateTime Fim { get; set; }
        public string Observacoes { get; set; }
    }

    public class AprovarRequisicao
    {
        public int IdRequisicao { get; set; }
        public bool Aprovada { get; set; }
        public string Observacoes { get; set; }
        public int IdValidador { get; set; }
    }

    public enum EstadoRequisicao
    {
        Pendente = 0,
        Aprovada = 1,
        Rejeitada = 2,
        Cancelada = 3
    }

    public class Requisicao
    {
        public int Id { get; set; }
        public int IdRecurso { get; set; }
        public string Recurso { get; set; }
        public int IdRequisitante { get; set; }
        public string Requisitante { get; set; }
        public int AnoLetivo { get; set; }
        public DateTime Inicio { get; set; }
        public DateTime Fim { get; set; }
        public string Observacoes { get; set; }
        public EstadoRequisicao Estado { get; set; }
        public int? IdValidador { get; set; }
        public DateTime? DataValidacao { get; set; }
        public string ObservacoesValidacao { get; set; }
        public DateTime CreatedOn { get; set; }
    }

    /// <summary>The booking rules of the school.</summary>
    public class Configuracao
    {
        /// <summary>Hours a pending booking waits for its approver.</summary>
        public int HorasValidacao { get; set; }
        /// <summary>What a booking not validated in time becomes: approved, else rejected.</summary>
        public bool AprovaAutomaticamente { get; set; }
        public int? IdFicheiroRegulamento { get; set; }
        public string NomeRegulamento { get; set; }
    }

    /// <summary>The regulation of bookings: a file.</summary>
    public class RegulamentoRequisicao
    {
        public int Id { get; set; }
        public string Nome { get; set; }
        public byte[] Ficheiro { get; set; }
    }

    /// <summary>A user who approves the bookings of some categories.</summary>
    public class AprovadorCategoriaSimples
    {
        public int IdUtilizador { get; set; }
        public string Nome { get; set; }
        public List<string> Categorias { get; set; } = new List<string>();
    }

    public class CategoriaRecurso
    {
        public int Id { get; set; }
        public string Nome { get; set; }
    }
}
