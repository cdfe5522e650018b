using System;
using System.Collections.Generic;

namespace galnevex.Services.AtividadesExtra.Models
{
    /// <summary>An extracurricular activity of a school year, with its teachers and the school years (grades) it is for.</summary>
    public class AtividadeExtra
    {
        public int Id { get; set; }
        public int AnoLetivo { get; set; }
        public string Nome { get; set; }
        public string Descricao { get; set; }
        /// <summary>True for an activity chosen inside a pathway.</summary>
        public bool IsPercurso { get; set; }
        /// <summary>0 for no limit.</summary>
        public int Vagas { get; set; }
        public List<int> Professores { get; set; } = new List<int>();
        public List<int> Anos { get; set; } = new List<int>();
    }

    public class AtividadeExtraSimples
    {
        public int Id { get; set; }
        public string Nome { get; set; }
    }

    /// <summary>A teacher who runs an activity.</summary>
    public class AtividadeExtraTecnico
    {
        public int IdProfessor { get; set; }
        public string Nome { get; set; }
    }

    /// <summary>An activity's places and enrolments.</summary>
    public class AtividadeExtraAnalise
    {
        public int IdAtividade { get; set; }
        public string Nome { get; set; }
        public int Vagas { get; set; }
        public int Inscritos { get; set; }
    }

    /// <summary>How many summaries a teacher wrote for an activity in a period.</summary>
    public class AtividadeExtraAnaliseSumarios
    {
        public int IdAtividade { get; set; }
        public string Nome { get; set; }
        public int Sumarios { get; set; }
        public DateTime? UltimoSumario { get; set; }
    }
}

namespace galnevex.Services.AtividadesExtra.Models
{
    using InovarDal.IdentOrmModel;

    /// <summary>The year's settings: when students may enrol, how many activities each may take, and per term how many pathway activities.</summary>
    public class AtividadeExtraConfigGeralModel
    {
        public int AnoLetivo { get; set; }
        public DateTime? InscricoesInicio { get; set; }
        public DateTime? InscricoesFim { get; set; }
        /// <summary>0 for no limit.</summary>
        public int MaxAtividadesPorAluno { get; set; }
        public List<AtividadeExtraPercursoPeriodo> Periodos { get; set; } = new List<AtividadeExtraPercursoPeriodo>();
    }

    /// <summary>The days of a term without activities.</summary>
    public class AtividadeExtraPeriodoExcecaoModel
    {
        public int IdPeriodo { get; set; }
        public List<AtividadeExtraExcecao> Excecoes { get; set; } = new List<AtividadeExtraExcecao>();
    }

    public class AtividadeExtraExcecao
    {
        public DateTime Data { get; set; }
        public string Motivo { get; set; }
    }

    /// <summary>An activity of a year to copy into another year.</summary>
    public class AtividadeToImport
    {
        public int IdAtividade { get; set; }
        public int AnoLetivo { get; set; }
    }

    /// <summary>A pathway of a year to copy into another year.</summary>
    public class PercursosToImport
    {
        public int IdPercurso { get; set; }
        public int AnoLetivo { get; set; }
    }

    /// <summary>A pathway: activities students choose from, term by term, within the terms' minimum and maximum.</summary>
    public class AtividadeExtraPercurso
    {
        public int Id { get; set; }
        public int AnoLetivo { get; set; }
        public string Nome { get; set; }
        public List<int> Atividades { get; set; } = new List<int>();
        public List<AtividadeExtraPercursoPeriodo> Periodos { get; set; } = new List<AtividadeExtraPercursoPeriodo>();
    }

    public class AtividadeExtraPercursoSimples
    {
        public int Id { get; set; }
        public int AnoLetivo { get; set; }
        public string Nome { get; set; }
    }

    /// <summary>A student's enrolment in a pathway.</summary>
    public class AtividadeExtraPercursoInscricao
    {
        public int IdPercurso { get; set; }
        public int IdAluno { get; set; }
        public string NomeAluno { get; set; }
    }
}

namespace galnevex.Services.AtividadesExtra.Models
{
    /// <summary>A dated session of an activity, in a room (0 for none).</summary>
    public class AtividadeExtraHorario
    {
        public int Id { get; set; }
        public int IdAtividade { get; set; }
        public string NomeAtividade { get; set; }
        public int IdSala { get; set; }
        public DateTime Inicio { get; set; }
        public DateTime Fim { get; set; }
    }

    /// <summary>A weekly session of an activity to turn into dated sessions between two days.</summary>
    public class AtividadeExtraGerarHorario
    {
        public int IdAtividade { get; set; }
        public int IdSala { get; set; }
        public DateTime Inicio { get; set; }
        public DateTime Fim { get; set; }
        public DayOfWeek DiaSemana { get; set; }
        /// <summary>"HH:mm".</summary>
        public string HoraInicio { get; set; }
        public string HoraFim { get; set; }
    }

    /// <summary>The sessions of an activity between two days, copied to start on another day.</summary>
    public class EventosToCopy
    {
        public int IdAtividade { get; set; }
        public DateTime Inicio { get; set; }
        public DateTime Fim { get; set; }
        public DateTime Destino { get; set; }
    }

