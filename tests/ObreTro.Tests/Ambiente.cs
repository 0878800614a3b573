/*
 * Prepares the shared test environment and the helpers the tests drive it with. A module
 * initializer runs before any test code. It creates a temporary root named after the process id,
 * picks free loopback ports, and points HOME, XDG_DATA_HOME, TMPDIR and the activation and portal
 * URLs of the application at them. It then finds the repository root by walking up from the output
 * folder. The DocMark collection fixture starts the licence server once, and the selador server is
 * built and started on first request; every child process goes into one locked list that is
 * killed, with the temporary root deleted, at the end or at process exit. Dados gives each test an
 * empty data folder, Tela drives the headless Avalonia windows by pumping the dispatcher, and the
 * remaining helpers write sample PDFs and read back pixels or text.
 */
using System.Diagnostics;
using System.IO.Compression;
using System.Net;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.RegularExpressions;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Interactivity;
using Avalonia.LogicalTree;
using Avalonia.Threading;
using Avalonia.VisualTree;
using ObreTro.Core;
using Xunit;

[assembly: Avalonia.Headless.AvaloniaTestApplication(typeof(ObreTro.Tests.AppTeste))]
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ObreTro.Tests;

/// <summary>
/// Named by the AvaloniaTestApplication attribute above: the real App runs on the headless
/// platform, so windows can be created and shown without a display.
/// </summary>
public static class AppTeste
{
    public static AppBuilder BuildAvaloniaApp()
        => AppBuilder.Configure<ObreTro.App>().UseHeadless(new AvaloniaHeadlessPlatformOptions());
}

/// <summary>
/// Every test class marked [Collection("DocMark")] shares one Servidores instance, created before
/// the first of those tests and disposed after the last; together with the disabled
/// parallelization, no two tests touch the shared environment variables and statics at once.
/// </summary>
[CollectionDefinition("DocMark")]
public sealed class ColecaoDocMark : ICollectionFixture<Servidores> { }

/// <summary>Stand-ins started for the whole run (licence server now, selador on first use); killed at the end.</summary>
public sealed class Servidores : IDisposable
{
    /// <summary>
    /// Relies on Iniciar having already run, which the module initializer guarantees, because
    /// PortaLicenca and Repo are read here.
    /// </summary>
    public Servidores() => Ambiente.IniciarLicenca();
    public void Dispose() => Ambiente.Encerrar();
}

/// <summary>Environment of the run: temp root, env vars read by static fields, child processes.</summary>
public static class Ambiente
{
    /// <summary>
    /// Raiz includes the process id, so two test runs on one machine use different folders;
    /// HomeOriginal keeps the real HOME for child processes after HOME is redirected.
    /// </summary>
    public static string Raiz, HomeOriginal, Repo;
    public static int PortaLicenca, PortaPortal;
    /// <summary>
    /// Every read and write of this list takes a lock on it, since Encerrar can also run from the
    /// ProcessExit handler.
    /// </summary>
    static readonly List<Process> _processos = new();
    /// <summary>
    /// Null until the first IniciarSelador call, then the port of the running server, so later
    /// calls reuse that one process.
    /// </summary>
    static int? _portaSelador;

