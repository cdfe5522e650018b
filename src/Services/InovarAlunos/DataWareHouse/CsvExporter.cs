/*
 * Turns a school data warehouse into a CSV file returned as a chat attachment. GerarExportacao
 * takes the main period and a file-name prefix from SchoolHelpers, then dispatches on the export
 * type to one of four generators. Each generator writes a semicolon-separated header and rows into
 * a StringBuilder and passes it to CsvBytes, which encodes it as UTF-8 with a byte-order mark. The
 * negatives, averages and general reports write one row per enrolled student, ordered by class id
 * then name; the class report writes one aggregate row per class.
 */
namespace galnevex.API.Services.InovarAlunos.DataWareHouse
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Text;
    using DW;
    using DW.Chat;
    using DW.Entities;

    internal sealed class CsvExporter
    {
        /// <summary>
        /// A null export type is treated as "geral", and the match ignores case. Any unrecognised
        /// value also falls to the default and produces the general listing, which does not depend
        /// on the period.
        /// </summary>
        internal ChatFicheiro GerarExportacao(WareHouse wh, string tipoExportacao)
        {
            var org     = SchoolHelpers.DetectarOrganizacao(wh);
            var students = wh.Students ?? new List<Student>();
            var periodo = SchoolHelpers.DeterminarPeriodoPrincipal(students, org);
            // Dots are stripped and spaces become underscores so the period name fits in a file
            // name; for example, "1. Periodo" would give "1_Periodo".
            var prefixo = SchoolHelpers.NomePeriodo(periodo, org)
                             .Replace(".", "").Replace(" ", "_");
            byte[] conteudo;
            string nomeFicheiro;
            switch ((tipoExportacao ?? "geral").ToLowerInvariant())
            {
                case "negativas":
                    conteudo     = GerarCsvNegativas(wh, periodo);
                    nomeFicheiro = $"negativas_{prefixo}.csv";
                    break;
                case "medias":
                    conteudo     = GerarCsvMedias(wh, periodo);
                    nomeFicheiro = $"medias_{prefixo}.csv";
                    break;
                case "turmas":
                    conteudo     = GerarCsvTurmas(wh, periodo);
                    nomeFicheiro = $"turmas_{prefixo}.csv";
                    break;
                default:
                    conteudo     = GerarCsvGeral(wh);
                    nomeFicheiro = "alunos_listagem_geral.csv";
                    break;
            }
            return new ChatFicheiro
            {
                NomeFicheiro = nomeFicheiro,
                Conteudo     = conteudo,
                ContentType  = "text/csv",
                Formato      = "CSV"
            };
        }

        /// <summary>
        /// Prepends the UTF-8 preamble (the EF BB BF byte-order mark) to the encoded text, so
        /// readers that check for it decode accented headers such as "Número" as UTF-8.
        /// </summary>
        private static byte[] CsvBytes(StringBuilder sb)
        {
            var preamble = Encoding.UTF8.GetPreamble();
            var content  = Encoding.UTF8.GetBytes(sb.ToString());
            var resultado    = new byte[preamble.Length + content.Length];
            preamble.CopyTo(resultado, 0);
            content.CopyTo(resultado, preamble.Length);
            return resultado;
        }

        private static byte[] GerarCsvNegativas(WareHouse wh, PeriodsEnum periodo)
        {
            var nomesTurmas = SchoolHelpers.NomesTurmas(wh.Turmas ?? new List<Classe>());
            var sb    = new StringBuilder();
            sb.AppendLine("Turma;Número;Nome;Género;Nº Negativas");
            // Students without a Matricula are filtered out first, because the ordering reads
            // Matricula.IDClasse and would otherwise dereference null.
            foreach (var a in (wh.Students ?? new List<Student>())
                .Where(s => s.Matricula != null && s.ComNegativas(periodo))
                .OrderBy(s => s.Matricula.IDClasse)
                .ThenBy(s => s.Nome))
            {
                sb.AppendLine(
                    $"{SchoolHelpers.TurmaAluno(a, nomesTurmas)};{a.Number};{a.Nome};" +
                    $"{(a.Sexo == GenderEnum.Male ? "M" : "F")};" +
                    $"{a.ContaNegativasAluno(periodo)}");
            }
            return CsvBytes(sb);
        }

        private static byte[] GerarCsvMedias(WareHouse wh, PeriodsEnum periodo)
        {
            var nomesTurmas = SchoolHelpers.NomesTurmas(wh.Turmas ?? new List<Classe>());
            var sb    = new StringBuilder();
            sb.AppendLine("Turma;Número;Nome;Género;Média");
            foreach (var a in (wh.Students ?? new List<Student>())
                .Where(s => s.Matricula != null && s.TenhoNotasQuantitativas(periodo))
                .OrderBy(s => s.Matricula.IDClasse)
                .ThenBy(s => s.Nome))
            {
                sb.AppendLine(
                    $"{SchoolHelpers.TurmaAluno(a, nomesTurmas)};{a.Number};{a.Nome};" +
                    $"{(a.Sexo == GenderEnum.Male ? "M" : "F")};" +
                    $"{a.MediaAluno(periodo):F2}");
            }
            return CsvBytes(sb);
        }

        private static byte[] GerarCsvTurmas(WareHouse wh, PeriodsEnum periodo)
        {
            var students = wh.Students ?? new List<Student>();
            var sb       = new StringBuilder();
            sb.AppendLine("Turma;Escola;Total Alunos;Avaliados;Com Negativas;% Negativas");
            foreach (var t in (wh.Turmas ?? new List<Classe>()).OrderBy(t => t.Nome))
            {
                // The null-conditional means students without a Matricula match no class and are
                // not counted.
                var alunosTurma = students.Where(s => s.Matricula?.IDClasse == t.ID).ToList();
                var ava  = alunosTurma.Count(s => s.TenhoNotas(periodo));
                var negs = alunosTurma.Count(s => s.ComNegativas(periodo));
                sb.AppendLine(
                    $"{SchoolHelpers.NomeTurmaComAno(t)};{t.Escola};" +
                    $"{alunosTurma.Count};{ava};{negs};" +
                    $"{(ava > 0 ? (negs * 100d / ava).ToString("F1") : "0,0")}");
            }
            return CsvBytes(sb);
        }

        private static byte[] GerarCsvGeral(WareHouse wh)
        {
            var nomesTurmas = SchoolHelpers.NomesTurmas(wh.Turmas ?? new List<Classe>());
            var sb    = new StringBuilder();
            sb.AppendLine("Turma;Número;Nome;Género;Ano de Escolaridade");
            foreach (var a in (wh.Students ?? new List<Student>())
                .Where(s => s.Matricula != null)
                .OrderBy(s => s.Matricula.IDClasse)
                .ThenBy(s => s.Nome))
            {
                sb.AppendLine(
                    $"{SchoolHelpers.TurmaAluno(a, nomesTurmas)};{a.Number};{a.Nome};" +
                    $"{(a.Sexo == GenderEnum.Male ? "M" : "F")};{a.Matricula.Level.NomeLongo}");
            }
            return CsvBytes(sb);
        }
    }
}
