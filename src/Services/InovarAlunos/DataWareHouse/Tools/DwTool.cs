/*
 * Base class for data-warehouse tools. Each subclass supplies a JSON definition and an Execute
 * that works on the current and previous warehouse, JSON arguments and an organization type, and
 * returns a string. The shared static helper turns a loosely shaped JSON filter object into a
 * FilterClause.
 */
using DW;
using galnevex.API.Services.InovarAlunos.DataWareHouse.Generic;
using Newtonsoft.Json.Linq;
using System;
using System.Linq;

namespace galnevex.API.Services.InovarAlunos.DataWareHouse.Tools
{
    public abstract class DwTool
    {
        private string _name;
        internal const string DirectPrefix = "__DIRETO__:";

        public abstract JObject GetDefinition();

        public abstract string Execute(WareHouse wh, WareHouse whAnterior, JObject args, TipoOrganizacao org);

        public string Name
        {
            get
            {
                // Cached after the first read. The definition must contain function.name, or
                // indexing the null token throws.
                return _name ??
                       (_name = GetDefinition()["function"]["name"].ToString());
            }
        }

        internal static FilterClause ParseFilterClause(JToken token)
        {
            var obj = token as JObject;
            // Null, arrays and scalar tokens all produce an empty clause.
            if (obj == null)
                return new FilterClause();

            var fieldName = obj["field"]?.ToString();
            var op = obj["operator"]?.ToString();
            var value = obj["value"];

            if (string.IsNullOrWhiteSpace(fieldName))
            {
                // Without "field", the first other property becomes the field. For example,
                // {"turma":"A"} gives field turma, value "A" and operator igual.
                var fallback = obj.Properties().FirstOrDefault(p =>
                    !string.Equals(p.Name, "field", StringComparison.OrdinalIgnoreCase) &&
                    !string.Equals(p.Name, "operator", StringComparison.OrdinalIgnoreCase) &&
                    !string.Equals(p.Name, "value", StringComparison.OrdinalIgnoreCase));
                if (fallback != null)
                {
                    fieldName = fallback.Name;
                    if (value == null)
                        value = fallback.Value;
                    if (string.IsNullOrWhiteSpace(op))
                        op = "igual";
                }
            }

            return new FilterClause
            {
                Field = fieldName,
                Operator = string.IsNullOrWhiteSpace(op) ? "igual" : op,
                Value = value != null ? value.ToObject<object>() : null
            };
        }
    }
}
