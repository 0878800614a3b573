/*
 * Builds the main window entirely in code: a collapsible sidebar of navigation radio buttons, a
 * header with title and subtitle, a host that shows one page at a time, an update banner, and a
 * stack of short-lived notices. Navigation runs through Navegar, which creates pages on demand
 * through Criar and caches them by key (except "certidao"). It also keeps the sidebar selection
 * and header in step, then fades the page in. Two dispatcher timers started in the constructor
 * check for newer versions and revalidate the license; a failed license check hides the window
 * until activation succeeds or the app shuts down. Recriar replaces the window with a new one that
 * carries over the current page, geometry, menu mode and any pending version.
 */
using Avalonia;
using Avalonia.Animation;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using ObreTro.Controls;
using ObreTro.Core;
using ObreTro.Views;

namespace ObreTro;

public sealed class MainWindow : Window
{
    /// <summary>
    /// Assigned by the constructor, so it refers to the most recently built window; Recriar reads
    /// it before building the replacement, which then overwrites it.
    /// </summary>
    public static MainWindow? Instancia { get; private set; }

    /// <summary>
    /// Page cache keyed by navigation key, filled by Navegar; InvalidarPagina drops an entry so the
    /// next visit builds a fresh page.
    /// </summary>
    private readonly Dictionary<string, UserControl> _paginas = new();
    /// <summary>
    /// Lets Navegar check the matching sidebar button; keys without a button, such as "certidao",
    /// make Navegar uncheck every button instead.
    /// </summary>
    private readonly Dictionary<string, RadioButton> _nav = new();
    /// <summary>
    /// Labels of the navigation items, hidden in compact mode so only the icons remain.
    /// </summary>
    private readonly List<TextBlock> _textosNav = new();

    /// <summary>
    /// Column 0 is the sidebar: 256 wide when expanded, and DefinirMenuCompacto rewrites it to 76
    /// when compact.
    /// </summary>
    private readonly Grid _raiz = new() { ColumnDefinitions = new ColumnDefinitions("256,*") };
    private readonly StackPanel _marca = new() { Margin = new Thickness(12, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center };
    /// <summary>
    /// Brand block, section headers and the serventia card; DefinirMenuCompacto hides all of these
    /// together in compact mode.
    /// </summary>
    private readonly List<Control> _somenteExpandido = new();
    private readonly TextBlock _txtServentia = new() { Foreground = Brushes.White, FontSize = 13, FontWeight = FontWeight.SemiBold, TextTrimming = TextTrimming.CharacterEllipsis };
    private readonly TextBlock _txtCns = new() { FontSize = 12, Margin = new Thickness(0, 3, 0, 0) };
    private readonly Border _banner = new() { IsVisible = false, BorderThickness = new Thickness(0, 0, 0, 1), Padding = new Thickness(28, 12) };
    private readonly TextBlock _txtAtualizacao = new() { FontWeight = FontWeight.SemiBold, TextWrapping = TextWrapping.Wrap };
    private readonly TextBlock _txtAtualizacaoDetalhe = new() { FontSize = 12.5, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 2, 0, 0) };
    /// <summary>
    /// The 0..1 range matches the fraction passed to the download progress callback, which
    /// multiplies it by 100 only for the percentage text.
    /// </summary>
    private readonly ProgressBar _prgAtualizacao = new() { Minimum = 0, Maximum = 1, IsVisible = false, Width = 420, HorizontalAlignment = HorizontalAlignment.Left, Margin = new Thickness(0, 8, 0, 0) };
    private readonly Button _btnAtualizar;
    private readonly Button _btnDepois;
    private readonly Button _btnMenu;
    private readonly Button _btnTema;

