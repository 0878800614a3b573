using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.RegularExpressions;

namespace ObreTro.Core;

/// <summary>
/// Verifica publicação nova (em background) e instala sem abrir terminal: descompacta em pasta
/// temporária e um script faz a substituição depois que o app fecha.
/// </summary>
public static class Atualizador
{
    // DOCMARK_PORTAL_URL aponta o portal para outro endereço (ex.: o portal local de stubs/).
    /// <summary>Portal de publicações (índice de versões + instaladores).</summary>
    public static readonly string PortalUrl = Environment.GetEnvironmentVariable("DOCMARK_PORTAL_URL") ?? "https://portal.example/download/docmark";

    /// <summary>
    /// Anything that is not Mac, Windows included, uses the Linux subfolder.
    /// </summary>
    public static string Subpasta => SistemaAtual.Mac ? "/mac" : "/linux";
    private static string Arquitetura =>
        RuntimeInformation.OSArchitecture == Architecture.Arm64 ? "arm64" : "x64";

    /// <summary>Nome do pacote de auto-update para a versão indicada (padrão da publicação).</summary>
    public static string NomeInstalador(Version v) => SistemaAtual.Mac
        ? $"ObreTro-mac-{Arquitetura}-{Texto(v)}.tar.gz"
        : $"ObreTro-linux-{Arquitetura}-{Texto(v)}.tar.gz";

    private static string PastaInstalada()
    {
        // The trailing '/' is trimmed so GetDirectoryName climbs folders.
        // /Applications/ObreTro.app/Contents/MacOS/ goes to .../MacOS, then Contents, then
        // ObreTro.app.
        var baseDir = AppContext.BaseDirectory.TrimEnd('/');
        if (SistemaAtual.Mac)
        {
            // .../ObreTro.app/Contents/MacOS/
            var macos = Path.GetDirectoryName(Path.GetDirectoryName(baseDir));
            if (macos is not null && macos.EndsWith(".app", StringComparison.OrdinalIgnoreCase))
                return macos;
        }
        return baseDir;
    }

    /// <summary>
    /// Wraps the string in single quotes for sh, and each embedded quote becomes '\''. So a'b turns
    /// into 'a'\''b'.
    /// </summary>
    private static string Q(string s)
        => "'" + s.Replace("'", "'\\''") + "'";

