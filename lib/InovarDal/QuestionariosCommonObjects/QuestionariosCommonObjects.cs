using System.Collections.Generic;

namespace InovarDal.QuestionariosCommonObjects
{
    /// <summary>A question of a form. System questions (Sistema) fill the application's own fields.</summary>
    public class QPergunta
    {
        public string Id { get; set; }
        public string Texto { get; set; }
        /// <summary>Texto, Numero, Data, Opcao or Ficheiro.</summary>
        public string Tipo { get; set; }
        public bool Obrigatoria { get; set; }
        public bool Sistema { get; set; }
        public List<QOpcao> Opcoes { get; set; } = new List<QOpcao>();
    }

    /// <summary>A choice of a question, with the points it scores.</summary>
    public class QOpcao
    {
        public string Texto { get; set; }
        public decimal Pontuacao { get; set; }
    }

    public class QuestionarioSimples
    {
        public int Id { get; set; }
        public string Titulo { get; set; }
    }
}
