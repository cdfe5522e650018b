/*
 * Holds what a school letter to one recipient needs and lays it out as a Telerik report. Imprime
 * adds text boxes in reading order: the school heading, a contact line, the recipient block, an
 * optional student line, the date, the subject, and the message turned from HTML into plain text.
 */
using InovarMais.Reporting;
using System.Net;
using System.Text.RegularExpressions;
using Telerik.Reporting;

namespace Relatorios.Alunos.RelatorioOficioAlunos
{
    /// <summary>The data of a school letter to one recipient.</summary>
    public class ODS
    {
        public string Assunto { get; set; }
        public string Mensagem { get; set; }
        public string Data { get; set; }
        public string NomeEscola { get; set; }
        public string Morada { get; set; }
        public string Telefone { get; set; }
        public string Fax { get; set; }
        public string Email { get; set; }
        public byte[] ImagemCabecalho { get; set; }
        public byte[] ImagemRodape { get; set; }
        public byte[] ImagemCabecalhoLogotipoEscola { get; set; }
        public byte[] ImagemCabecalhoOrgaoRegulador { get; set; }
        public string Entidade { get; set; }
        public string MoradaEntidade { get; set; }
        public string CodPostalEntidade { get; set; }
        /// <summary>"vazio" when there is nobody to whose care it goes.</summary>
        public string ResponsavelEntidade { get; set; }
        /// <summary>
        /// When true, the letter names the student it concerns.
        /// </summary>
        public bool DestinatarioEEouOutro { get; set; }
        public string NomeAluno { get; set; }

        /// <summary>The letter: the school's heading, the recipient's address, date, subject and text.</summary>
        public class Imprime : ImpressorRelatorio<ODS>
        {
            protected override void Preenche(Report relatorio, ODS o, string tipoLetra)
            {
                // Each call appends a new text box to the report's items, so the items follow the
                // call order below.
                void Texto(string valor, double tamanho = 11, bool negrito = false) => relatorio.Items.Add(new TextBox { Value = valor, FontSize = tamanho, Bold = negrito });

                Texto(o.NomeEscola, 14, true);
                // Null parts count as empty but keep their separators. Example: address "A", no
                // phone or fax, email "e" gives A, six spaces, e; Trim removes only outer spaces.
                Texto(string.Join("  ", o.Morada, o.Telefone, o.Fax, o.Email).Trim(), 9);
                Texto(o.Entidade, 11, true);
                // Any value other than the literal vazio, null included, prints a care-of line.
                if (o.ResponsavelEntidade != "vazio")
                    Texto("A/C " + o.ResponsavelEntidade);
                Texto(o.MoradaEntidade + "\n" + o.CodPostalEntidade);
                if (o.DestinatarioEEouOutro)
                    Texto("Aluno: " + o.NomeAluno);
                Texto(o.Data);
                Texto("Assunto: " + o.Assunto, 11, true);
                // Closing p, div and li tags and br become line breaks, remaining tags are
                // stripped, then entities are decoded; a null message gives empty text. Example:
                // <p>Olá</p><p>Até&nbsp;já</p> becomes Olá, a break, Até já, a break.
                Texto(WebUtility.HtmlDecode(Regex.Replace(Regex.Replace(o.Mensagem ?? "", @"<\/(p|div|li)>|<br\s*\/?>", "\n", RegexOptions.IgnoreCase), "<[^>]*>", "")));
            }
        }
    }
}
