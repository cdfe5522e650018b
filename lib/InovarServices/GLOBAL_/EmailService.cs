using System;
using System.Configuration;
using System.Net.Configuration;
using System.Net.Mail;

namespace InovarServices.GLOBAL_
{
    public static class EmailService
    {
        /// <summary>
        /// Sends the message as the configuration's mail settings say (system.net/mailSettings:
        /// a server, or a pickup folder of this machine), from their sender when it has none.
        /// </summary>
        public static void Envia(MailMessage mensagem)
        {
            var config = (SmtpSection)ConfigurationManager.GetSection("system.net/mailSettings/smtp");
            using (var smtp = new SmtpClient())
            {
                if (config != null)
                {
                    smtp.DeliveryMethod = config.DeliveryMethod;
                    smtp.PickupDirectoryLocation = config.SpecifiedPickupDirectory?.PickupDirectoryLocation;
                    if (!string.IsNullOrEmpty(config.Network?.Host))
                    {
                        smtp.Host = config.Network.Host;
                        smtp.Port = config.Network.Port;
                    }
                    if (mensagem.From == null && !string.IsNullOrEmpty(config.From))
                        mensagem.From = new MailAddress(config.From);
                }
                smtp.Send(mensagem);
            }
        }

        /// <summary>True for a well-formed address (with a domain that has a dot, when asked).</summary>
        public static bool EEmailValido(string email, bool exigeDominioComPonto)
        {
            try
            {
                var address = new MailAddress(email);
                return address.Address == email && (!exigeDominioComPonto || address.Host.Contains("."));
            }
            catch (FormatException)
            {
                return false;
            }
        }
    }
}
