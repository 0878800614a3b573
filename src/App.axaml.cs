using System;
using System.Globalization;
using System.IO;
using System.Threading;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Markup.Xaml;
using Avalonia.Styling;
using Avalonia.Themes.Fluent;
using ObreTro.Core;
using ObreTro.Controls;
using static ObreTro.Core.AppPaths;

namespace ObreTro;

public class App : Application
{
    public override void Initialize()
    {
        AvaloniaXamlLoader.Load(this);
        Tema.Registrar(this);
    }

    public override void OnFrameworkInitializationCompleted()
    {
        // o .NET nasce com a cultura da máquina. em máquina em inglês o DatePicker
        // traduz os nomes dos meses para inglês e o mês nasce na coluna errada.
        var br = new CultureInfo("pt-BR");
        // DefaultThreadCurrent* only reaches threads created later, so the UI thread that is
        // already running has to be set by hand as well.
        CultureInfo.DefaultThreadCurrentCulture   = br;
        CultureInfo.DefaultThreadCurrentUICulture = br;
        Thread.CurrentThread.CurrentCulture       = br;
        Thread.CurrentThread.CurrentUICulture     = br;

        // Set before Cfg.Carregar, because Base reads BaseDefinida and only falls back to the
        // CommonApplicationData folder while it is null.
        AppPaths.BaseDefinida = SistemaAtual.PastaBase();
        try
        {
            // A failure here leaves the configuration however far Carregar got. The error is
            // logged and the app opens anyway.
            Cfg.Carregar();
            AjustarPastasPadrao();
        }
        catch (Exception ex) { Registrar(ex); }   // sem isto, erro aqui fechava o app calado

        Tema.Aplicar(Tema.Modo);                  // pinta no nascimento, não no assunto da janela

        // o que não está em um try/catch chega aqui: vai para o log e vira a janela de erro
        // em vez de derrubar o app.
        Avalonia.Threading.Dispatcher.UIThread.UnhandledException += (_, e) =>
        {
            Registrar(e.Exception);
            e.Handled = true;
            Dialogo.Erro("Algo não saiu como esperado", e.Exception.Message);
        };

        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
        {
            // desligar pela janela principal. com Manual o app não morre quando a janela
            // fecha enquanto a thread de compilação do XAML ainda está viva, e a próxima
            // abertura trava: a janela nunca aparece e todos os clicks viram nada. isso
            // aconteceu quando a Ativação nascia por cima da principal.
            desktop.ShutdownMode = ShutdownMode.OnMainWindowClose;

            // instância única. se já existe uma aberta nesta sessão, mostra só o aviso.
            // o Iniciar abria a JanelaAtivacao por cima da principal, os dois no mesmo botão
            // da barra, e as duas liam e gravavam o mesmo docmark.json.
            bool primeira;
            // One name per user, so each user gets one instance. initiallyOwned is true, so the
            // first process holds the mutex until it exits.
            try { _instancia = new Mutex(true, "ObreTro_InstanciaUnica_" + Environment.UserName, out primeira); }
            catch { primeira = true; }   // se o Mutex falhar, deixa o app abrir

            desktop.Exit += (_, _) =>
            {
                // A second instance never owns the mutex, so ReleaseMutex throws there. The empty
                // catch keeps shutdown quiet.
                try { _instancia?.ReleaseMutex(); } catch { }
            };

            if (!primeira)
            {
                desktop.MainWindow = AvisoJaAberto();   // o aviso entra no lugar da principal
            }
            else
            {
                // No main window exists yet. Explicit shutdown keeps the app alive when the
                // activation window closes, and Iniciar decides whether to call Shutdown.
                desktop.ShutdownMode = ShutdownMode.OnExplicitShutdown;
                // Posted so Iniciar runs after base.OnFrameworkInitializationCompleted, and so its
                // awaits don't block startup.
                Avalonia.Threading.Dispatcher.UIThread.Post(async () => await Iniciar(desktop));
            }
        }

        base.OnFrameworkInitializationCompleted();
    }