    private readonly Grid _cabecalho = new() { ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto") };
    private readonly TextBlock _titulo = new() { FontSize = 27, FontWeight = FontWeight.SemiBold, TextWrapping = TextWrapping.Wrap };
    private readonly TextBlock _subtitulo = new() { FontSize = 14, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 4, 0, 0) };
    private readonly ContentControl _host = new();
    /// <summary>
    /// Overlay for notices; it spans all three content rows and is anchored bottom-right, so
    /// notices float above the page.
    /// </summary>
    private readonly StackPanel _avisos = new() { HorizontalAlignment = HorizontalAlignment.Right, VerticalAlignment = VerticalAlignment.Bottom, Margin = new Thickness(0, 0, 24, 24), Width = 380 };
    private readonly DispatcherTimer _timerAtualizacao;
    private readonly DispatcherTimer _timerLicenca;
    /// <summary>
    /// Reentrancy guard: while the activation window is open, a second call from the daily timer or
    /// another caller returns immediately instead of opening another one.
    /// </summary>
    private bool _exigindoAtivacao;

    /// <summary>
    /// A revalidation that throws is only logged and treated as no decision, so the app keeps
    /// running; a valid result may produce an offline warning, and an invalid one leads to
    /// ExigirAtivacao.
    /// </summary>
    public async Task ConferirLicenca()
    {
        ResultadoLicenca resultado;
        try { resultado = await Licenca.RevalidarAsync(); }
        catch (Exception ex) { App.Registrar(ex); return; }

        if (resultado.Valida)
        {
            var renovarAte = resultado.Dados?.RenovarAteUtc;
            if (resultado.Offline && renovarAte.HasValue)
            {
                // Floors the remaining time, so 6.9 days left gives 6. Once the deadline has
                // passed the value goes negative, and the message clamps it to 0 with Math.Max.
                int diasRestantes = (int)Math.Floor((renovarAte.Value - DateTime.UtcNow).TotalDays);
                // The warning appears only when the result was offline, a renewal deadline is
                // known, and at most seven days remain.
                if (diasRestantes <= 7)
                    Aviso("Sem conexão com o servidor de licenças. Conecte este computador à internet em até "
                          + Math.Max(0, diasRestantes) + " dia(s) para continuar usando o DocMark.", "Aviso");
            }
            return;
        }

        await ExigirAtivacao(resultado);
    }

    /// <summary>
    /// Switches to explicit shutdown before hiding the window, so only the Shutdown call below can
    /// end the app while the activation window is shown. On success the window reappears and
    /// closing the main window ends the app again.
    /// </summary>
    public async Task ExigirAtivacao(ResultadoLicenca motivo)
    {
        if (_exigindoAtivacao) return;
        _exigindoAtivacao = true;
        var desktop = Application.Current?.ApplicationLifetime as IClassicDesktopStyleApplicationLifetime;
        try
        {
            if (desktop != null) desktop.ShutdownMode = ShutdownMode.OnExplicitShutdown;
            Hide();
            var janela = new Controls.JanelaAtivacao(motivo);
            bool ok = await janela.Exibir();
            if (ok)
            {
                Show();
                Activate();
                if (desktop != null) desktop.ShutdownMode = ShutdownMode.OnMainWindowClose;
                Aviso("Licença ativada para " + (janela.Ativada?.Cliente?.Nome ?? "este computador") + ".", "Ok");
            }
            else
            {
                // A cancelled or failed activation ends the application with exit code 0.
                desktop?.Shutdown(0);
            }
        }
        finally
        {
            // Cleared in finally so an exception from the activation window does not block later
            // checks from reaching this method.
            _exigindoAtivacao = false;
        }
    }
    /// <summary>
    /// Constructor arguments kept for the Opened handler, which navigates only after the window has
    /// opened and has a size.
    /// </summary>
    private readonly string _paginaInicial;
    private readonly object? _parametroInicial;
    /// <summary>
    /// True when built by Recriar; the Opened handler then skips the delayed startup update check.
    /// </summary>
    private readonly bool _recriada;
    private bool _menuCompacto;
    /// <summary>
    /// Set once the user toggles the menu button; from then on Responsivo stops switching compact
    /// mode by width.
    /// </summary>
    private bool _menuForcado;
    /// <summary>
    /// Raised while Navegar checks a radio button itself, so the IsCheckedChanged handler does not
    /// call Navegar again.
    /// </summary>
    private bool _navegando;
    /// <summary>
    /// Read by Recriar to reopen the same page in the new window.
    /// </summary>
    private string _paginaAtual = "inicio";
    /// <summary>
    /// Newer version found by VerificarAtualizacao; Recriar copies it so the new window can show
    /// the banner again.
    /// </summary>
    private Version? _versaoNova;
    /// <summary>
    /// Created per download in AtualizarAgora and cancelled by the "Depois" button.
    /// </summary>
    private CancellationTokenSource? _ctsDownload;