    /// <summary>
    /// A module initializer runs before any other code of this assembly, so the environment
    /// variables are in place before the application's static fields or App read them.
    /// </summary>
    [ModuleInitializer]
    internal static void Iniciar()
    {
        // Falls back to /root when HOME is not set.
        HomeOriginal = Environment.GetEnvironmentVariable("HOME") ?? "/root";
        Raiz = Path.Combine(Path.GetTempPath(), "docmark-testes-" + Environment.ProcessId);
        foreach (var d in new[] { "home", "xdg", "tmp", "portal" }) Directory.CreateDirectory(Path.Combine(Raiz, d));
        // Both ports are picked here, before the servers exist, because their URLs must be in the
        // environment from the start.
        PortaLicenca = PortaLivre();
        PortaPortal = PortaLivre();
        // read once by Licenca.UrlBase / Atualizador.PortalUrl (static readonly) and by App at start
        Environment.SetEnvironmentVariable("DOCMARK_ATIVACAO_URL", $"http://127.0.0.1:{PortaLicenca}/ativacao/public");
        Environment.SetEnvironmentVariable("DOCMARK_PORTAL_URL", $"http://127.0.0.1:{PortaPortal}");
        Environment.SetEnvironmentVariable("HOME", Path.Combine(Raiz, "home"));
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(Raiz, "xdg"));
        Environment.SetEnvironmentVariable("TMPDIR", Path.Combine(Raiz, "tmp"));
        // Walks up parent folders from the test output until one contains stubs/licenca.py, and
        // throws if the file system root is passed without a match.
        var d0 = new DirectoryInfo(AppContext.BaseDirectory);
        while (d0 != null && !File.Exists(Path.Combine(d0.FullName, "stubs", "licenca.py"))) d0 = d0.Parent;
        Repo = d0?.FullName ?? throw new InvalidOperationException("repo not found");
        // Encerrar can run twice, here and from Servidores.Dispose, with no harm: stopped
        // processes leave the list and the folder deletion ignores errors.
        AppDomain.CurrentDomain.ProcessExit += (_, _) => Encerrar();
    }

    public static int PortaLivre()
    {
        // Binding to port 0 lets the operating system choose a free port, which is read back and
        // released so the server process can bind it.
        var l = new TcpListener(IPAddress.Loopback, 0);
        l.Start();
        int p = ((IPEndPoint)l.LocalEndpoint).Port;
        l.Stop();
        return p;
    }

    /// <summary>
    /// Both output streams are redirected. Callers must read them: Rodar reads to the end, and
    /// Servidor starts asynchronous reads.
    /// </summary>
    static ProcessStartInfo Psi(string exe, IEnumerable<string> args)
    {
        var psi = new ProcessStartInfo(exe) { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true };
        foreach (var a in args) psi.ArgumentList.Add(a);
        psi.Environment["HOME"] = HomeOriginal;          // pyenv shims and NuGet look under the real HOME
        // Removes every inherited variable whose name starts with MSBuild, ignoring case, so a
        // child dotnet build does not take the test host's MSBuild settings. ToList copies the
        // keys first because removing while enumerating Keys would break the enumeration.
        foreach (var k in psi.Environment.Keys.Where(k => k.StartsWith("MSBuild", StringComparison.OrdinalIgnoreCase)).ToList())
            psi.Environment.Remove(k);
        return psi;
    }

    /// <summary>Runs a command to the end (bounded) and returns exit code and stdout+stderr.</summary>
    public static (int Codigo, string Saida) Rodar(string exe, params string[] args)
    {
        using var p = Process.Start(Psi(exe, args))!;
        // Stderr is read asynchronously while stdout is read to the end, so a child filling either
        // pipe cannot block while the other is being read.
        var err = p.StandardError.ReadToEndAsync();
        var outp = p.StandardOutput.ReadToEnd();
        // Once stdout closes, waits up to 180 s for the exit; on timeout kills the whole process
        // tree and throws.
        if (!p.WaitForExit(180_000)) { p.Kill(true); throw new TimeoutException(exe); }
        // The combined text is all of stdout followed by all of stderr, not interleaved in time.
        return (p.ExitCode, outp + err.Result);
    }

    /// <summary>Starts a server on 127.0.0.1:porta and waits (bounded) until it accepts connections.</summary>
    public static Process Servidor(int porta, string exe, params string[] args)
    {
        var p = Process.Start(Psi(exe, args))!;
        p.BeginOutputReadLine();                          // read and dropped: request logs
        p.BeginErrorReadLine();
        // Registered before the wait, so a server that never starts listening is still killed by
        // Encerrar.
        lock (_processos) _processos.Add(p);
        var sw = Stopwatch.StartNew();
        // Polls for a connection every 100 ms for up to 60 s, and fails at once with the exit code
        // if the process has already ended.
        while (sw.Elapsed < TimeSpan.FromSeconds(60))
        {
            if (p.HasExited) throw new InvalidOperationException(exe + " ended with " + p.ExitCode);
            // A connection that succeeds is closed immediately by the using; it only proves that
            // the port is listening.
            try { using var c = new TcpClient(); c.Connect(IPAddress.Loopback, porta); return p; }
            catch (SocketException) { Thread.Sleep(100); }
        }
        Parar(p);
        throw new TimeoutException(exe + " did not listen on " + porta);
    }

    public static void Parar(Process p)
    {
        // Kills the process tree and waits up to 10 s. Errors, such as the process having exited
        // meanwhile, are swallowed so that the removal and the Dispose still happen.
        try { if (!p.HasExited) { p.Kill(true); p.WaitForExit(10_000); } } catch { }
        lock (_processos) _processos.Remove(p);
        p.Dispose();
    }

    public static void IniciarLicenca()
        => Servidor(PortaLicenca, "python3", Path.Combine(Repo, "stubs", "licenca.py"), PortaLicenca.ToString());

    /// <summary>
    /// The selador is launched with these credentials on its command line, so the password differs
    /// from the server's own default.
    /// </summary>
    public const string UsuarioSelador = "escrevente", SenhaSelador = "selador-teste";

    /// <summary>The selador stand-in, built once (into the test output, stubs/ untouched) and started on first use.</summary>
    public static int IniciarSelador()
    {
        if (_portaSelador is int p) return p;
        var saida = Path.Combine(AppContext.BaseDirectory, "selador");
        var dll = Path.Combine(saida, "bin", "Selador", "debug", "Selador.dll");
        var fonte = Path.Combine(Repo, "stubs", "Selador");
        // Rebuilds when the dll is missing or when any file directly in stubs/Selador is newer
        // than it; EnumerateFiles is not recursive, so only the top-level files of that folder are
        // compared. The artifacts path keeps the build output out of the source folder.
        if (!File.Exists(dll) || Directory.EnumerateFiles(fonte).Any(f => File.GetLastWriteTimeUtc(f) > File.GetLastWriteTimeUtc(dll)))
        {
            var (c, s) = Rodar("dotnet", "build", fonte, "--artifacts-path", saida, "-nologo", "-v", "q");
            // A failed build fails the calling test, with the build output as the message.
            Assert.True(c == 0, s);
        }
        int porta = PortaLivre();
        Servidor(porta, "dotnet", dll, "--porta", porta.ToString(), "--usuario", UsuarioSelador, "--senha", SenhaSelador);
        _portaSelador = porta;
        return porta;
    }

    /// <summary>
    /// Points the current configuration at the local selador. Passing another password makes the
    /// server's /auth answer 401, because the server accepts only SenhaSelador.
    /// </summary>
    public static void ConfigurarSelador(string senha = SenhaSelador)
    {
        var s = Cfg.Atual.Selador;
        s.UrlBase = "http://127.0.0.1";
        s.Porta = IniciarSelador().ToString();
        s.Usuario = UsuarioSelador;
        Cfg.SenhaSelador = senha;
    }

    public static void Encerrar()
    {
        List<Process> l;
        lock (_processos) l = _processos.ToList();
        foreach (var p in l) Parar(p);
        // Deletion errors are ignored.
        try { Directory.Delete(Raiz, true); } catch { }
    }

    // ---------------------------------------------------------------- data

    /// <summary>A PDF made with the project's own writer: text on each page and an RGB image on the first.</summary>
    public static string Pdf(string pasta, string nome, int paginas = 1)
    {
        // The image is 40 by 20 pixels with three bytes per pixel.
        var doc = new PdfDoc();
        var rgb = new byte[40 * 20 * 3];
        // Only the first byte of each pixel is set, so every pixel has red 200 with green and blue
        // 0; that luma is 59 800 per thousand, below the cut in Escuros, so the image counts as
        // dark.
        for (int i = 0; i < rgb.Length; i += 3) rgb[i] = 200;
        int img = doc.ImagemRgb(rgb, null, 40, 20);
        for (int i = 0; i < paginas; i++)
        {
            var p = new PdfPagina(210, 297);
            p.Texto(25, 60, "MATRÍCULA " + nome + " — folha " + (i + 1), true, 16);
            p.Texto(25, 80, "Imóvel urbano situado na Rua das Flores, nº 10.", false, 12);
            if (i == 0) p.Imagem(img, 25, 100, 60, 30);
            doc.AdicionarPagina(p);
        }
        Directory.CreateDirectory(pasta);
        var c = Path.Combine(pasta, nome);
        doc.Salvar(c);
        return c;
    }

    /// <summary>Dark pixels (luma &lt; 128) of the page in a rectangle given in mm.</summary>
    public static int Escuros(SkiaSharp.SKBitmap b, int dpi, double xMm, double yMm, double wMm, double hMm)
    {
        // k converts mm to pixels: at 100 dpi it is about 3.94, so a 10 mm square covers roughly
        // 39 by 39 pixels. The far edges are clamped to the bitmap size.
        double k = dpi / 25.4;
        int n = 0;
        for (int y = (int)(yMm * k); y < Math.Min(b.Height, (int)((yMm + hMm) * k)); y++)
            for (int x = (int)(xMm * k); x < Math.Min(b.Width, (int)((xMm + wMm) * k)); x++)
            {
                var c = b.GetPixel(x, y);
                // Luma uses integer weights 299, 587 and 114, which sum to 1000, so the threshold
                // is 128 scaled by 1000. For example, white gives 255 000 and is not counted,
                // while pure red gives 76 245 and is.
                if (c.Red * 299 + c.Green * 587 + c.Blue * 114 < 128_000) n++;
            }
        return n;
    }

    public static int EscurosNaPagina(string pdf, int pagina, double xMm, double yMm, double wMm, double hMm)
    {
        using var doc = new PdfAberto(pdf);
        // Renders at 100 dpi, the same value passed on to Escuros for the mm-to-pixel conversion.
        using var b = doc.Renderizar(pagina, 100);
        return Escuros(b, 100, xMm, yMm, wMm, hMm);
    }

    /// <summary>The text shown by a PDF made with PdfDoc: Flate streams inflated, string literals unescaped (WinAnsi = Latin-1 here).</summary>
    public static string TextoPdf(string pdf)
    {
        var bytes = File.ReadAllBytes(pdf);
        // Latin-1 maps each byte to exactly one char, so regex match positions in the string are
        // also byte offsets into the file.
        var s = Encoding.Latin1.GetString(bytes);
        var sb = new StringBuilder();
        // Finds only stream headers written exactly in this form, as PdfDoc writes them; the
        // captured length sets how many bytes follow the header.
        foreach (Match m in Regex.Matches(s, @"/FlateDecode /Length (\d+) >>\nstream\n"))
        {
            int ini = m.Index + m.Length, len = int.Parse(m.Groups[1].Value);
            try
            {
                // ZLibStream expects the zlib header of Flate streams; a stream that fails to
                // inflate throws InvalidDataException and is skipped.
                using var z = new ZLibStream(new MemoryStream(bytes, ini, len), CompressionMode.Decompress);
                using var ms = new MemoryStream();
                z.CopyTo(ms);
                var conteudo = Encoding.Latin1.GetString(ms.ToArray());
                // Takes the literal before each Tj, stopping at the first closing parenthesis not
                // preceded by a backslash, and emits one line per Tj. Octal escapes become the
                // char of that code, so \351 = 233 = é, and any other escaped char stands for
                // itself, so \( becomes (.
                foreach (Match t in Regex.Matches(conteudo, @"\((.*?)(?<!\\)\) Tj"))
                    sb.Append(Regex.Replace(t.Groups[1].Value, @"\\([0-7]{3}|.)",
                        e => e.Groups[1].Value.Length == 3 ? ((char)Convert.ToInt32(e.Groups[1].Value, 8)).ToString() : e.Groups[1].Value)).Append('\n');
            }
            catch (InvalidDataException) { }
        }
        return sb.ToString();
    }
}