    // licença local válida abre direto, mesmo com a internet caída. com chave guardada
    // tenta revalidar; sem nada, mostra a janela de ativação antes da principal.
    static async System.Threading.Tasks.Task Iniciar(IClassicDesktopStyleApplicationLifetime desktop)
    {
        // Only true when the license was just confirmed online. In that case the check
        // ConferirLicenca runs after opening is skipped.
        bool veioDaInternet = false;
        try
        {
        var lic = Licenca.VerificarLocal();
        if (!lic.Valida)
        {
            // tem chave guardada mas o recibo perdeu o dia (reinstalação, clock): uma
            // consulta silenciosa antes de pedir a chave outra vez. cancelou (x ou Esc),
            // fecha: sem licença, sem app.
            if (!string.IsNullOrEmpty(Licenca.ChaveGuardada))
            {
                lic = await Licenca.RevalidarAsync();
                // An offline result doesn't count as confirmed online, even when it comes back
                // valid.
                veioDaInternet = !lic.Offline;
            }
            if (!lic.Valida)
            {
                bool ativou = await new JanelaAtivacao(lic).Exibir();
                if (!ativou)
                {
                    desktop.Shutdown(0);
                    return;
                }
                veioDaInternet = true;   // ativou agora, viu online
            }
        }

        var main = new MainWindow();
        desktop.MainWindow = main;
        // Only switched back once the main window exists. From here on, closing it ends the app.
        desktop.ShutdownMode = ShutdownMode.OnMainWindowClose;
        main.Show();

        if (!veioDaInternet)
            main.ConferirLicenca();
        }
        catch (Exception ex)
        {
            Registrar(ex);
            // Exit code 1 marks a startup failure. Without this, explicit shutdown mode would
            // leave a process with no window.
            desktop.Shutdown(1);
        }
    }

    // o Mutex é uma peça do módulo: se o garbage collector o coletar, a soltura automática
    // leva a segunda abertura do app.
    static Mutex? _instancia;

    static Window AvisoJaAberto()
    {
        var janela = new Window
        {
            Title = "EvvoTro DocMark",
            Width = 420,
            SizeToContent = SizeToContent.Height,
            WindowStartupLocation = WindowStartupLocation.CenterScreen,
            CanResize = false
        };
        var entendi = Ui.Botao("Entendi", null, "Btn", () => janela.Close());
        entendi.HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Right;
        janela.Content = new Border
        {
            Padding = new Avalonia.Thickness(24),
            Child = Ui.Pilha(18, Ui.Texto("O EvvoTro DocMark já está aberto nesta sessão. Use a janela que já está aberta.", 14, "Tx", false, true), entendi)
        };
        return janela;
    }

    // Matrículas e logs nunca nasciam escolhidos, e várias telas partem de nenhum caminho:
    // umas abortavam direto e outras caíam numa pasta fixa que não existia na máquina.
    static void AjustarPastasPadrao()
    {
        // Empty paths need a default. So does a Windows drive path like "C:\x" seen on another
        // system, which is a configuration carried over from Windows. "C:" alone has length 2 and
        // is kept.
        static bool PrecisaPadrao(string s) => string.IsNullOrWhiteSpace(s) || (!OperatingSystem.IsWindows() && s.Length > 2 && s[1] == ':' && s[2] == '\\');

        var home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        var p = Cfg.Atual.Pastas;
        if (PrecisaPadrao(p.SyncMatriculas))
        {
            p.SyncMatriculas = Path.Combine(home, "MATRICULAS", "100000");
        }
        if (PrecisaPadrao(p.SyncIndicador)) p.SyncIndicador = Path.Combine(home, "INDICADOR");
        if (PrecisaPadrao(p.LogsOnrips)) p.LogsOnrips = Path.Combine(home, "ONRIPS", "logsServico");
    }

    // grava a exceção em erros.log na pasta base; nunca lança
    public static void Registrar(Exception ex)
    {
        // A null exception is ignored rather than writing an empty entry.
        if (ex == null) return;
        try
        {
            // Base may not exist yet on first run, for example when this is called during startup.
            Directory.CreateDirectory(Base);
            File.AppendAllText(Path.Combine(Base, "erros.log"),
                $"{DateTime.Now:yyyy-MM-dd HH:mm:ss}  {ex}{Environment.NewLine}{Environment.NewLine}");
        }
        catch { }
    }
}