    public MainWindow() : this("inicio", null, false) { }

    /// <summary>
    /// A null page key falls back to "inicio"; the parameter is passed to that page's AoEntrar on
    /// first navigation.
    /// </summary>
    public MainWindow(string paginaInicial, object? parametro, bool recriada)
    {
        _paginaInicial = paginaInicial ?? "inicio";
        _parametroInicial = parametro;
        _recriada = recriada;
        Instancia = this;

        Title = "EvvoTro DocMark " + Atualizador.Texto(Atualizador.Atual);
        Width = 1340;
        Height = 860;
        MinWidth = 700;
        MinHeight = 540;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        Background = Ui.B("Papel");
        Foreground = Ui.B("Tx");
        // Asset load failures are swallowed, so the window still opens without an icon or logo.
        try { Icon = new WindowIcon(Avalonia.Platform.AssetLoader.Open(new Uri("avares://ObreTro/Assets/logo.png"))); } catch { }

        // ---- barra lateral
        var logo = new Image { Width = 38, Height = 38 };
        try { logo.Source = new Avalonia.Media.Imaging.Bitmap(Avalonia.Platform.AssetLoader.Open(new Uri("avares://ObreTro/Assets/logo.png"))); } catch { }
        _marca.Children.Add(new TextBlock { Text = "EvvoTro DocMark", Foreground = Brushes.White, FontSize = 16, FontWeight = FontWeight.SemiBold });
        _marca.Children.Add(new TextBlock { Text = "versão " + Atualizador.Texto(Atualizador.Atual), Foreground = Ui.B("InkMudo"), FontSize = 12 });
        var topoMarca = new Grid { Margin = new Thickness(18, 20, 10, 20), ColumnDefinitions = new ColumnDefinitions("Auto,*") };
        topoMarca.Children.Add(logo);
        topoMarca.Children.Add(Ui.Em(_marca, 1));
        _somenteExpandido.Add(_marca);

        var lista = new StackPanel();
        lista.Children.Add(ItemNav("inicio", "\uE80F", "Início"));
        lista.Children.Add(Secao("Documentos"));
        lista.Children.Add(ItemNav("carimbo", "\uE8EC", "Carimbo digital (CNM)"));
        lista.Children.Add(ItemNav("chancela", "\uE76D", "Sinal público"));
        lista.Children.Add(ItemNav("conversao", "\uE8B9", "PDF para TIFF"));
        lista.Children.Add(ItemNav("controle", "\uE81C", "Controle de conversões"));
        lista.Children.Add(ItemNav("certidoes", "\uE7C3", "Certidões emitidas"));
        lista.Children.Add(ItemNav("relatorios", "\uE9D2", "Relatórios"));
        lista.Children.Add(Secao("Indicadores"));
        lista.Children.Add(ItemNav("pessoal", "\uE716", "Indicador pessoal"));
        lista.Children.Add(ItemNav("real", "\uE825", "Indicador real"));
        lista.Children.Add(ItemNav("logs", "\uE9F9", "Logs do indicador"));

        _txtCns.Foreground = Ui.B("InkMudo");
        _txtCns.FontFamily = Ui.Mono;
        // Its two text blocks are filled by AtualizarServentia on open and on every configuration
        // change.
        var cartao = new Border { Margin = new Thickness(18, 0, 18, 12), Padding = new Thickness(12, 10), CornerRadius = new CornerRadius(10), Background = Ui.B("InkCartao"), Child = Ui.Pilha(0, _txtServentia, _txtCns) };
        _somenteExpandido.Add(cartao);
        var rodape = new StackPanel { Margin = new Thickness(0, 8, 0, 16) };
        rodape.Children.Add(cartao);
        rodape.Children.Add(ItemNav("config", "\uE713", "Configurações"));

        var barra = new DockPanel();
        DockPanel.SetDock(topoMarca, Dock.Top);
        DockPanel.SetDock(rodape, Dock.Bottom);
        barra.Children.Add(topoMarca);
        barra.Children.Add(rodape);
        // Added last without a dock, so the scrollable list fills the space between the brand
        // block and the footer.
        barra.Children.Add(new ScrollViewer { Content = lista, VerticalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Auto });

        _raiz.Children.Add(new Border { Background = Ui.B("Ink"), Child = barra });

        // ---- área principal
        _btnDepois = Ui.Botao("Depois", null, "BtnSecundario", () =>
        {
            // Records the offered version as ignored, so automatic checks skip it while manual
            // checks still report it. It then cancels any download in progress and hides the
            // banner; a failed save is ignored so the banner still closes.
            if (_versaoNova != null)
            {
                Cfg.Local.VersaoIgnorada = Atualizador.Texto(_versaoNova);
                try { Cfg.SalvarLocal(); } catch { }
            }
            _ctsDownload?.Cancel();
            _banner.IsVisible = false;
        });
        // Starts the download-and-install flow; the button stays disabled while it runs.
        _btnAtualizar = Ui.Botao("Atualizar agora", null, "Btn", async () => await AtualizarAgora());
        _banner.Background = Ui.B("AcentoSuave");
        _banner.BorderBrush = Ui.B("Linha");
        _txtAtualizacaoDetalhe.Foreground = Ui.B("Mudo");
        var bannerGrade = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto") };
        var bolha = new Border { Width = 32, Height = 32, CornerRadius = new CornerRadius(16), Background = Ui.B("Acento"), VerticalAlignment = VerticalAlignment.Center, Child = new Icone("\uE896", 16) { Foreground = Brushes.White, HorizontalAlignment = HorizontalAlignment.Center } };
        bannerGrade.Children.Add(bolha);
        var bannerTextos = new StackPanel { Margin = new Thickness(14, 0), VerticalAlignment = VerticalAlignment.Center };
        bannerTextos.Children.Add(_txtAtualizacao);
        bannerTextos.Children.Add(_txtAtualizacaoDetalhe);
        bannerTextos.Children.Add(_prgAtualizacao);
        bannerGrade.Children.Add(Ui.Em(bannerTextos, 1));
        var bannerAcoes = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, VerticalAlignment = VerticalAlignment.Center };
        bannerAcoes.Children.Add(_btnDepois);
        bannerAcoes.Children.Add(_btnAtualizar);
        bannerGrade.Children.Add(Ui.Em(bannerAcoes, 2));
        _banner.Child = bannerGrade;

