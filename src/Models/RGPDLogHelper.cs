/*
 * Inputs for logging. RGPDLogHelper names a single entity, with its type, module, view and a flat
 * list of details. RGPDObjAlunos lists many students as IdsAlunoMatricula entries and uses flags
 * to choose which related kinds of entity to include.
 */
using InovarMais.Core.Shared;
using static InovarServices.RGPD_Helper;
using System.Collections.Generic;

namespace galnevex.API.Models
{
    public class RGPDLogHelper
    {
        /// <summary>
        /// Defaults to AppItem.boEscola, so App keeps that value unless a caller sets it.
        /// </summary>
        public AppItem App { get; set; } = AppItem.boEscola;
        public int IdEntidade { get; set; }
        public TipoEntidadeRGPD TipoEntidade { get; set; }
        public string Modulo { get; set; }
        public string Vista { get; set; }
        public List<string> Detalhes { get; set; }
    }

    public class RGPDObjAlunos
    {
        public List<IdsAlunoMatricula> Alunos { get; set; }
        public bool AddAlunos { get; set; }
        public bool AddMatrics { get; set; }
        public bool AddPais { get; set; }
        public bool AddMaes { get; set; }
        public bool AddEEs { get; set; }
        public bool AddEEsProprio { get; set; }
        public string Modulo { get; set; }
        public string Vista { get; set; }
        /// <summary>
        /// Details are grouped by entity type here, whereas RGPDLogHelper holds one flat list for
        /// its single entity.
        /// </summary>
        public Dictionary<TipoEntidadeRGPD, List<string>> Detalhes { get; set; }
    }

    public class IdsAlunoMatricula
    {
        public int IdAluno { get; set; }
        public int IdMatricula { get; set; }
        public int IdEncEdu { get; set; }
        public bool IsEncEduProprio { get; set; }
        /// <summary>
        /// Typed as AppItem, not as an int, despite the Id prefix.
        /// </summary>
        public AppItem IdAplicacao { get; set; }
    }
}
