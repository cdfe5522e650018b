/*
 * Data holders for the data-protection log: RGPD_LOG is one access event, and RGPD_LOG_Entidade is
 * a person in it, either the viewing user or someone whose data was seen.
 */
using System;
using System.Collections.Generic;

namespace MembershipRolesProfiles.RGPD
{
    /// <summary>A person in a data-protection log: who looked, or whose data was seen.</summary>
    public class RGPD_LOG_Entidade
    {
        public string Nome { get; set; }
        public string NumeroContribuinte { get; set; }
        public string NumeroIdentificacao { get; set; }
        public string Email { get; set; }
        public string Telefone { get; set; }
        public string Morada { get; set; }
        /// <summary>
        /// Key of the person in the table Tipo points to; for father and mother entries RGPD_Helper
        /// stores the student's key.
        /// </summary>
        public int Id { get; set; }
        public string UserName { get; set; }
        public string Observacoes { get; set; }
        /// <summary>
        /// Holds the integer value of RGPD_Helper.TipoEntidadeRGPD.
        /// </summary>
        public int Tipo { get; set; }
        /// <summary>
        /// Which data of this person was seen; saved as JSON, or as null when null.
        /// </summary>
        public List<string> Detalhes { get; set; }

        public RGPD_LOG_Entidade()
        {
        }

        public RGPD_LOG_Entidade(string nome, string numeroContribuinte, string numeroIdentificacao, string email, string telefone, string morada,
            int id, string userName, string observacoes, int tipo)
        {
            Nome = nome;
            NumeroContribuinte = numeroContribuinte;
            NumeroIdentificacao = numeroIdentificacao;
            Email = email;
            Telefone = telefone;
            Morada = morada;
            Id = id;
            UserName = userName;
            Observacoes = observacoes;
            Tipo = tipo;
        }
    }

    /// <summary>One access to personal data: where, by whom, whose data and which.</summary>
    public class RGPD_LOG
    {
        /// <summary>
        /// Set when the object is created, not when it is saved.
        /// </summary>
        public DateTime Data { get; set; } = DateTime.Now;
        public string IP { get; set; }
        public string Modulo { get; set; }
        public string Vista { get; set; }
        public RGPD_LOG_Entidade Utilizador { get; set; }
        /// <summary>
        /// Both lists start empty, so a log built without them saves with no entity rows and an
        /// empty details array.
        /// </summary>
        public List<RGPD_LOG_Entidade> Entidades { get; set; } = new List<RGPD_LOG_Entidade>();
        public List<string> Detalhes { get; set; } = new List<string>();
    }
}