        // Pressing the menu button fixes the mode by hand, so later window resizes no longer
        // change it.
        _btnMenu = Ui.BotaoIcone("\uE700", "Expandir/recolher menu", () => { _menuForcado = true; DefinirMenuCompacto(!_menuCompacto); }, false);
        _btnMenu.Margin = new Thickness(0, 4, 14, 0);
        _btnMenu.VerticalAlignment = VerticalAlignment.Top;
        _btnTema = Ui.BotaoIcone(Tema.Escuro ? "\uE706" : "\uE708", Tema.Escuro ? "Usar tema claro" : "Usar tema escuro", () => Tema.Trocar(Tema.Escuro ? "claro" : "escuro"), false);
        _btnTema.Margin = new Thickness(14, 4, 0, 0);
        _btnTema.VerticalAlignment = VerticalAlignment.Top;
        _titulo.Foreground = Ui.B("Tx");
        _subtitulo.Foreground = Ui.B("Mudo");
        _cabecalho.Children.Add(_btnMenu);
        _cabecalho.Children.Add(Ui.Em(Ui.Pilha(0, _titulo, _subtitulo), 1));
        _cabecalho.Children.Add(Ui.Em(_btnTema, 2));
        _cabecalho.Margin = new Thickness(36, 28, 36, 6);
        _host.Margin = new Thickness(36, 14, 36, 26);