/// <summary>A fresh, empty data folder for one test (AppPaths.Base), removed at the end.</summary>
public sealed class Dados : IDisposable
{
    /// <summary>
    /// Pasta is a uniquely named folder under the run's root; Entrada is created inside it, so it
    /// exists from the start.
    /// </summary>
    public readonly string Pasta, Entrada;

    public Dados()
    {
        // The folder name uses the first 8 hex digits of a new Guid.
        Pasta = Path.Combine(Ambiente.Raiz, "dados-" + Guid.NewGuid().ToString("N")[..8]);
        Entrada = Path.Combine(Pasta, "entrada");
        Directory.CreateDirectory(Entrada);
        // The base folder is set before Cfg.Carregar runs and the window list is cleared, so each
        // test starts from an empty data folder and no recorded windows.
        AppPaths.BaseDefinida = Pasta;
        Cfg.Carregar();
        Tela.Limpar();
    }

    public string ErrosLog => Path.Combine(AppPaths.Base, "erros.log");
    public string LicencaJson => Path.Combine(AppPaths.Base, "licenca.json");

    public void Dispose()
    {
        // Windows are closed before their data folder is removed; deletion errors are ignored.
        Tela.FecharTodas();
        try { Directory.Delete(Pasta, true); } catch { }
    }
}

