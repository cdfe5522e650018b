/*
 * Stored settings of the birthday message: subject and body, copies to guardians and teachers,
 * extra BCC addresses, send time held as text, an optional attachment, and audit fields for
 * creation and change.
 */
using System;

namespace InovarDal.AlunosOrmModel
{
    /// <summary>The birthday message sent to students (and, when set, to their guardians).</summary>
    public class ConfMsgAniversario
    {
        public int Id { get; set; }
        public string Assunto { get; set; }
        public string Mensagem { get; set; }
        public bool MensagemEE { get; set; }
        public bool BCCDocente { get; set; }
        public bool OutroBCCDocente { get; set; }
        public string BCC { get; set; }
        public string HoraEnvio { get; set; }
        /// <summary>
        /// Null when the message has no attachment.
        /// </summary>
        public int? IdAnexo { get; set; }
        public string NomeAnexo { get; set; }
        public string CreatedBy { get; set; }
        public DateTime CreatedOn { get; set; }
        public string ModifiedBy { get; set; }
        public DateTime? ModifiedOn { get; set; }
    }
}
