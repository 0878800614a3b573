using System.Diagnostics;
using System.Security.Cryptography;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;

namespace ObreTro.Core;

/// <summary>Leitura e gravação dos arquivos JSON do programa.</summary>
public static class Json
{
    public static readonly JsonSerializerOptions Opt = new()
    {
        WriteIndented = true,
        PropertyNameCaseInsensitive = true,
        Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
    };

    /// <summary>O conteúdo do arquivo; um T novo quando o arquivo não existe.</summary>
    public static T Ler<T>(string caminho) where T : new()
    {
        if (!File.Exists(caminho)) return new T();
        return JsonSerializer.Deserialize<T>(File.ReadAllText(caminho, Encoding.UTF8), Opt) ?? new T();
    }

    /// <summary>Grava num .tmp e depois move: o arquivo nunca fica pela metade.</summary>
    public static void Gravar<T>(string caminho, T valor)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(caminho)!);
        var tmp = caminho + ".tmp";
        File.WriteAllText(tmp, JsonSerializer.Serialize(valor, Opt));
        File.Move(tmp, caminho, true);
    }
}

/// <summary>Protege um segredo (a senha do selador) com uma chave desta estação: copiado para outro
/// computador, não abre.</summary>
public static class Dpapi
{
    private static byte[] Chave()
    {
        string id = "";
        foreach (var f in new[] { "/etc/machine-id", "/var/lib/dbus/machine-id" })
            try { if (File.Exists(f)) { id = File.ReadAllText(f).Trim(); break; } } catch { }
        return SHA256.HashData(Encoding.UTF8.GetBytes("docmark-dpapi:" + id + ":" + Environment.MachineName + ":" + Environment.UserName));
    }

    public static string Proteger(string texto)
    {
        if (string.IsNullOrEmpty(texto)) return "";
        var claro = Encoding.UTF8.GetBytes(texto);
        var nonce = RandomNumberGenerator.GetBytes(12);
        var cifrado = new byte[claro.Length];
        var tag = new byte[16];
        using (var aes = new AesGcm(Chave(), 16)) aes.Encrypt(nonce, claro, cifrado, tag);
        return Convert.ToBase64String(nonce.Concat(tag).Concat(cifrado).ToArray());
    }

    /// <summary>O texto original; "" quando vazio ou protegido em outra estação.</summary>
    public static string Desproteger(string protegido)
    {
        if (string.IsNullOrEmpty(protegido)) return "";
        try
        {
            var b = Convert.FromBase64String(protegido);
            var claro = new byte[b.Length - 28];
            using (var aes = new AesGcm(Chave(), 16)) aes.Decrypt(b[..12], b[28..], b[12..28], claro);
            return Encoding.UTF8.GetString(claro);
        }
        catch { return ""; }
    }
}

/// <summary>Entrega arquivos e pastas ao sistema (abrir, mostrar) e copia preservando a data.</summary>
public static class Shell
{
    private static void Iniciar(string programa, params string[] args)
    {
        try
        {
            var psi = new ProcessStartInfo(programa) { UseShellExecute = false };
            foreach (var a in args) psi.ArgumentList.Add(a);
            Process.Start(psi)?.Dispose();
        }
        catch (Exception ex) { App.Registrar(ex); }
    }

    /// <summary>Abre o arquivo ou a pasta no programa padrão. Nunca lança.</summary>
    public static void Abrir(string caminho)
    {
        if (string.IsNullOrWhiteSpace(caminho)) return;
        if (OperatingSystem.IsWindows())
        {
            try { Process.Start(new ProcessStartInfo(caminho) { UseShellExecute = true })?.Dispose(); }
            catch (Exception ex) { App.Registrar(ex); }
        }
        else Iniciar(SistemaAtual.Mac ? "open" : "xdg-open", caminho);
    }

    /// <summary>Mostra o arquivo na sua pasta (ou abre a pasta). Nunca lança.</summary>
    public static void MostrarNaPasta(string caminho)
    {
        if (string.IsNullOrWhiteSpace(caminho)) return;
        if (SistemaAtual.Mac && File.Exists(caminho)) Iniciar("open", "-R", caminho);
        else if (OperatingSystem.IsWindows() && File.Exists(caminho)) Iniciar("explorer.exe", "/select,", caminho);
        else Abrir(Directory.Exists(caminho) ? caminho : Path.GetDirectoryName(caminho) ?? caminho);
    }

    public static void CopiarPreservandoData(string origem, string destino)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(destino)!);
        File.Copy(origem, destino, true);
        File.SetLastWriteTime(destino, File.GetLastWriteTime(origem));
    }
}

/// <summary>O sistema em que o programa roda.</summary>
public static class SistemaAtual
{
    public static bool Mac => OperatingSystem.IsMacOS();
    public static string Nome => OperatingSystem.IsWindows() ? "Windows" : Mac ? "macOS" : "Linux";

    /// <summary>Onde o local.json fica: uma pasta que o usuário pode gravar.</summary>
    public static string PastaBase() => OperatingSystem.IsWindows()
        ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "EvvoTro", "DocMark")
        : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.Create), "EvvoTro", "DocMark");
}

/// <summary>Trabalho de PDF e imagem fora da thread da interface, um de cada vez (o PDFium não é
/// reentrante: a prévia e o lote não renderizam ao mesmo tempo).</summary>
public static class Sta
{
    private static readonly SemaphoreSlim Fila = new(1, 1);

    public static async Task<T> Run<T>(Func<T> trabalho)
    {
        await Fila.WaitAsync().ConfigureAwait(false);
        try { return await Task.Run(trabalho).ConfigureAwait(false); }
        finally { Fila.Release(); }
    }
}