/// <summary>Helpers for the headless UI: windows opened, texts shown, buttons, pumping the dispatcher.</summary>
public static class Tela
{
    /// <summary>
    /// Filled by the WindowOpened class handler registered in Limpar, in order of opening; it
    /// includes the main window.
    /// </summary>
    public static readonly List<Window> Abertas = new();
    static bool _registrado;

    public static void Limpar()
    {
        // The handler is registered once per process, and only once an Avalonia application
        // exists; until then, calls only clear the list.
        if (!_registrado && Application.Current != null)
        {
            Window.WindowOpenedEvent.AddClassHandler(typeof(Window), (s, _) => Abertas.Add((Window)s!));
            _registrado = true;
        }
        Abertas.Clear();
    }

    public static void FecharTodas()
    {
        // Does nothing without an application or off the UI thread. Closes a copy of the list,
        // ignoring errors, and then runs the pending dispatcher jobs so that the closing work
        // completes before the list is cleared.
        if (Application.Current == null || !Dispatcher.UIThread.CheckAccess()) return;
        foreach (var w in Abertas.ToList()) try { w.Close(); } catch { }
        Dispatcher.UIThread.RunJobs();
        Abertas.Clear();
    }

    /// <summary>Windows opened during the test other than the main window.</summary>
    public static List<Window> Dialogos => Abertas.Where(w => w is not MainWindow).ToList();

