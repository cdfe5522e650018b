using Dapper;
using InovarDal;
using InovarMais.Core.Shared;

namespace InovarServices
{
    /// <summary>The settings of one application, stored by name.</summary>
    public class ConfigInovarAlunosManager
    {
        readonly AppItem app;

        public ConfigInovarAlunosManager(AppItem app)
        {
            this.app = app;
        }

        string Valor(string nome)
        {
            using (var db = Connections.Open("InovarGlobal"))
            {
                return db.ExecuteScalar<string>("SELECT Valor FROM ConfiguracaoAplicacao WHERE App = @app AND Nome = @nome",
                    new { app = (int)app, nome });
            }
        }

        /// <summary>True when a new student's process number may be typed instead of given.</summary>
        public bool PodeEditarNumeroProcessoNovoAluno()
        {
            return bool.TryParse(Valor(nameof(PodeEditarNumeroProcessoNovoAluno)), out var valor) && valor;
        }

        /// <summary>True when the school is set to belong to the municipality's network.</summary>
        public bool Municipio_DalroTec()
        {
            return bool.TryParse(Valor(nameof(Municipio_DalroTec)), out var valor) && valor;
        }

        /// <summary>True when the school runs extra activities.</summary>
        public bool UsaAtividadesExtra()
        {
            return bool.TryParse(Valor(nameof(UsaAtividadesExtra)), out var valor) && valor;
        }

        /// <summary>True when applications use the second version (with pre-enrolments).</summary>
        public bool UsaCandidaturasV2()
        {
            return bool.TryParse(Valor(nameof(UsaCandidaturasV2)), out var valor) && valor;
        }

        /// <summary>True when the school takes part in the "Eramos Um" circulars.</summary>
        public bool EramosUm()
        {
            return bool.TryParse(Valor(nameof(EramosUm)), out var valor) && valor;
        }
    }
}
