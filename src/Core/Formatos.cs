using System;
using System.Globalization;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;

namespace ObreTro.Core
{
    public static class Formatos
    {
        /// <summary>CPF (000.000.000-00) ou CNPJ (00.000.000/0000-00); se não for nenhum dos dois, devolve original.</summary>
        public static string Documento(string doc)
        {
            string d = Digitos(doc);
            if (d.Length == 11) return d.Substring(0, 3) + "." + d.Substring(3, 3) + "." + d.Substring(6, 3) + "-" + d.Substring(9, 2);
            if (d.Length == 14) return d.Substring(0, 2) + "." + d.Substring(2, 3) + "." + d.Substring(5, 3) + "/" + d.Substring(8, 4) + "-" + d.Substring(12, 2);
            return doc ?? "";
        }
        /// <summary>Só os algarismos de uma string.</summary>
        public static string Digitos(string s)
        {
            if (string.IsNullOrEmpty(s)) return "";
            var sb = new StringBuilder(s.Length);
            foreach (char ch in s) if (ch >= '0' && ch <= '9') sb.Append(ch);
            return sb.ToString();
        }

        /// <summary>Número do arquivo pelo nome: último grupo de dígitos do nome (ex.: "13" em 00000013.pdf).</summary>
        public static long? NumeroDoArquivo(string caminho)
        {
            string nome = Path.GetFileNameWithoutExtension(caminho) ?? "";
            MatchCollection ms = Regex.Matches(nome, @"\d+");
            if (ms.Count == 0) return null;
            // The last digit group wins: "livro2_00000013" gives 13, and leading zeros are
            // dropped.
            string dig = ms[ms.Count - 1].Value.TrimStart('0');
            if (dig.Length == 0) return null;            // "0" ou tudo zero: sem número válido
            if (dig.Length > 12) return null;            // não cabe folgado em long: inválido, não trunca
            return long.Parse(dig, CultureInfo.InvariantCulture);
        }
        /// <summary>Número com 8 dígitos, como a matrícula/transcrição é impressa.</summary>
        public static string Mat8(long n) => n.ToString("D8", CultureInfo.InvariantCulture);

        /// <summary>
        /// pt-BR uses '.' for thousands and ',' for decimals, which Milhar and Tamanho rely on.
        /// </summary>
        public static readonly CultureInfo PtBr = CultureInfo.GetCultureInfo("pt-BR");

        /// <summary>Com separador de milhar (1.234.567).</summary>
        public static string Milhar(long n) => n.ToString("N0", PtBr);

        /// <summary>
        /// The empty first slot lets DateTime.Month (1–12) index the array directly.
        /// </summary>
        static readonly string[] Meses = { "", "janeiro", "fevereiro", "março", "abril", "maio", "junho", "julho", "agosto", "setembro", "outubro", "novembro", "dezembro" };

        /// <summary>CPF/CNPJ formatado, como o PJe aceita digitar.</summary>
        public static string CpfCnpj(string v)
        {
            string d = Digitos(v);
            if (d.Length == 11) return d.Substring(0, 3) + "." + d.Substring(3, 3) + "." + d.Substring(6, 3) + "-" + d.Substring(9, 2);
            if (d.Length == 14) return d.Substring(0, 2) + "." + d.Substring(2, 3) + "." + d.Substring(5, 3) + "/" + d.Substring(8, 4) + "-" + d.Substring(12, 2);
            // Unlike Documento, other lengths return the bare digits ("12-34" gives "1234"); the
            // original value is kept only when there are no digits at all.
            return string.IsNullOrEmpty(d) ? (v ?? "") : d;
        }

        /// <summary>"CPF", "CNPJ" ou "—".</summary>
        public static string TipoDocumento(string v)
        {
            string d = Digitos(v);
            if (d.Length == 14) return "CNPJ";
            if (d.Length == 11) return "CPF";
            return "—";
        }

