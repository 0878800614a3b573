using System.Globalization;

namespace ObreTro.Core;

/// <summary>Uma matrícula do histórico: seu .tiff e o PDF correspondente.</summary>
public sealed class RegistroHistorico
{
    public long Numero { get; set; }
    public string Mat8 => Formatos.Mat8(Numero);
    public DateTime Data { get; set; }
    public string Tiff { get; set; }
    public string Pdf => Path.Combine(AppPaths.PdfStore, Mat8 + ".pdf");
}

/// <summary>Histórico de matrículas: lê o histórico, localiza faltantes e sincroniza com uma pasta de destino.</summary>
public static class Historico
{
    /// <summary>Lista os .tiff do histórico cujo nome é numérico (o número é a matrícula).</summary>
    public static List<RegistroHistorico> Listar()
    {
        var lista = new List<RegistroHistorico>();
        if (!Directory.Exists(AppPaths.Historico)) return lista;
        // The "*.tif*" pattern matches both .tif and .tiff. Only names giving 1 to 12 digits and a
        // value above zero become entries, and 12 digits always fit in a long.
        foreach (var caminho in Directory.EnumerateFiles(AppPaths.Historico, "*.tif*"))
        {
            var digitos = Formatos.Digitos(Path.GetFileNameWithoutExtension(caminho));
            if (digitos.Length == 0 || digitos.Length > 12) continue;
            long n = long.Parse(digitos, CultureInfo.InvariantCulture);
            if (n <= 0) continue;
            lista.Add(new RegistroHistorico { Numero = n, Data = File.GetLastWriteTime(caminho), Tiff = caminho });
        }
        return lista;
    }

    /// <summary>Remove o .tiff e o PDF de uma matrícula.</summary>
    public static void Excluir(RegistroHistorico r)
    {
        if (File.Exists(r.Tiff)) File.Delete(r.Tiff);
        // The PDF path comes from Numero, not from the .tiff name.
        if (File.Exists(r.Pdf)) File.Delete(r.Pdf);
    }

    /// <summary>Números faltantes de 1 até o maior número presente.</summary>
    public static List<long> Faltantes(IEnumerable<long> numeros, out long maior)
    {
        var usados = new HashSet<long>(numeros);
        // Example: {1, 2, 5} gives maior 5 and [3, 4]. An empty input gives maior 0 and an empty
        // list.
        maior = usados.Count == 0 ? 0 : usados.Max();
        var faltam = new List<long>();
        if (maior > 5_000_000) return faltam; // número corrompido não pode disparar milhões de iterações
        for (long n = 1; n <= maior; n++)
            if (!usados.Contains(n)) faltam.Add(n);
        return faltam;
    }

    /// <summary>Espelha na pasta de destino cópia dos TIFFs do histórico (mantendo a data), apagando antes os .tif/.tiff que lá estavam.</summary>
    public static int Sincronizar(string destino)
    {
        if (string.IsNullOrWhiteSpace(destino)) throw new InvalidOperationException("Informe a pasta de sincronização em Configurações › Pastas.");
        Directory.CreateDirectory(destino);
        // Deletion failures are ignored. The old files are gone before copying starts, so a .tiff
        // whose copy fails is absent from the destination afterwards.
        foreach (var antigo in Directory.EnumerateFiles(destino, "*.tif*")) { try { File.Delete(antigo); } catch { } }
        int copiados = 0;
        foreach (var r in Listar())
        {
            try { Shell.CopiarPreservandoData(r.Tiff, Path.Combine(destino, Path.GetFileName(r.Tiff))); copiados++; }
            catch { }
        }
        // Counts only the copies that succeeded.
        return copiados;
    }
}
