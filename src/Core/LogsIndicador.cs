/*
 * Finds the documents that the indicator service rejected, using its text logs. Importar copies
 * the service's .txt logs into the program's log folder. Arquivos lists them newest first, by the
 * date in each file name or else by the write time. Analisar scans one log for lines with an error
 * word and turns the first CPF or CNPJ on each line into an ErroLog, once per number.
 */
using System.Globalization;
using System.Text.RegularExpressions;

namespace ObreTro.Core;

/// <summary>Um documento (CPF/CNPJ) que o serviço do ONRIPS recusou.</summary>
public sealed class ErroLog
{
    public string Erro { get; set; } = "";
    public string Tipo { get; set; } = "";
    public string Documento { get; set; } = "";
    public string Data { get; set; } = "";
}

/// <summary>Logs do serviço do indicador pessoal (ONRIPS): importação e leitura dos documentos recusados.</summary>
public static class LogsIndicador
{
    /// <summary>
    /// Matches a punctuated CNPJ or CPF, or 14 or 11 bare digits. The 14-digit branch is tried
    /// first, and the lookarounds reject a match inside a longer run of digits or separators.
    /// </summary>
    private static readonly Regex RxDoc = new(@"(?<![\d./-])(\d{2}\.\d{3}\.\d{3}/\d{4}-\d{2}|\d{3}\.\d{3}\.\d{3}-\d{2}|\d{14}|\d{11})(?![\d/-])");
    /// <summary>
    /// A date at the start of the line, optionally in brackets, as dd/mm/yyyy or yyyy-mm-dd, with
    /// an optional time; group 1 holds the date and group 2 the time.
    /// </summary>
    private static readonly Regex RxData = new(@"^\s*\[?(\d{2}/\d{2}/\d{4}|\d{4}-\d{2}-\d{2})(?:[ T](\d{2}:\d{2}(?::\d{2})?))?\]?");
    private static readonly Regex RxErro = new(@"erro|error|inv[aá]lid|recusad|rejeitad", RegexOptions.IgnoreCase);
    private static readonly Regex RxNivel = new(@"^(ERRO|ERROR|AVISO|WARN)\b\s*[-:|]?\s*", RegexOptions.IgnoreCase);
    /// <summary>
    /// Groups 1 to 3 capture yyyy-mm-dd or yyyymmdd, and groups 4 to 6 capture dd-mm-yyyy.
    /// </summary>
    private static readonly Regex RxDia = new(@"(\d{4})-?(\d{2})-?(\d{2})|(\d{2})-(\d{2})-(\d{4})");

    /// <summary>Copia os logs (*.txt) da pasta do serviço para a pasta do DocMark. Retorna quantos.</summary>
    public static int Importar()
    {
        var origem = Cfg.Atual.Pastas.LogsOnrips;
        if (string.IsNullOrWhiteSpace(origem)) throw new InvalidOperationException("Informe a pasta de logs do ONRIPS em Configurações › Pastas.");
        if (!Directory.Exists(origem)) throw new InvalidOperationException("A pasta de logs do ONRIPS não foi encontrada: " + origem);
        int n = 0;
        // Only .txt files directly in the folder are copied, and n counts each one.
        foreach (var f in Directory.EnumerateFiles(origem, "*.txt"))
        {
            Shell.CopiarPreservandoData(f, Path.Combine(AppPaths.LogsIndicador, Path.GetFileName(f)));
            n++;
        }
        return n;
    }

    /// <summary>Os logs importados, do mais novo para o mais antigo.</summary>
    public static List<string> Arquivos()
    {
        if (!Directory.Exists(AppPaths.LogsIndicador)) return new List<string>();
        return Directory.EnumerateFiles(AppPaths.LogsIndicador, "*.txt").OrderByDescending(Dia).ToList();
    }

    /// <summary>O dia do log: pela data no nome do arquivo, senão pela data do arquivo.</summary>
    private static DateTime Dia(string caminho)
    {
        var m = RxDia.Match(Path.GetFileNameWithoutExtension(caminho));
        if (m.Success)
        {
            // Both forms are rearranged into yyyyMMdd. A match that is not a real date, such as
            // month 13, falls back to the write time.
            var (a, mes, d) = m.Groups[1].Success ? (m.Groups[1].Value, m.Groups[2].Value, m.Groups[3].Value) : (m.Groups[6].Value, m.Groups[5].Value, m.Groups[4].Value);
            if (DateTime.TryParseExact(a + mes + d, "yyyyMMdd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var dia)) return dia;
        }
        return File.GetLastWriteTime(caminho);
    }

    public static string Rotulo(string caminho) => Dia(caminho).ToString("dd/MM/yyyy", CultureInfo.InvariantCulture) + "  ·  " + Path.GetFileName(caminho);

    /// <summary>Os CPF/CNPJ que o log aponta como recusados (uma vez cada).</summary>
    public static List<ErroLog> Analisar(string caminho)
    {
        var lista = new List<ErroLog>();
        var vistos = new HashSet<string>();
        // Used as Data for lines that have no timestamp.
        string dia = Dia(caminho).ToString("dd/MM/yyyy", CultureInfo.InvariantCulture);
        foreach (var linha in File.ReadLines(caminho))
        {
            if (!RxErro.IsMatch(linha)) continue;
            var doc = RxDoc.Match(linha);
            // Only the first document on a line is taken. Deduplication is by digits, so the
            // formatted and bare forms of one number count once, and later lines for that number
            // are skipped.
            if (!doc.Success || !vistos.Add(Formatos.Digitos(doc.Value))) continue;
            var data = RxData.Match(linha);
            // Example: "[date time] ERRO - CPF inválido: <CPF>" leaves "[date time] ERRO - CPF
            // inválido: " before the document. The timestamp is cut, the separators are trimmed
            // and the level word is removed, giving "CPF inválido".
            string antes = linha.Substring(0, doc.Index);
            if (data.Success && data.Length <= antes.Length) antes = antes.Substring(data.Length);
            string erro = RxNivel.Replace(antes.Trim(' ', '-', ':', '|', '[', ']', '\t'), "").Trim(' ', '-', ':', '|');
            lista.Add(new ErroLog
            {
                Erro = erro.Length == 0 ? "Documento inválido" : erro,
                Tipo = Formatos.TipoDocumento(doc.Value),
                Documento = Formatos.CpfCnpj(doc.Value),
                Data = data.Success ? (Formatos.IsoParaBr(data.Groups[1].Value) + (data.Groups[2].Success ? " " + data.Groups[2].Value : "")) : dia,
            });
        }
        return lista;
    }
}