    /// <summary>
    /// Runs the queued dispatcher jobs before each check, so work posted by the last action is done
    /// before the condition is tested. Retries every 15 ms and throws a TimeoutException naming
    /// oQue after ms, 20 s by default.
    /// </summary>
    public static void Esperar(Func<bool> condicao, string oQue, int ms = 20_000)
    {
        var sw = Stopwatch.StartNew();
        while (true)
        {
            Dispatcher.UIThread.RunJobs();
            if (condicao()) return;
            if (sw.ElapsedMilliseconds > ms) throw new TimeoutException("waited for: " + oQue);
            Thread.Sleep(15);
        }
    }

    /// <summary>
    /// Pumps the dispatcher for a fixed time whatever happens, for work that has no condition to
    /// wait on.
    /// </summary>
    public static void Bombear(int ms = 300)
    {
        var sw = Stopwatch.StartNew();
        while (sw.ElapsedMilliseconds < ms) { Dispatcher.UIThread.RunJobs(); Thread.Sleep(10); }
    }

    /// <summary>
    /// Merges the logical and visual descendants with duplicates removed, so controls inside
    /// templates, which only the visual tree holds, are found too. The root itself is not included.
    /// </summary>
    static IEnumerable<object> Tudo(Control raiz)
        => raiz.GetLogicalDescendants().Cast<object>().Concat(raiz.GetVisualDescendants()).Distinct();

    public static IEnumerable<T> Achar<T>(Control raiz) => Tudo(raiz).OfType<T>();

    public static string Textos(Control raiz)
        => string.Join("\n", Achar<TextBlock>(raiz).Select(t => t.Text).Where(t => !string.IsNullOrEmpty(t)));

    /// <summary>
    /// Matches a button whose Content is the string itself, or a control holding a TextBlock with
    /// that text; First throws when none matches.
    /// </summary>
    public static Button Botao(Control raiz, string texto)
        => Achar<Button>(raiz).First(b => b.Content as string == texto
            || (b.Content is Control c && Achar<TextBlock>(c).Any(t => t.Text == texto)));

    public static void Clicar(Button b) => b.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));

    /// <summary>
    /// Finds a TextBox by its Watermark text.
    /// </summary>
    public static TextBox Caixa(Control raiz, string dica) => Achar<TextBox>(raiz).First(t => t.Watermark as string == dica);

    /// <summary>The value shown in an Ui.Estatistica card with the given label.</summary>
    public static string Estatistica(Control raiz, string rotulo)
    {
        var t = Achar<TextBlock>(raiz).First(x => x.Text == rotulo);
        // Assumes the label's parent is a StackPanel whose second child is the value TextBlock;
        // any other layout throws a cast or index exception.
        return ((TextBlock)((StackPanel)t.Parent!).Children[1]).Text;
    }

    public static MainWindow Principal(string pagina = "inicio", object parametro = null)
    {
        // Shows the window, waits until a page implementing IPagina is in its tree, then navigates
        // only when another page is asked for, and pumps 200 ms so that page can load.
        var w = new MainWindow();
        w.Show();
        Esperar(() => Achar<Views.IPagina>(w).Any(), "first page");
        if (pagina != "inicio") w.Navegar(pagina, parametro);
        Bombear(200);
        return w;
    }

    /// <summary>
    /// Single throws unless exactly one page of type T is found.
    /// </summary>
    public static T Pagina<T>(Window w) where T : class => Achar<Views.IPagina>(w).OfType<T>().Single();
}