        // Rows are banner, header and page host; the notices panel added afterwards spans all
        // three rows as an overlay.
        var conteudo = new Grid { RowDefinitions = new RowDefinitions("Auto,Auto,*") };
        conteudo.Children.Add(_banner);
        Grid.SetRow(_cabecalho, 1);
        conteudo.Children.Add(_cabecalho);
        Grid.SetRow(_host, 2);
        conteudo.Children.Add(_host);
        Grid.SetRowSpan(_avisos, 3);
        conteudo.Children.Add(_avisos);

        _raiz.Children.Add(Ui.Em(conteudo, 1));
        Content = _raiz;

        // Posted so the labels are updated on the UI thread whichever thread raises the event. The
        // delegate is kept in a variable so Closed can remove the same one; otherwise a closed
        // window, such as one replaced by Recriar, would keep receiving changes.
        Action aoAlterar = () => Dispatcher.UIThread.Post(AtualizarServentia); Cfg.Alterada += aoAlterar;
        // Every client size change reruns Responsivo, which recomputes menu mode, margins and font
        // size.
        PropertyChanged += (_, e) => { if (e.Property == TopLevel.ClientSizeProperty) Responsivo(); };
        Opened += async (_, _) =>
        {
            // Run after opening so ClientSize is known; a recreated window stops after navigating
            // and skips the startup update check.
            AtualizarServentia();
            Responsivo();
            Navegar(_paginaInicial, _parametroInicial);
            if (_recriada) return;
            // The automatic check waits 2.5 seconds after opening, then obeys the user's update
            // setting and any ignored version.
            await Task.Delay(2500);
            await VerificarAtualizacao(false);
        };
        // Repeats the automatic check every four hours with the same rules as the startup check.
        _timerAtualizacao = new DispatcherTimer { Interval = TimeSpan.FromHours(4) };
        _timerAtualizacao.Tick += async (_, _) => await VerificarAtualizacao(false);
        _timerAtualizacao.Start();

        // O servidor de licenças pode revogar a chave de uma serventia que já está usando o
        // programa. A cada 24h o DocMark reconfirma com ele e, se a chave não for mais válida,
        // interrompe o uso.
        _timerLicenca = new DispatcherTimer { Interval = TimeSpan.FromHours(24) };
        _timerLicenca.Tick += async (_, _) => await ConferirLicenca();
        _timerLicenca.Start();