    /// <summary>
    /// Dispara o script que aguarda o app fechar, substitui a pasta de instalação e reabre.
    /// </summary>
    public static void Instalar(string pacote)
    {
        var instalada = PastaInstalada();
        // Ticks give a new staging folder for each install.
        var stage = Path.Combine(AppPaths.Temp, "atualizacao-" + DateTime.Now.Ticks);
        var log = LogInstalacao;
        var s = new System.Text.StringBuilder();
        s.Append("#!/bin/sh\n");
        // All script output, including errors, is appended to the install log, since the script
        // runs detached with no terminal.
        s.Append("exec >> ").Append(Q(log)).Append(" 2>&1\n");
        s.Append("echo \"== Atualização EvvoTro DocMark $(date)\"\n");
        s.Append("PID=").Append(Environment.ProcessId).Append('\n');
        // Waits up to 60 × 0.5 s = 30 s for this process to exit, then forces it with kill -9.
        s.Append("i=0; while kill -0 $PID 2>/dev/null && [ $i -lt 60 ]; do sleep 0.5; i=$((i+1)); done\n");
        s.Append("kill -9 $PID 2>/dev/null\n");
        s.Append("mkdir -p ").Append(Q(stage)).Append(" && tar -xzf ").Append(Q(pacote))
         .Append(" -C ").Append(Q(stage)).Append(" || exit 1\n");
        if (SistemaAtual.Mac)
        {
            s.Append("NOVO=$(find ").Append(Q(stage)).Append(" -maxdepth 1 -name '*.app' | head -n 1)\n");
            s.Append("[ -n \"$NOVO\" ] || exit 1\n");
            s.Append("rm -rf ").Append(Q(instalada + ".old")).Append('\n');
            // Rename with rollback. If moving the new app in fails, the old folder is moved back
            // and the script stops.
            s.Append("mv ").Append(Q(instalada)).Append(' ').Append(Q(instalada + ".old"))
             .Append(" && mv \"$NOVO\" ").Append(Q(instalada)).Append(" || { mv ").Append(Q(instalada + ".old"))
             .Append(' ').Append(Q(instalada)).Append("; exit 1; }\n");
            s.Append("chmod +x ").Append(Q(instalada + "/Contents/MacOS/ObreTro")).Append('\n');
            s.Append("xattr -dr com.apple.quarantine ").Append(Q(instalada)).Append(" 2>/dev/null\n");
            // Ad-hoc signing after the swap. Its output is discarded.
            s.Append("codesign --force --deep --sign - ").Append(Q(instalada)).Append(" >/dev/null 2>&1\n");
            s.Append("rm -rf ").Append(Q(instalada + ".old")).Append(' ').Append(Q(stage)).Append('\n');
            s.Append("open ").Append(Q(instalada)).Append('\n');
        }
        else
        {
            s.Append("NOVO=").Append(Q(stage + "/ObreTro")).Append('\n');
            s.Append("[ -d \"$NOVO\" ] || exit 1\n");
            s.Append("rm -rf ").Append(Q(instalada + ".old")).Append('\n');
            s.Append("mv ").Append(Q(instalada)).Append(' ').Append(Q(instalada + ".old"))
             .Append(" && mv \"$NOVO\" ").Append(Q(instalada)).Append(" || { mv ").Append(Q(instalada + ".old"))
             .Append(' ').Append(Q(instalada)).Append("; exit 1; }\n");
            s.Append("chmod +x ").Append(Q(instalada + "/ObreTro")).Append('\n');
            s.Append("rm -rf ").Append(Q(instalada + ".old")).Append(' ').Append(Q(stage)).Append('\n');
            s.Append("nohup ").Append(Q(instalada + "/ObreTro")).Append(" >/dev/null 2>&1 &\n");
        }
        s.Append("echo \"== Concluída\"\n");

        Directory.CreateDirectory(AppPaths.Temp);
        var sh = Path.Combine(AppPaths.Temp, "atualizar-docmark.sh");
        File.WriteAllText(sh, s.ToString());
        // SetUnixFileMode can fail on some systems; it is ignored. The script is run through
        // /bin/sh, so the execute bit isn't needed.
        try { File.SetUnixFileMode(sh, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute); } catch { }

        // nohup para sobreviver ao fechamento do app e não ser morto com ele.
        Process.Start(new ProcessStartInfo("/bin/sh")
        {
            UseShellExecute = false,
            ArgumentList = { "-c", "nohup " + Q(sh) + " >/dev/null 2>&1 &" },
        });
    }

    /// <summary>Base dos artefatos da versão no portal (versao.txt, pacotes e SHA256SUMS).</summary>
    public static string BaseUrl => PortalUrl + Subpasta;
    public static string UrlVersao => $"{BaseUrl}/versao.txt";
    public static string UrlInstalador(Version v) => $"{BaseUrl}/{NomeInstalador(v)}";
    public static string UrlSha256 => $"{BaseUrl}/SHA256SUMS";

    /// <summary>Log do instalador/atualizador.</summary>
    public static string LogInstalacao => Path.Combine(AppPaths.Temp, "ObreTro-instalacao.log");

    /// <summary>Hash SHA256 publicado no portal para o pacote indicado.</summary>
    private static async Task<string> HashPublicadoAsync(HttpClient http, string arquivo, CancellationToken ct)
    {
        // The ticks query string makes each request distinct, so a cached SHA256SUMS isn't served.
        var txt = await http.GetStringAsync(UrlSha256 + "?t=" + DateTime.UtcNow.Ticks, ct).ConfigureAwait(false)
                  ?? "";
        foreach (var linha in txt.Split('\n'))
        {
            // Accepts "hash  name" and "hash *name" lines. The name is matched case-insensitively
            // and the hash is lowercased for comparison.
            var m = Regex.Match(linha, @"^\s*([0-9a-fA-F]{64})\s+\*?(.+?)\s*$");
            if (m.Success && string.Equals(m.Groups[2].Value, arquivo, StringComparison.OrdinalIgnoreCase))
                return m.Groups[1].Value.ToLowerInvariant();
        }
        throw new InvalidOperationException($"O instalador {arquivo} não consta no SHA256SUMS do portal.");
    }

