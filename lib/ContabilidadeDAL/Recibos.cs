/*
 * Reads and writes a school's receipts in the Recibo table and looks up suppliers by tax number,
 * with each method opening its own "InovarGlobal" connection for Dapper queries. Receipts are
 * scoped by school and year: the list, the highest number and the duplicate check all filter on
 * both. SaveRecibo either updates a row of the school or inserts one for the given year.
 * SaveRecibo does not test for duplicate numbers; that check is the separate
 * CheckNumReciboJaExiste.
 */
using Dapper;
using InovarDal;
using InovarServices.EnsinoBasico;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace ContabilidadeDAL.DALDTOs
{
    public class DTORecibo
    {
        public int PK_Recibo { get; set; }
        public string Numero_Recibo { get; set; }
        /// <summary>
        /// Holds the date as text: reads through Colunas give it as yyyy-MM-dd, and SaveRecibo
        /// parses it back with the invariant culture.
        /// </summary>
        public string Data_Recibo { get; set; }
        public string NIF_Entidade { get; set; }
        public string Nome_Entidade { get; set; }
        public string Descricao_Recibo { get; set; }
        public decimal Valor_Recibo { get; set; }
        public string Forma_Pagamento { get; set; }
        public string Numero_Cheque { get; set; }
    }

    public class DTOFornecedor
    {
        public int PK_Fornecedor { get; set; }
        public string NIF { get; set; }
        public string Nome { get; set; }
        public string Morada { get; set; }
        public string Email { get; set; }
    }
}

namespace ContabilidadeDAL.DAL
{
    using ContabilidadeDAL.DALDTOs;

    /// <summary>A school's receipts of a year, numbered in the year.</summary>
    public class RecibosService
    {
        /// <summary>
        /// Shared select list; strftime turns the stored date into yyyy-MM-dd text so it maps onto
        /// the string Data_Recibo.
        /// </summary>
        const string Colunas = "PK_Recibo, Numero_Recibo, strftime('%Y-%m-%d', Data_Recibo) AS Data_Recibo, NIF_Entidade, Nome_Entidade, Descricao_Recibo, Valor_Recibo, Forma_Pagamento, Numero_Cheque";

        public List<DTORecibo> GetListaRecibos(int idEscola, int ano)
        {
            using (var db = Connections.Open("InovarGlobal"))
            {
                // Sorting by the number cast to an integer puts "2" before "10", which plain text
                // order would reverse; the text itself breaks ties.
                return db.Query<DTORecibo>("SELECT " + Colunas + " FROM Recibo WHERE Fk_Escola = @idEscola AND Ano = @ano ORDER BY CAST(Numero_Recibo AS INTEGER), Numero_Recibo",
                    new { idEscola, ano }).ToList();
            }
        }

        /// <summary>The highest numeric receipt number of the year; 0 before the first.</summary>
        public int GetUltimoNumeroRecibo(int idEscola, int ano)
        {
            // Reads the whole year's list. Numbers that are not plain integers count as 0, so "3",
            // "10" and "7A" give 10, and an empty year gives 0 through DefaultIfEmpty.
            return GetListaRecibos(idEscola, ano).Select(r => int.TryParse(r.Numero_Recibo, out var n) ? n : 0).DefaultIfEmpty(0).Max();
        }

        /// <summary>
        /// True when another receipt of the school and year already has the number. The row with
        /// pkRecibo is left out, so re-saving a receipt under its own number is no clash, and 0 can
        /// be passed for a new one. The number is trimmed as SaveRecibo trims it, so " 12" and "12"
        /// are equal; numero must not be null.
        /// </summary>
        public bool CheckNumReciboJaExiste(int idEscola, int ano, int pkRecibo, string numero)
        {
            using (var db = Connections.Open("InovarGlobal"))
            {
                return db.ExecuteScalar<int>("SELECT COUNT(*) FROM Recibo WHERE Fk_Escola = @idEscola AND Ano = @ano AND Numero_Recibo = @numero AND PK_Recibo <> @pkRecibo",
                    new { idEscola, ano, numero = numero.Trim(), pkRecibo }) > 0;
            }
        }

        public int SaveRecibo(int idEscola, int ano, DTORecibo info, string utilizador)
        {
            using (var db = Connections.Open("InovarGlobal"))
            {
                // One parameter object serves both statements; Data_Recibo must parse under the
                // invariant culture or the save throws before any SQL runs.
                var linha = new
                {
                    info.PK_Recibo, idEscola, ano, Numero = info.Numero_Recibo.Trim(), Data = DateTime.Parse(info.Data_Recibo, CultureInfo.InvariantCulture),
                    info.NIF_Entidade, info.Nome_Entidade, info.Descricao_Recibo, info.Valor_Recibo, info.Forma_Pagamento, info.Numero_Cheque, utilizador
                };
                // The update is used only for a positive PK and only if exactly one row of this
                // school changed. Anything else, such as a PK belonging to another school, falls
                // through to the insert. An update never changes school or year.
                if (info.PK_Recibo > 0 && db.Execute(@"UPDATE Recibo SET Numero_Recibo = @Numero, Data_Recibo = @Data, NIF_Entidade = @NIF_Entidade, Nome_Entidade = @Nome_Entidade,
                    Descricao_Recibo = @Descricao_Recibo, Valor_Recibo = @Valor_Recibo, Forma_Pagamento = @Forma_Pagamento, Numero_Cheque = @Numero_Cheque, Utilizador = @utilizador
                    WHERE PK_Recibo = @PK_Recibo AND Fk_Escola = @idEscola", linha) == 1)
                    return info.PK_Recibo;
                // Returns the new row's id through last_insert_rowid in the same command.
                return db.ExecuteScalar<int>(@"INSERT INTO Recibo (Fk_Escola, Ano, Numero_Recibo, Data_Recibo, NIF_Entidade, Nome_Entidade, Descricao_Recibo, Valor_Recibo, Forma_Pagamento, Numero_Cheque, Utilizador)
                    VALUES (@idEscola, @ano, @Numero, @Data, @NIF_Entidade, @Nome_Entidade, @Descricao_Recibo, @Valor_Recibo, @Forma_Pagamento, @Numero_Cheque, @utilizador); SELECT last_insert_rowid()", linha);
            }
        }

        public void DeleteRecibo(int id, int ano, string utilizador)
        {
            using (var db = Connections.Open("InovarGlobal"))
            {
                // Removes the row by PK alone; ano appears only in the log text.
                db.Execute("DELETE FROM Recibo WHERE PK_Recibo = @id", new { id });
            }
            // Written after the connection is closed, and only if the delete did not throw.
            new LogService(utilizador, "").SetLog("Recibos", $"Recibo {id} apagado ({ano}).");
        }
    }

    public class FornecedorService
    {
        /// <summary>The supplier with the tax number; an empty one (PK 0) when there is none.</summary>
        public DTOFornecedor GetDadosFornecedorPeloNIF(int nif)
        {
            using (var db = Connections.Open("InovarGlobal"))
            {
                // The int tax number is compared as text; when several suppliers share it, the
                // first row returned is used.
                return db.Query<DTOFornecedor>("SELECT PK_Fornecedor, NIF, Nome, Morada, Email FROM Fornecedor WHERE NIF = @nif", new { nif = nif.ToString() }).FirstOrDefault()
                    ?? new DTOFornecedor();
            }
        }
    }
}
