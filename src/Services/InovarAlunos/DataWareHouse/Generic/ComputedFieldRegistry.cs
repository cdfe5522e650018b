using System;
using System.Collections.Generic;
using System.Linq;

namespace galnevex.API.Services.InovarAlunos.DataWareHouse.Generic
{
    /// <summary>
    /// Metadata de um campo calculado (sintético, não presente na tabela DB).
    /// </summary>
    public class ComputedFieldDefinition
    {
        /// <summary>
        /// Nome do campo sintético, ex: "taxa_positiva", "taxa_negativa", "media_notas_ensino_secundario".
        /// </summary>
        public string Name { get; set; }

        /// <summary>
        /// Entidade de onde extrair os rows para o cálculo, ex: "avaliacoes", "alunos", "faltas".
        /// </summary>
        public string Entity { get; set; }

        /// <summary>
        /// Número de casas decimais para arredondamento do resultado.
        /// </summary>
        public int Decimals { get; set; }

        /// <summary>
        /// Unidade de medida opcional (ex: "%").
        /// </summary>
        public string Unit { get; set; }

        /// <summary>
        /// Filtro opcional aplicado ANTES do cálculo — linhas para as quais devolve true são excluídas.
        /// </summary>
        public Func<Dictionary<string, object>, bool> ExcludeFilter { get; set; }

        /// <summary>
        /// Delegate que recebe as linhas filtradas e devolve o valor calculado.
        /// </summary>
        public Func<IEnumerable<Dictionary<string, object>>, object> Calculator { get; set; }
    }

    /// <summary>
    /// Registo de campos calculados. Qualquer campo não dependente de tabela
    /// pode ser registado aqui pelo nome e avaliado sobre um conjunto de linhas.
    /// </summary>
    public class ComputedFieldRegistry
    {
        private readonly Dictionary<string, ComputedFieldDefinition> _fields = new Dictionary<string, ComputedFieldDefinition>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Regista um campo calculado pelo nome. Registar de novo substitui.
        /// </summary>
        public void Register(string name, ComputedFieldDefinition def)
        {
            // Names are case-insensitive, so "Taxa" replaces an earlier "taxa". A null name
            // throws.
            _fields[name] = def;
        }

        /// <summary>
        /// Existe este campo registado?
        /// </summary>
        public bool Exists(string name)
        {
            return _fields.ContainsKey(name);
        }

        /// <summary>
        /// Avalia um campo calculado sobre as linhas indicadas.
        /// Aplica filtro opcional antes de calcular. Arredonda resultados decimais se Decimals>=0.
        /// </summary>
        public object Evaluate(string name, IEnumerable<Dictionary<string, object>> rows)
        {
            // An unregistered name yields null rather than throwing. A null name throws from the
            // dictionary.
            if (!_fields.TryGetValue(name, out var def)) return null;

            // Where is deferred, so ExcludeFilter runs only as Calculator enumerates, and runs
            // again on each enumeration. Null rows throw ArgumentNullException.
            var srcRows = def.ExcludeFilter != null
                ? rows.Where(r => !def.ExcludeFilter(r))
                : rows;

            var result = def.Calculator(srcRows);
            // Only decimal results are rounded; double or int values pass through unchanged, and a
            // negative Decimals skips rounding. Math.Round defaults to banker's rounding, e.g.
            // 2.345m at 2 decimals gives 2.34.
            if (result is decimal d && def.Decimals >= 0)
            {
                result = Math.Round(d, def.Decimals);
            }
            return result;
        }

        /// <summary>
        /// Calcula cada campo pedido que tenha registo e grava-o em outRow.
        /// Campos sem registo não são tocados.
        /// </summary>
        public void ApplyToRow(
            Dictionary<string, object> outRow,
            IEnumerable<Dictionary<string, object>> sourceRows,
            IEnumerable<string> requestedFields)
        {
            foreach (var f in requestedFields)
            {
                if (_fields.TryGetValue(f, out var def))
                {
                    // sourceRows is enumerated once per requested field, so a lazy source is
                    // re-run each time. The key is written with the requested spelling, and
                    // repeated names simply overwrite.
                    outRow[f] = Evaluate(f, sourceRows);
                }
            }
        }
    }
}
