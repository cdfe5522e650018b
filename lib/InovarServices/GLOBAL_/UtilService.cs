using Dapper;
using InovarDal;
using System;
using System.Collections.Generic;
using System.Linq;

namespace InovarServices.GLOBAL_
{
    public class UtilService
    {
        /// <summary>A Portuguese tax number: nine digits, the last one (when asked) its check digit.</summary>
        public static bool ValidaNIF(string nif, bool validaDigitoControlo)
        {
            nif = nif?.Trim() ?? "";
            if (nif.Length != 9 || !nif.All(char.IsDigit)) return false;
            if (!validaDigitoControlo) return true;
            var soma = Enumerable.Range(0, 8).Sum(i => (nif[i] - '0') * (9 - i));
            var digito = 11 - soma % 11;
            return (digito >= 10 ? 0 : digito) == nif[8] - '0';
        }

        /// <summary>The text as a date (the day's format or ISO).</summary>
        public static DateTime CDateMinha(string data)
        {
            return DateTime.Parse(data, System.Globalization.CultureInfo.InvariantCulture);
        }

        /// <summary>The table as a workbook: its column names, then its rows.</summary>
        public byte[] ExportToNewByteArrayExcel(System.Data.DataTable tabela)
        {
            using (var livro = new ClosedXML.Excel.XLWorkbook())
            using (var stream = new System.IO.MemoryStream())
            {
                livro.Worksheets.Add(tabela, string.IsNullOrEmpty(tabela.TableName) ? "Folha1" : tabela.TableName);
                livro.SaveAs(stream);
                return stream.ToArray();
            }
        }

        /// <summary>True for null, DBNull or blank text.</summary>
        public bool Empty(object value)
        {
            return value == null || value is DBNull || string.IsNullOrWhiteSpace(value.ToString());
        }

        /// <summary>The value as text, or the default for null or DBNull.</summary>
        public string TryGetValue(object value, string defaultValue)
        {
            return value == null || value is DBNull ? defaultValue : value.ToString();
        }

        /// <summary>
        /// Orders the students as the school's grade sheets do: by name, or by process number, or
        /// by their number in the class.
        /// </summary>
        public static void SetStudentsSorted<T>(ref List<T> alunos, Func<T, string> nome, Func<T, int> numeroOrdem, Func<T, int> processo,
            bool alfabeticamente, bool numeroNaPautaProcesso)
        {
            alunos = Ordena(alunos, nome, numeroOrdem, processo, alfabeticamente, numeroNaPautaProcesso).ToList();
        }

        public static void SetStudentsSorted<T>(ref IEnumerable<T> alunos, Func<T, string> nome, Func<T, int> numeroOrdem, Func<T, int> processo,
            bool alfabeticamente, bool numeroNaPautaProcesso)
        {
            alunos = Ordena(alunos, nome, numeroOrdem, processo, alfabeticamente, numeroNaPautaProcesso).ToList();
        }

        static IEnumerable<T> Ordena<T>(IEnumerable<T> alunos, Func<T, string> nome, Func<T, int> numeroOrdem, Func<T, int> processo,
            bool alfabeticamente, bool numeroNaPautaProcesso)
        {
            return alfabeticamente ? alunos.OrderBy(nome, StringComparer.CurrentCulture)
                : numeroNaPautaProcesso ? alunos.OrderBy(processo)
                : alunos.OrderBy(numeroOrdem);
        }

        /// <summary>One PDF with the pages of all the given PDFs, in order.</summary>
        public static byte[] JuntarVariosPDFsNumSo(List<byte[]> pdfs, bool numeraPaginas, bool frenteVerso)
        {
            return UglyToad.PdfPig.Writer.PdfMerger.Merge(pdfs);
        }

        /// <summary>
        /// Looks the postcode up: [id, four digits, three digits, locality] of the known postcode
        /// (the three digits too when given), or an empty list when there is none.
        /// </summary>
        public List<string> ValidaCodigoPostal(string codPostal4, string codPostal3, string localidade)
        {
            using (var db = Connections.Open("InovarGlobal"))
            {
                var codigo = db.Query(
                    @"SELECT Id, CodPostal4, CodPostal3, Localidade FROM CodigoPostal
                      WHERE CodPostal4 = @codPostal4 AND (IFNULL(@codPostal3, '') = '' OR CodPostal3 = @codPostal3)
                      ORDER BY Localidade = @localidade DESC, Id LIMIT 1",
                    new { codPostal4, codPostal3, localidade }).FirstOrDefault() as IDictionary<string, object>;
                return codigo == null ? new List<string>() : codigo.Values.Select(v => v?.ToString()).ToList();
            }
        }

        public DadosCodigoPostal DaDadosCodigoPostal(int idCodigoPostal)
        {
            using (var db = Connections.Open("InovarGlobal"))
            {
                return db.Query<DadosCodigoPostal>("SELECT CodPostal4 AS CP4, CodPostal3 AS CP3, Localidade FROM CodigoPostal WHERE Id = @idCodigoPostal",
                    new { idCodigoPostal }).FirstOrDefault() ?? new DadosCodigoPostal();
            }
        }

        /// <summary>The parish's code; "" when the id is unknown.</summary>
        public string DaCodFreguesia(int idFreguesia)
        {
            using (var db = Connections.Open("InovarGlobal"))
            {
                return db.ExecuteScalar<string>("SELECT CodFreg FROM Freguesias_Misi WHERE Pk_FreguesiasMISI = @idFreguesia", new { idFreguesia }) ?? "";
            }
        }

        /// <summary>The parish's id; 0 when the code is unknown.</summary>
        public int DaIDFreguesia(string codFreguesia)
        {
            using (var db = Connections.Open("InovarGlobal"))
            {
                return db.ExecuteScalar<int?>("SELECT Pk_FreguesiasMISI FROM Freguesias_Misi WHERE CodFreg = @codFreguesia", new { codFreguesia }) ?? 0;
            }
        }

        /// <summary>The teaching levels: only the active ones, and only those of Portugal or of Madeira, as asked.</summary>
        public List<DadosNivelEnsino> DaListaNiveisEnsino(bool soActivos, bool portugal, bool madeira)
        {
            using (var db = Connections.Open("InovarGlobal"))
            {
                return db.Query<DadosNivelEnsino>(@"SELECT PK_NivelEnsino, Designacao FROM NivelEnsino
                    WHERE (@soActivos = 0 OR Activo = 1) AND (@portugal = 0 OR Portugal = 1) AND (@madeira = 0 OR Madeira = 1) ORDER BY PK_NivelEnsino",
                    new { soActivos, portugal, madeira }).ToList();
            }
        }
    }

    public class DadosCodigoPostal
    {
        public string CP4 { get; set; }
        public string CP3 { get; set; }
        public string Localidade { get; set; }
    }

    public class DadosNivelEnsino
    {
        public int PK_NivelEnsino { get; set; }
        public string Designacao { get; set; }
    }
}