        // Stops both timers and detaches the configuration handler, so a closed window stops
        // checking and no longer reacts to configuration changes.
        Closed += (_, _) => { _timerAtualizacao.Stop(); _timerLicenca.Stop(); Cfg.Alterada -= aoAlterar; };
    }

    /// <summary>
    /// Section headers are registered as expanded-only, so they disappear in compact mode.
    /// </summary>
    private TextBlock Secao(string texto)
    {
        var t = new TextBlock { Text = texto, Foreground = Ui.B("InkMudo"), FontSize = 12, Margin = new Thickness(24, 16, 0, 6) };
        _somenteExpandido.Add(t);
        return t;
    }

    /// <summary>
    /// Builds a sidebar button from an icon glyph and a label; the label is registered for hiding
    /// in compact mode, and the tooltip keeps the text available when labels are hidden.
    /// </summary>
    private RadioButton ItemNav(string chave, string glifo, string texto)
    {
        var grade = new Grid { ColumnDefinitions = new ColumnDefinitions("26,*") };
        grade.Children.Add(new Icone(glifo, 17) { HorizontalAlignment = HorizontalAlignment.Left });
        var txt = new TextBlock { Text = texto, Margin = new Thickness(8, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center, TextTrimming = TextTrimming.CharacterEllipsis };
        _textosNav.Add(txt);
        grade.Children.Add(Ui.Em(txt, 1));

        var rb = new RadioButton { GroupName = "nav", Content = grade };
        rb.Classes.Add("Nav");
        ToolTip.SetTip(rb, texto);
        // A user click that checks the button navigates to its key; checks made by Navegar itself
        // are ignored through _navegando.
        rb.IsCheckedChanged += (_, _) => { if (rb.IsChecked == true && !_navegando) Navegar(chave); };
        // A repeated key would replace the earlier button in the map.
        _nav[chave] = rb;
        return rb;
    }

    /// <summary>
    /// An unknown key makes Criar return null and the method returns without changing anything.
    /// Cached pages are reused, but AoEntrar still runs on every visit with the new parameter.
    /// </summary>
    public void Navegar(string chave, object? parametro = null)
    {
        if (!_paginas.TryGetValue(chave, out var pagina))
        {
            pagina = Criar(chave);
            if (pagina == null) return;
            // A tela de uma certidão emitida volta a ser criada a cada exibição: nunca reaberta
            // uma página antiga para evitar exibir uma certidão defasada.
            if (chave != "certidao") _paginas[chave] = pagina;
        }

        _navegando = true;
        // Keys without a sidebar button, such as "certidao", leave no item selected.
        if (_nav.TryGetValue(chave, out var rb)) rb.IsChecked = true;
        else foreach (var r in _nav.Values) r.IsChecked = false;
        _navegando = false;

        // Pages that do not implement IPagina leave the previous title and subtitle in place.
        if (pagina is IPagina p)
        {
            _titulo.Text = p.Titulo;
            _subtitulo.Text = p.Subtitulo;
            _subtitulo.IsVisible = !string.IsNullOrEmpty(p.Subtitulo);
        }

        // The page starts transparent with a 180 ms opacity transition; setting it to 1 in a
        // Background-priority post runs after the page is attached, so the change animates instead
        // of jumping.
        pagina.Opacity = 0;
        pagina.Transitions = new Transitions { new DoubleTransition { Property = OpacityProperty, Duration = TimeSpan.FromMilliseconds(180) } };
        _host.Content = pagina;
        _paginaAtual = chave;
        Dispatcher.UIThread.Post(() => pagina.Opacity = 1, DispatcherPriority.Background);

        // An exception from AoEntrar is shown in an error dialog, but the page stays displayed and
        // becomes the current page.
        try { (pagina as IPagina)?.AoEntrar(parametro); }
        catch (Exception ex) { Dialogo.Erro("Não foi possível abrir a tela", ex.Message); }
    }

    /// <summary>
    /// Returns null for any key not listed, which Navegar treats as no navigation.
    /// </summary>
    private UserControl? Criar(string chave)
    {
        return chave switch
        {
            "inicio" => new InicioView(),
            "carimbo" => new LoteView(ModoLote.Carimbo),
            "chancela" => new LoteView(ModoLote.Chancela),
            "conversao" => new LoteView(ModoLote.Conversao),
            "controle" => new ControleView(),
            "relatorios" => new RelatoriosView(),
            "pessoal" => new IndicadorPessoalView(),
            "real" => new IndicadorRealView(),
            "logs" => new LogsView(),
            "config" => new ConfigView(),
            "certidao" => new CertidaoView(),
            "certidoes" => new CertidoesView(),
            _ => null
        };
    }

    /// <summary>
    /// Removes only the cached instance; a page already displayed stays until the next navigation
    /// to that key builds a new one.
    /// </summary>
    public void InvalidarPagina(string chave) => _paginas.Remove(chave);

    /// Reconstrói a janela mantendo a página atual, a posição e o tamanho da janela.
    public static void Recriar()
    {
        var atual = Instancia;
        string chave = atual?._paginaAtual ?? "inicio";
        // Uma certidão aberta volta para a listagem de certidões emitidas.
        if (chave == "certidao") chave = "certidoes";
        // Reopens configuration with the "aparencia" parameter and flags the window as recreated,
        // so it skips the startup update check.
        var nova = new MainWindow(chave, chave == "config" ? "aparencia" : null, true);
        if (atual != null)
        {
            nova.WindowStartupLocation = WindowStartupLocation.Manual;
            nova.Position = atual.Position;
            nova.Width = atual.Width;
            nova.Height = atual.Height;
            // A minimized window is reopened as Normal; maximized or normal states carry over
            // unchanged.
            nova.WindowState = atual.WindowState == WindowState.Minimized ? WindowState.Normal : atual.WindowState;
            nova._menuForcado = atual._menuForcado;
            nova._versaoNova = atual._versaoNova;
        }
        if (Application.Current?.ApplicationLifetime is IClassicDesktopStyleApplicationLifetime life)
            life.MainWindow = nova;
        nova.Show();
        if (atual != null)
        {
            // Shows the banner again only if the old window still showed it, using the copied
            // _versaoNova.
            if (atual._banner.IsVisible) nova.MostrarBannerVersao();
            atual.Close();
        }
    }

    /// <summary>
    /// Breakpoints by width: at 1000 the menu is compact (under 1120), margins are 26 and the title
    /// is 27. At 850 the margins are 16 and the title is 22. Notice width is w - 120 clamped to
    /// 260..380, so 500 gives 380 and 300 gives 260.
    /// </summary>
    private void Responsivo()
    {
        double w = ClientSize.Width;
        // Ignores the zero size reported before the first layout.
        if (w <= 0) return;
        if (!_menuForcado) DefinirMenuCompacto(w < 1120);
        double margem = w < 900 ? 16 : w < 1200 ? 26 : 36;
        _cabecalho.Margin = new Thickness(margem, 24, margem, 6);
        _host.Margin = new Thickness(margem, 12, margem, 20);
        _titulo.FontSize = w < 900 ? 22 : 27;
        _avisos.Width = Math.Min(380, Math.Max(260, w - 120));
    }

    private void DefinirMenuCompacto(bool compacto)
    {
        _menuCompacto = compacto;
        // Only the sidebar column width changes; the content column takes whatever remains.
        _raiz.ColumnDefinitions[0].Width = new GridLength(compacto ? 76 : 256);
        foreach (var c in _somenteExpandido) c.IsVisible = !compacto;
        foreach (var t in _textosNav) t.IsVisible = !compacto;
    }

    private void AtualizarServentia()
    {
        var s = Cfg.Atual.Serventia;
        _txtServentia.Text = string.IsNullOrWhiteSpace(s.Nome) ? "Serventia não configurada" : s.Nome;
        // CnsValido decides between the digits-only CNS and a placeholder, independently of
        // whether a name is set.
        _txtCns.Text = Cfg.CnsValido ? "CNS " + Formatos.Digitos(s.Cns) : "CNS não informado";
    }

    /// Exibe um aviso ("toast") empilhado no canto inferior direito.
    public void Aviso(string mensagem, string tipo = "Ok")
    {
        // The type chooses both the icon and the border brush; unknown types use the default icon
        // and pass the type name to the brush lookup.
        string glifo = tipo switch { "Perigo" => "\uE783", "Aviso" => "\uE7BA", "Acento" => "\uE946", _ => "\uE73E" };
        var conteudo = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*") };
        conteudo.Children.Add(Ui.Com(Ui.Icone(glifo, 17, tipo), i => i.Margin = new Thickness(0, 0, 12, 0)));
        conteudo.Children.Add(Ui.Em(Ui.Texto(mensagem, 13.5), 1));

        var borda = new Border
        {
            Background = Ui.B("Superficie"), BorderBrush = Ui.B(tipo), BorderThickness = new Thickness(4, 1, 1, 1),
            Padding = new Thickness(16, 12), Margin = new Thickness(0, 10, 0, 0), CornerRadius = new CornerRadius(10),
            Child = conteudo, BoxShadow = Ui.Sombra, Opacity = 0,
            Transitions = new Transitions { new DoubleTransition { Property = OpacityProperty, Duration = TimeSpan.FromMilliseconds(220) } }
        };
        _avisos.Children.Add(borda);
        Dispatcher.UIThread.Post(() => borda.Opacity = 1, DispatcherPriority.Background);

        // Danger notices stay 8 seconds and all others 5 seconds before fading.
        var timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(tipo == "Perigo" ? 8 : 5) };
        // The 260 ms wait outlasts the 220 ms fade-out, so the notice is removed only after it is
        // invisible.
        timer.Tick += async (_, _) =>
        {
            timer.Stop();
            borda.Opacity = 0;
            await Task.Delay(260);
            _avisos.Children.Remove(borda);
        };
        // A click removes the notice immediately, without the fade.
        borda.PointerReleased += (_, _) => _avisos.Children.Remove(borda);
        timer.Start();
    }

    /// <summary>
    /// Resets the banner to its offer state (progress hidden, button enabled), which also clears
    /// text left by a failed download.
    /// </summary>
    private void MostrarBannerVersao()
    {
        if (_versaoNova == null) return;
        _txtAtualizacao.Text = "Nova versão disponível: EvvoTro DocMark " + Atualizador.Texto(_versaoNova);
        _txtAtualizacao.Foreground = Ui.B("Tx");
        _txtAtualizacaoDetalhe.Text = "Você está na versão " + Atualizador.Texto(Atualizador.Atual) + ". A atualização baixa e instala sozinha; o DocMark reabre ao final.";
        _prgAtualizacao.IsVisible = false;
        _btnAtualizar.IsEnabled = true;
        _banner.IsVisible = true;
    }

    /// <summary>
    /// Automatic checks respect the update setting and the ignored version and fail silently.
    /// Manual checks report "up to date" or the error in a dialog.
    /// </summary>
    public async Task VerificarAtualizacao(bool manual)
    {
        if (!manual && !Cfg.Local.VerificarAtualizacoes) return;
        try
        {
            var versao = await Atualizador.VersaoRemotaAsync();
            if (Atualizador.EhMaisNova(versao))
            {
                if (!manual && Cfg.Local.VersaoIgnorada == Atualizador.Texto(versao)) return;
                _versaoNova = versao;
                MostrarBannerVersao();
            }
            else if (manual)
            {
                await Dialogo.Sucesso("Tudo em dia", "Você já está na versão mais recente (" + Atualizador.Texto(Atualizador.Atual) + ").");
            }
        }
        catch (Exception ex)
        {
            if (manual) await Dialogo.Erro("Não foi possível verificar", "O portal de downloads não respondeu: " + ex.Message);
        }
    }

    /// <summary>
    /// Locks the button and shows progress while downloading. Cancellation through "Depois" ends
    /// quietly in the OperationCanceledException handler. Any other failure re-enables the button
    /// and shows the error text in the banner.
    /// </summary>
    private async Task AtualizarAgora()
    {
        if (_versaoNova == null) return;
        _btnAtualizar.IsEnabled = false;
        _prgAtualizacao.IsVisible = true;
        _prgAtualizacao.Value = 0;
        _txtAtualizacaoDetalhe.Text = "Baixando o pacote e conferindo a integridade (SHA-256)…";
        _ctsDownload = new CancellationTokenSource();
        try
        {
            var progresso = new Progress<double>(p =>
            {
                _prgAtualizacao.Value = p;
                _txtAtualizacaoDetalhe.Text = "Baixando o pacote… " + (p * 100).ToString("0") + "%";
            });
            string pacote = await Atualizador.BaixarAsync(_versaoNova, progresso, _ctsDownload.Token);
            _txtAtualizacaoDetalhe.Text = "Instalando… o DocMark será fechado e reaberto automaticamente.";
            // The pause keeps the installing message on screen before Instalar runs and the
            // application shuts down.
            await Task.Delay(600);
            Atualizador.Instalar(pacote);
            (Application.Current?.ApplicationLifetime as IClassicDesktopStyleApplicationLifetime)?.Shutdown(0);
        }
        catch (OperationCanceledException) { }
        catch (Exception ex)
        {
            _btnAtualizar.IsEnabled = true;
            _prgAtualizacao.IsVisible = false;
            _txtAtualizacaoDetalhe.Text = "Falha na atualização: " + ex.Message;
        }
    }
}