    /// <summary>The sessions of an activity between two days.</summary>
    public class EventoToDelete
    {
        public int IdAtividade { get; set; }
        public DateTime Inicio { get; set; }
        public DateTime Fim { get; set; }
    }
}

namespace galnevex.Services.AtividadesExtra.Models
{
    /// <summary>A lesson summary of an activity, with the teachers present and the students absent.</summary>
    public class AtividadeExtraSumario
    {
        public int Id { get; set; }
        public int IdAtividade { get; set; }
        public int IdHorario { get; set; }
        public DateTime Data { get; set; }
        /// <summary>The lesson's number within the activity.</summary>
        public int Numero { get; set; }
        public string Texto { get; set; }
        public List<int> Professores { get; set; } = new List<int>();
        /// <summary>The students (ids) absent.</summary>
        public List<int> Faltas { get; set; } = new List<int>();
    }

    /// <summary>A student's absences in an activity.</summary>
    public class AtividadeExtraFaltasAluno
    {
        public int IdAtividade { get; set; }
        public string Nome { get; set; }
        public int Faltas { get; set; }
    }

    /// <summary>The assessment of a student's enrolment in an activity, in one term.</summary>
    public class AtividadesExtraAvaliacaoModel
    {
        public int IdAtividadeAluno { get; set; }
        public int IdPeriodo { get; set; }
        public string Avaliacao { get; set; }
        public string Observacoes { get; set; }
    }
}

namespace galnevex.Services.AtividadesExtra.Models
{
    /// <summary>Students to register for an activity.</summary>
    public class AtividadeExtraInscreverAtividadeObj
    {
        public int IdAtividade { get; set; }
        public List<int> Alunos { get; set; } = new List<int>();
    }

    /// <summary>A student's registration for an activity, and whether it became an enrolment.</summary>
    public class AtividadeExtraInscricao
    {
        public int Id { get; set; }
        public int IdAtividade { get; set; }
        public int IdAluno { get; set; }
        public string Nome { get; set; }
        public string Observacoes { get; set; }
        public bool Matriculado { get; set; }
    }

    public class AtividadeExtraObsUpdate
    {
        public int Id { get; set; }
        public string Observacoes { get; set; }
    }

    /// <summary>A student's enrolment in an activity, from a day until a day (open when none).</summary>
    public class AtividadeExtraMatricula
    {
        public int Id { get; set; }
        public int IdAtividade { get; set; }
        public int IdAluno { get; set; }
        public string Nome { get; set; }
        public DateTime? DataInicio { get; set; }
        public DateTime? DataFim { get; set; }
    }

    /// <summary>A registration to turn into an enrolment from the day.</summary>
    public class AtividadeExtraMatricularObj
    {
        public int IdInscricao { get; set; }
        public DateTime DataInicio { get; set; }
    }

    /// <summary>Every registration of the activity to turn into an enrolment from the day.</summary>
    public class AtividadeExtraMatricularAtividadeObj
    {
        public int IdAtividade { get; set; }
        public DateTime DataInicio { get; set; }
    }

    /// <summary>The last day of an enrolment.</summary>
    public class AtividadeExtraMatriculaUpdateObj
    {
        public int Id { get; set; }
        public DateTime? DataTermo { get; set; }
    }
}

namespace galnevex.Services.AtividadesExtra.Models
{
    /// <summary>An activity or pathway a student may register for, with the places left and whether they are registered.</summary>
    public class AtividadeExtraParaInscrever
    {
        public int Id { get; set; }
        public string Nome { get; set; }
        public int Vagas { get; set; }
        /// <summary>-1 when the places have no limit.</summary>
        public int VagasLivres { get; set; }
        public bool Inscrito { get; set; }
    }

    /// <summary>A student's registration in a year.</summary>
    public class AtividadeExtraInscricaoAluno
    {
        public int AnoLetivo { get; set; }
        public int IdAtividade { get; set; }
        public string Nome { get; set; }
        public bool IsPercurso { get; set; }
        public bool Matriculado { get; set; }
    }

    /// <summary>The activities and pathways a student registers for in a year.</summary>
    public class AtividadeExtraInscreverAlunoObj
    {
        public int IdAluno { get; set; }
        public int AnoLetivo { get; set; }
        public List<int> Atividades { get; set; } = new List<int>();
        public List<int> Percursos { get; set; } = new List<int>();
    }

    /// <summary>A student's class in a year, and its school year (grade).</summary>
    public class AlunoTurma
    {
        public int IdTurma { get; set; }
        public int IdAno { get; set; }
    }
}

namespace galnevex.Services.AtividadesExtra.Models
{
    /// <summary>An activity's prices, and what they come to month by month.</summary>
    public class PlanoFaturacao
    {
        public int IdAtividade { get; set; }
        public string Nome { get; set; }
        public decimal PrecoMensal { get; set; }
        public decimal PrecoSessao { get; set; }
        public List<MesFaturacao> Meses { get; set; } = new List<MesFaturacao>();
    }

    /// <summary>A month's billing of an activity: each student enrolled in the month pays the monthly price and each session.</summary>
    public class MesFaturacao
    {
        public int Ano { get; set; }
        public int Mes { get; set; }
        public int Alunos { get; set; }
        public int Sessoes { get; set; }
        public decimal Valor { get; set; }
    }
}