        /// <summary>Data por extenso: "22 de julho de 2026".</summary>
        public static string DataExtenso(DateTime d) => d.Day.ToString("00") + " de " + Meses[d.Month] + " de " + d.Year.ToString();

        /// <summary>Data e hora por extenso: "22 de julho de 2026, às 14:30" (24 horas).</summary>
        public static string DataHoraExtenso(DateTime d) => DataExtenso(d) + ", às " + d.ToString("HH:mm", CultureInfo.InvariantCulture);

        /// <summary>Tamanho amigável: B / KB / MB.</summary>
        public static string Tamanho(long bytes)
        {
            if (bytes < 1024) return bytes + " B";
            // 1536 bytes gives "1,5 KB" and 1024 gives "1 KB"; anything from 1 MB up stays in MB.
            if (bytes < 1024L * 1024) return (bytes / 1024.0).ToString("0.#", PtBr) + " KB";
            return (bytes / 1024.0 / 1024.0).ToString("0.#", PtBr) + " MB";
        }

        /// <summary>yyyy-MM-dd → dd/MM/yyyy.</summary>
        public static string IsoParaBr(string iso)
        {
            // The match is exact, so "2026-7-22" fails and is returned unchanged.
            if (DateTime.TryParseExact(iso ?? "", "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTime d))
                return d.ToString("dd/MM/yyyy", CultureInfo.InvariantCulture);
            return iso ?? "";
        }

        /// <summary>ddmmaaaa → dd/mm/aaaa.</summary>
        public static string DmyParaBr(string dmy)
        {
            string d = Digitos(dmy);
            // Only the digit count is checked, not whether the date exists.
            return d.Length == 8 ? d.Substring(0, 2) + "/" + d.Substring(2, 2) + "/" + d.Substring(4, 4) : (dmy ?? "");
        }

        /// <summary>Nome de arquivo sem caracteres inválidos.</summary>
        public static string NomeArquivoSeguro(string s)
        {
            // The set of invalid characters depends on the platform; each one becomes '_'.
            foreach (char c in Path.GetInvalidFileNameChars()) s = s.Replace(c, '_');
            return s;
        }
    }

    public static class Lista
    {
        public static System.Collections.Generic.List<T> De<T>(System.Collections.Generic.IEnumerable<T> e) => new System.Collections.Generic.List<T>(e);
    }

    /// <summary>Converte caracteres para a codificação do PDF usada com fontes padrão (WinAnsiEncoding).</summary>
    public static class WinAnsi
    {
        // Mapeamento de caracteres Unicode → bytes WinAnsiEncoding
        private static readonly System.Collections.Generic.Dictionary<char, byte> Especiais = new System.Collections.Generic.Dictionary<char, byte>
        {
            ['€']=0x80,['‚']=0x82,['ƒ']=0x83,['„']=0x84,['…']=0x85,['†']=0x86,['‡']=0x87,
            ['ˆ']=0x88,['‰']=0x89,['Š']=0x8A,['‹']=0x8B,['Œ']=0x8C,['Ž']=0x8E,
            ['‘']=0x91,['’']=0x92,['“']=0x93,['”']=0x94,['•']=0x95,['–']=0x96,['—']=0x97,
            ['˜']=0x98,['™']=0x99,['š']=0x9A,['›']=0x9B,['œ']=0x9C,['ž']=0x9E,['Ÿ']=0x9F
        };

        /// <summary>Byte real de acentuação (U+00C0–U+00FF coincide com Latin-1/WinAnsi); caracteres fora viram '?'.</summary>
        public static byte Byte(char c)
        {
            // Codes 128–159 are not passed through because WinAnsi uses those bytes for other
            // characters, so they go through the table.
            if (c < 128 || (c >= 160 && c <= 255)) return (byte)c;
            return Especiais.TryGetValue(c, out byte b) ? b : (byte)'?';
        }
    }
}