    /// <summary>Versão desta execução (Assembly do app).</summary>
    public static Version Atual
    {
        get
        {
            var v = Assembly.GetExecutingAssembly().GetName().Version ?? new Version(0, 0, 0);
            // Build is -1 when missing, so it becomes 0. Revision is dropped so the comparison
            // with the remote version uses three parts.
            return new Version(v.Major, v.Minor, Math.Max(0, v.Build));
        }
    }

    public static string Texto(Version? v) => v is null ? "?" : $"{v.Major}.{v.Minor}.{Math.Max(0, v.Build)}";

    /// <summary>Consulta a versão publicada no portal (versao.txt com major.minor.patch).</summary>
    public static async Task<Version> VersaoRemotaAsync(CancellationToken ct = default)
    {
        using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(15) };
        http.DefaultRequestHeaders.UserAgent.ParseAdd("ObreTro/" + Texto(Atual));

        var txt = await http.GetStringAsync(UrlVersao + "?t=" + DateTime.UtcNow.Ticks, ct).ConfigureAwait(false);
        var m = Regex.Match(txt ?? "", @"\d+(\.\d+){1,3}");
        if (!m.Success || !Version.TryParse(m.Value, out var v))
            throw new InvalidOperationException("versao.txt inválido.");
        return new Version(v.Major, v.Minor, Math.Max(0, v.Build));
    }

    /// <summary>
    /// Only a strictly newer version counts. An equal or older one returns false.
    /// </summary>
    public static bool EhMaisNova(Version remota) => remota is not null && remota > Atual;

    /// <summary>
    /// Baixa o instalador da versão informada para a pasta temporária, reportando 0..1 em
    /// <paramref name="progresso"/> (quando o servidor informa o tamanho). Valida o SHA256 contra a
    /// lista pública SHA256SUMS ANTES de liberar ao instalador: se não conferir, o pacote é
    /// descartado e nenhum binário adulterado é instalado. Retorna o caminho do arquivo.
    /// </summary>
    public static async Task<string> BaixarAsync(Version v, IProgress<double>? progresso,
        CancellationToken ct)
    {
        Directory.CreateDirectory(AppPaths.Temp);
        var destino = Path.Combine(AppPaths.Temp, NomeInstalador(v));

        using var http = new HttpClient { Timeout = TimeSpan.FromMinutes(15) };
        // The hash is fetched first, so a package missing from SHA256SUMS fails before any
        // download starts.
        var esperado = await HashPublicadoAsync(http, NomeInstalador(v), ct).ConfigureAwait(false);

        using var resp = await http.GetAsync(UrlInstalador(v), HttpCompletionOption.ResponseHeadersRead, ct)
                                   .ConfigureAwait(false);
        if (!resp.IsSuccessStatusCode)
            throw new InvalidOperationException($"Instalador não encontrado no portal (HTTP {(int)resp.StatusCode}).");
        // Without Content-Length, total is -1 and no progress is reported.
        var total = resp.Content.Headers.ContentLength ?? -1;

        var tmp = destino + ".part";
        using (var src = await resp.Content.ReadAsStreamAsync(ct).ConfigureAwait(false))
        using (var fs = File.Create(tmp))
        {
            var buf = new byte[80 * 1024];
            long lido = 0;
            int n;
            while ((n = await src.ReadAsync(buf, 0, buf.Length, ct).ConfigureAwait(false)) > 0)
            {
                await fs.WriteAsync(buf, 0, n, ct).ConfigureAwait(false);
                lido += n;
                if (total > 0) progresso?.Report((double)lido / total);
            }
        }

        // Anything under 100 KiB is rejected before hashing.
        if (new FileInfo(tmp).Length < 100 * 1024)
            throw new InvalidOperationException("O download do instalador veio incompleto.");

        // Integridade: o pacote precisa bater com o hash publicado ANTES de ser usado.
        using (var sha = SHA256.Create())
        using (var fs = File.OpenRead(tmp))
        {
            var hash = Convert.ToHexString(sha.ComputeHash(fs)).ToLowerInvariant();
            if (hash != esperado)
            {
                try { File.Delete(tmp); } catch { }
                throw new InvalidOperationException(
                    "O instalador baixado não confere com o SHA256SUMS publicado (download corrompido ou alterado). "
                    + "A atualização foi cancelada por segurança.");
            }
        }

        // Only renamed after the hash matches, so destino never holds an unverified file. An
        // earlier download with the same name is replaced.
        File.Move(tmp, destino, overwrite: true);
        return destino;
    }
}
