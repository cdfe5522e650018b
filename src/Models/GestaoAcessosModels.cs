/*
 * Data shapes for access profiles: a profile, a rename request holding old and new names, and one
 * profile's create, edit, delete and read-only flags for a menu area and sub-area.
 */
using InovarServices;
using galnevex.Services.Models;
using System.Net.Mail;
namespace galnevex.API.Models
{
	public class Perfil
	{
		public int Id { get; set; }
		public string Nome { get; set; }
		public bool Oficial { get; set; }
	}

	public class PerfilToSaveObj
	{
		public string NomeAntigo { get; set; }
		public string Nome { get; set; }
	}

	public class ConfiguracaoDeAcesso
	{
		public string Area { get; set; }
		public string SubArea { get; set; }
		public string DescSubMenu { get; set; }
		public string DescMenuPai { get; set; }
		public string NomePerfil { get; set; }
		public bool PCriar { get; set; }
		public bool PEditar { get; set; }
		public bool PApagar { get; set; }
		public bool SoLeitura { get; set; }
	}
}
