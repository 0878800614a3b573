/*
 * Builds the settings page and moves values both ways between the form and the shared
 * configuration. It copies `Cfg.Atual`, `Cfg.Local` and the license state into the controls in
 * `Carregar`, and writes them back in `Salvar`. Tabs are radio buttons, and each one swaps a panel
 * that was built once into `_host`. Edits to stamp and seal positions restart a 350 ms debounce
 * timer, and when it fires `AtualizarPrevia` renders an A4 preview on a worker thread. Clicks on
 * that preview write millimetre coordinates back into the position fields, which schedules the
 * next preview. Image attachments, the seal-service test, license actions and the import of an
 * older data folder call services outside this file and then refresh the affected controls.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using ObreTro.Controls;
using ObreTro.Core;

namespace ObreTro.Views;

// ===========================================================================
//  Configurações
// ===========================================================================
public sealed class ConfigView : PaginaBase
{
    /// <summary>
    /// Maps each tab key passed to `Aba` (for example "serventia" or "carimbo") to its tab button.
    /// `AoEntrar` and `Salvar` use this map to switch tabs by key.
    /// </summary>
    private readonly Dictionary<string, RadioButton> _abas = new();
    /// <summary>
    /// Holds the panel of the selected tab. It stays null until the first tab is selected, which
    /// `AoEntrar` uses to decide whether to open the default tab.
    /// </summary>
    private readonly ContentControl _host = new();
    /// <summary>
    /// Tab buttons are added here in the same order as the `Aba` calls in the constructor.
    /// </summary>
    private readonly WrapPanel _barraAbas = new();

    // serventia
    private readonly TextBox _nome = Ui.Caixa(hint: "Ex.: Cartório do 1º Ofício de …");
    private readonly TextBox _cns = Ui.Caixa(hint: "6 dígitos", soNumero: true);
    private readonly TextBox _cidade = Ui.Caixa(hint: "Cidade");
    private readonly TextBox _uf = Ui.Caixa("MA", hint: "UF");
    private readonly TextBox _oficial = Ui.Caixa(hint: "Nome do(a) oficial");
    /// <summary>
    /// Shows a sample CNM computed from the CNS box, or a hint when the CNS does not have 6 digits.
    /// `ExemploCnm` refreshes it on every CNS edit.
    /// </summary>
    private readonly TextBlock _exemploCnm = Ui.Texto("", 13, "Mudo");

    // carimbo
    private readonly TextBox _cX = Ui.Caixa(), _cY = Ui.Caixa(), _cFonte = Ui.Caixa(), _cPrefixo = Ui.Caixa();
    private readonly ToggleSwitch _cNegrito = Ui.Chave("Negrito", true);
    /// <summary>
    /// Both page combos share the same three items, so a selected index of 0, 1 or 2 maps to a
    /// stored value through `IndicePaginas` and `ValorPaginas`.
    /// </summary>
    private readonly ComboBox _cPaginas = new() { HorizontalAlignment = HorizontalAlignment.Stretch };
    private readonly ComboBox _chPaginas = new() { HorizontalAlignment = HorizontalAlignment.Stretch };

    // chancela
    private readonly TextBox _aX = Ui.Caixa(), _aY = Ui.Caixa(), _aL = Ui.Caixa();
    private readonly TextBox _lX = Ui.Caixa(), _lY = Ui.Caixa(), _lL = Ui.Caixa();
    private readonly ToggleSwitch _aAtiva = Ui.Chave("Aplicar a assinatura do oficial", true);
    private readonly ToggleSwitch _lAtiva = Ui.Chave("Aplicar a imagem lateral", false);
    private readonly Image _aMini = new() { Height = 64, Stretch = Stretch.Uniform };
    private readonly Image _lMini = new() { Height = 64, Stretch = Stretch.Uniform };
    /// <summary>
    /// The cross cursor marks this image as clickable. A click converts the pointer position into
    /// millimetres on an A4 sheet.
    /// </summary>
    private readonly Image _previa = new() { Stretch = Stretch.Uniform, Cursor = new Cursor(StandardCursorType.Cross) };
    /// <summary>
    /// These three buttons share one group, so exactly one chooses which element a click on the
    /// preview moves. CNM is checked at start.
    /// </summary>
    private readonly RadioButton _posCnm = new() { Content = "CNM", GroupName = "posCfg", IsChecked = true };
    private readonly RadioButton _posAss = new() { Content = "Assinatura", GroupName = "posCfg" };
    private readonly RadioButton _posLat = new() { Content = "Lateral", GroupName = "posCfg" };
    /// <summary>
    /// Restarted on every relevant edit, so a burst of changes produces a single preview 350 ms
    /// after the last one.
    /// </summary>
    private readonly DispatcherTimer _debounce = new() { Interval = TimeSpan.FromMilliseconds(350) };
    /// <summary>
    /// Incremented by each preview request. A render that finishes after a newer request has
    /// started compares its captured number with this field and discards its result.
    /// </summary>
    private int _versaoPrevia;

    // conversão
    private readonly ComboBox _dpi = new() { HorizontalAlignment = HorizontalAlignment.Stretch };
    private readonly ComboBox _modoPdf = new() { HorizontalAlignment = HorizontalAlignment.Stretch };
    private readonly ToggleSwitch _limiarAuto = Ui.Chave("Limiar automático (recomendado)", true);
    private readonly ToggleSwitch _pontilhado = Ui.Chave("Pontilhado (retícula) em vez de corte seco", false);
    /// <summary>
    /// Manual threshold range is 60 to 230 in steps of 5. Snapping keeps the value on multiples of
    /// 5, so casting to int in `Salvar` loses nothing.
    /// </summary>
    private readonly Slider _limiar = new() { Minimum = 60, Maximum = 230, Value = 160, TickFrequency = 5, IsSnapToTickEnabled = true };
    private readonly TextBlock _limiarTxt = Ui.Texto("", 13, "Mudo");
    private readonly Slider _jpeg = new() { Minimum = 50, Maximum = 100, Value = 85, TickFrequency = 5, IsSnapToTickEnabled = true };

    // certidão
    private readonly ToggleSwitch _usarTimbrado = Ui.Chave("Usar papel timbrado nas páginas de texto", true);
    private readonly Image _tMini = new() { Height = 120, Stretch = Stretch.Uniform };
    private readonly TextBox _orgao = Ui.Caixa(), _livro = Ui.Caixa();
    private readonly TextBox _sUrl = Ui.Caixa(hint: "https://…"), _sPorta = Ui.Caixa(hint: "9443", soNumero: true), _sUsuario = Ui.Caixa();
    private readonly TextBox _sClient = Ui.Caixa();
    /// <summary>
    /// Built directly instead of through `Ui.Caixa` so that it masks the typed characters.
    /// </summary>
    private readonly TextBox _sSenha = new() { PasswordChar = '•' };
    private readonly ComboBox _tabela = new() { HorizontalAlignment = HorizontalAlignment.Stretch };

    // escreventes
    private readonly StackPanel _escreventes = new();
    private readonly ComboBox _escEstacao = new() { HorizontalAlignment = HorizontalAlignment.Stretch };

    // pastas
    private readonly TextBox _pDados = Ui.Caixa(), _pSync = Ui.Caixa(), _pInd = Ui.Caixa(), _pLogs = Ui.Caixa();

    // sobre/migração
    private readonly ToggleSwitch _autoUpdate = Ui.Chave("Verificar novas versões automaticamente", true);
    /// <summary>
    /// Collects the progress lines reported during an import, one per line.
    /// </summary>
    private readonly TextBlock _logImport = Ui.Texto("", 12.5, "Mudo");
    /// <summary>
    /// Rebuilt from scratch by `AtualizarLicenca` each time the license data changes.
    /// </summary>
    private readonly StackPanel _licenca = new();

    public override string Titulo => "Configurações";
    public override string Subtitulo => "Dados da serventia, carimbo e chancela, selador, escreventes e pastas.";

    /// <summary>
    /// Panels are built once here and kept alive. Switching tabs only swaps which panel `_host`
    /// shows, so unsaved edits survive tab changes.
    /// </summary>
    public ConfigView()
    {
        // Saving validates first. On an invalid CNS it switches to the Serventia tab and returns
        // false without writing anything.
        var salvar = Ui.Botao("Salvar configurações", "\uE74E", "Btn", async () => await Salvar());
        salvar.VerticalAlignment = VerticalAlignment.Top;
        // The star column holds the tab strip and the Auto column holds the save button, so the
        // button stays at the right edge while the tabs wrap.
        var topo = new Grid
        {
            Margin = new Thickness(0, 0, 0, 14),
            ColumnDefinitions = new ColumnDefinitions("*,Auto")
        };
        topo.Children.Add(_barraAbas);
        topo.Children.Add(Ui.Em(salvar, 1));

        // No tab is checked after construction. `AoEntrar` picks the first one to show.
        Aba("serventia", "Serventia", PainelServentia());
        Aba("carimbo", "Carimbo e chancela", PainelCarimbo());
        Aba("conversao", "Conversão", PainelConversao());
        Aba("certidao", "Certidão e selos", PainelCertidao());
        Aba("escreventes", "Escreventes", PainelEscreventes());
        Aba("pastas", "Pastas", PainelPastas());
        Aba("aparencia", "Aparência", PainelAparencia());
        Aba("licenca", "Licença", PainelLicenca());
        Aba("sobre", "Sobre e atualizações", PainelSobre());

        // The header docks on top and the scroll viewer fills the rest, so only the panel content
        // scrolls.
        var raiz = new DockPanel();
        DockPanel.SetDock(topo, Dock.Top);
        raiz.Children.Add(topo);
        raiz.Children.Add(Ui.Rolagem(_host));
        Content = raiz;

        // Stopping inside Tick makes the timer fire only once per burst. `Reagendar` starts it
        // again on the next edit.
        _debounce.Tick += (_, _) => { _debounce.Stop(); AtualizarPrevia(); };
        // Every field that affects the stamp or seal placement schedules a preview refresh. This
        // includes the text that `Carregar` and preview clicks write into these boxes.
        foreach (var t in new[] { _cX, _cY, _cFonte, _cPrefixo, _aX, _aY, _aL, _lX, _lY, _lL })
            t.TextChanged += (_, _) => Reagendar();
        foreach (var t in new[] { _cNegrito, _aAtiva, _lAtiva })
            t.IsCheckedChanged += (_, _) => Reagendar();
        // The CNM sample updates immediately, without debounce, because it only formats text.
        _cns.TextChanged += (_, _) => ExemploCnm();
    }

    /// <summary>
    /// Stop followed by Start resets the countdown. Edits typed less than 350 ms apart keep pushing
    /// the preview back until typing pauses.
    /// </summary>
    private void Reagendar()
    {
        _debounce.Stop();
        _debounce.Start();
    }

    /// <summary>
    /// Creates one tab button bound to a prebuilt panel. The handler only reacts to becoming
    /// checked, so the button that is unchecked in the same switch does nothing.
    /// </summary>
    private void Aba(string chave, string texto, Control painel)
    {
        var rb = new RadioButton { Content = texto, GroupName = "abasConfig" };
        rb.Classes.Add("Aba");
        rb.IsCheckedChanged += (_, _) =>
        {
            if (rb.IsChecked != true) return;
            _host.Content = painel;
            // The preview is rendered on entering the stamp tab, not only on edits, so the sheet
            // is up to date whenever that tab appears.
            if (chave == "carimbo") AtualizarPrevia();
        };
        _abas[chave] = rb;
        _barraAbas.Children.Add(rb);
    }

    /// <summary>
    /// Reloads every field from the configuration on each entry, discarding any unsaved edits, and
    /// then optionally switches tab.
    /// </summary>
    public override void AoEntrar(object? parametro)
    {
        Carregar();
        // A string parameter names the tab to open. Without one, the Serventia tab opens only on
        // the first visit; later visits keep whatever tab was showing.
        var aba = parametro as string ?? (_host.Content == null ? "serventia" : null);
        if (aba != null && _abas.ContainsKey(aba))
        {
            // Unchecking first makes the following check raise `IsCheckedChanged` even when this
            // tab is already selected. That reassigns the panel and re-renders the preview when
            // the tab is Carimbo.
            _abas[aba].IsChecked = false;
            _abas[aba].IsChecked = true;
        }
    }

    /// <summary>
    /// Parses a numeric box with `Formatos.PtBr` first and then with the invariant culture. If the
    /// text is empty or neither parse succeeds, it returns the given default. The defaults passed
    /// by `AtualizarPrevia` and `Salvar` are the same, so the preview and the saved value agree.
    /// </summary>
    private static double N(TextBox t, double padrao)
    {
        var txt = (t.Text ?? "").Trim();
        // The invariant fallback accepts a dot as the decimal separator. For example, "2.5" parsed
        // with the invariant culture yields 2.5 when the first format rejects it.
        return double.TryParse(txt, NumberStyles.Float, Formatos.PtBr, out var v) ? v
             : double.TryParse(txt, NumberStyles.Float, CultureInfo.InvariantCulture, out v) ? v
             : padrao;
    }

    /// <summary>
    /// Formats with at most two decimals and drops trailing zeros. For example, 146.0 becomes
    /// "146", and 2.5 keeps one decimal written with the `Formatos.PtBr` separator.
    /// </summary>
    private static string T(double v) => v.ToString("0.##", Formatos.PtBr);

    /// <summary>
    /// Decodes a thumbnail scaled to the given width. It returns null both when the file does not
    /// exist and when opening or decoding throws, so callers simply clear the image.
    /// </summary>
    private static Bitmap? Mini(string caminho, int largura)
    {
        try
        {
            if (!File.Exists(caminho)) return null;
            using var fs = File.OpenRead(caminho);
            return Bitmap.DecodeToWidth(fs, largura, BitmapInterpolationMode.HighQuality);
        }
        catch
        {
            return null;
        }
    }

    // --------------------------------------------------------- Serventia

    private Control PainelServentia()
    {
        // CNS uses only digits. The hint under the grid shows the CNM that this CNS would produce.
        var grade = new AdaptiveGrid { MinColumnWidth = 240, MaxColumns = 3 };
        var nome = Ui.Campo("Nome da serventia", _nome);
        AdaptiveGrid.SetSpan(nome, 2);
        grade.Children.Add(nome);
        grade.Children.Add(Ui.Campo("CNS", _cns, "Código Nacional da Serventia (CNJ), usado no CNM."));
        grade.Children.Add(Ui.Campo("Cidade", _cidade));
        grade.Children.Add(Ui.Campo("UF", _uf));
        grade.Children.Add(Ui.Campo("Oficial registrador", _oficial));

        return Ui.Cartao(Ui.Pilha(0,
            Ui.Cabecalho("\uE825", "Dados da serventia", "Aparecem no CNM, no indicador real e no texto da certidão."),
            grade,
            Ui.Com(_exemploCnm, t => t.Margin = new Thickness(0, 16, 0, 0))), 22);
    }

    /// <summary>
    /// Uses the digits that `Formatos.Digitos` extracts from the box and accepts exactly six of
    /// them. Any other length shows the requirement instead of a sample.
    /// </summary>
    private void ExemploCnm()
    {
        var cns = Formatos.Digitos(_cns.Text);
        // The sample uses registration number 1234, the same number the stamp preview uses.
        _exemploCnm.Text = cns.Length == 6
            ? $"Exemplo de CNM para a matrícula 1.234:  {Cnm.Calcular(cns, 1234)}"
            : "O CNS precisa ter exatamente 6 dígitos.";
    }

    // --------------------------------------------------------- Carimbo e chancela

    private Control BlocoImagem(string titulo, Image mini, ToggleSwitch ativa, TextBox x, TextBox y, TextBox l,
                                Func<ImagemPosicionada> ip)
    {
        // `ip` is a delegate, so `Cfg.Atual` is read when the button is clicked, not when the
        // panel is built. An import or reload that changes the configuration is therefore picked
        // up.
        var botoes = new WrapPanel();
        botoes.Children.Add(Ui.Com(Ui.Botao("Anexar imagem", "\uE898", "BtnSecundario", async () => await Anexar(ip(), mini, 400)),
            b => b.Margin = new Thickness(0, 0, 8, 8)));
        botoes.Children.Add(Ui.Com(Ui.Botao("Remover", "\uE74D", "BtnSecundario", async () =>
        {
            // The stored file name of the image is resolved to a path under the app's resource
            // folder.
            var arq = AppPaths.Recurso(ip().Arquivo);
            // Nothing happens when the file is already absent or the user cancels the
            // confirmation.
            if (!File.Exists(arq) || !await Dialogo.Confirmar("Remover imagem", "A imagem será removida da configuração.", "Remover", true)) return;
            Tentar(() => File.Delete(arq), "Não foi possível concluir");
            // The thumbnail is cleared and a new preview is scheduled whatever the deletion
            // outcome reported by `Tentar`.
            mini.Source = null;
            Reagendar();
        }), b => b.Margin = new Thickness(0, 0, 8, 8)));

        // X, Y and width are in millimetres on A4, the same units `AtualizarPrevia` passes to the
        // composition.
        var grade = new AdaptiveGrid { MinColumnWidth = 110, MaxColumns = 3, Gap = 12 };
        grade.Children.Add(Ui.Campo("X (mm)", x));
        grade.Children.Add(Ui.Campo("Y (mm)", y));
        grade.Children.Add(Ui.Campo("Largura (mm)", l));

        return Ui.Pilha(12,
            Ui.Texto(titulo, 15, "Tx", true),
            ativa,
            new Border { Background = Ui.B("Papel"), CornerRadius = new CornerRadius(8), Padding = new Thickness(10),
                         Child = mini, HorizontalAlignment = HorizontalAlignment.Left, MinWidth = 120 },
            botoes,
            grade);
    }

    /// <summary>
    /// Builds two columns: the stamp and seal fields on one side, and the clickable A4 preview on
    /// the other.
    /// </summary>
    private Control PainelCarimbo()
    {
        // Item order must match `IndicePaginas` and `ValorPaginas`: 0 means all pages, 1 the first
        // page, 2 the last page.
        _cPaginas.ItemsSource = new[] { "Todas as páginas", "Somente a primeira", "Somente a última" };
        _chPaginas.ItemsSource = new[] { "Todas as páginas", "Somente a primeira", "Somente a última" };

        var grade = new AdaptiveGrid { MinColumnWidth = 120, MaxColumns = 3, Gap = 12 };
        grade.Children.Add(Ui.Campo("X (mm)", _cX));
        grade.Children.Add(Ui.Campo("Y (mm)", _cY));
        grade.Children.Add(Ui.Campo("Fonte (pt)", _cFonte));
        grade.Children.Add(Ui.Campo("Prefixo", _cPrefixo));
        var aplic = Ui.Campo("Aplicar em", _cPaginas);
        AdaptiveGrid.SetSpan(aplic, 2);
        grade.Children.Add(aplic);

        var colCarimbo = Ui.Pilha(0,
            Ui.Cabecalho("\uE8EC", "Carimbo digital (CNM)", "Texto “CNM: …” aplicado sobre a página. Posição a partir do canto superior esquerdo."),
            Ui.Pilha(12, grade, _cNegrito),
            Ui.Separador(),
            Ui.Cabecalho("\uE76D", "Sinal público (chancela)", "Anexe a assinatura do oficial em PNG com fundo transparente."),
            BlocoImagem("Assinatura do oficial", _aMini, _aAtiva, _aX, _aY, _aL, () => Cfg.Atual.Chancela.Assinatura),
            Ui.Separador(),
            BlocoImagem("Imagem lateral (opcional)", _lMini, _lAtiva, _lX, _lY, _lL, () => Cfg.Atual.Chancela.Lateral),
            Ui.Com(Ui.Campo("Aplicar a chancela em", _chPaginas), c => c.Margin = new Thickness(0, 16, 0, 0)));

        // The position buttons reuse the tab style. Their own group keeps them independent of the
        // main tab bar.
        var seletor = new WrapPanel();
        foreach (var rb in new[] { _posCnm, _posAss, _posLat })
        {
            rb.Classes.Add("Aba");
            seletor.Children.Add(rb);
        }
        // A click converts the pointer position from preview pixels to millimetres on a 210 × 297
        // mm sheet and writes it into the fields of the selected element.
        _previa.PointerPressed += (_, e) =>
        {
            // Returns before layout has given the image a width, which avoids dividing by zero.
            if (_previa.Bounds.Width <= 0) return;
            var p = e.GetPosition(_previa);
            // Each axis scales independently. For example, a click at x = 210 on a 420 px wide
            // preview gives 210/420 × 210 = 105 mm.
            double mmX = p.X / _previa.Bounds.Width * 210, mmY = p.Y / _previa.Bounds.Height * 297;
            // Coordinates are rounded to 0.1 mm before formatting. The resulting `TextChanged`
            // reschedules the preview, so the element appears at the clicked spot after the
            // debounce.
            if (_posCnm.IsChecked == true) { _cX.Text = T(Math.Round(mmX, 1)); _cY.Text = T(Math.Round(mmY, 1)); }
            else if (_posAss.IsChecked == true) { _aX.Text = T(Math.Round(mmX, 1)); _aY.Text = T(Math.Round(mmY, 1)); }
            else { _lX.Text = T(Math.Round(mmX, 1)); _lY.Text = T(Math.Round(mmY, 1)); }
        };

        // The page is rendered at 72 dpi and then scaled to fit the border, so high-quality
        // interpolation keeps the stamp text legible.
        RenderOptions.SetBitmapInterpolationMode(_previa, BitmapInterpolationMode.HighQuality);
        var colPrevia = new Border
        {
            Background = Brushes.White, BoxShadow = Ui.SombraPapel, Child = _previa,
            HorizontalAlignment = HorizontalAlignment.Center, MaxWidth = 420
        };
        var lado = Ui.Pilha(0,
            Ui.Cabecalho("\uE890", "Posição na folha A4", "Escolha o elemento e clique na folha onde ele deve ficar."),
            seletor,
            new Border { Background = Ui.B("Papel"), CornerRadius = new CornerRadius(10), Padding = new Thickness(18), Margin = new Thickness(0, 8, 0, 0), Child = colPrevia });

        var colunas = new AdaptiveGrid { MinColumnWidth = 380, MaxColumns = 2, Gap = 20 };
        colunas.Children.Add(Ui.Cartao(colCarimbo, 22));
        colunas.Children.Add(Ui.Cartao(lado, 22));
        return colunas;
    }

    /// <summary>
    /// Copies a chosen image into the resource file named by `ip.Arquivo`, always re-encoded as PNG
    /// whatever the input format. It then refreshes the thumbnail and the preview.
    /// </summary>
    private async Task Anexar(ImagemPosicionada ip, Image mini, int larguraMini)
    {
        // Upper-case variants are listed next to lower-case ones so the filter also matches those
        // extensions on case-sensitive file systems.
        var arqs = await Arquivos.Abrir("Escolha a imagem", "Imagens", new[] { "*.png", "*.jpg", "*.jpeg", "*.bmp", "*.PNG", "*.JPG", "*.JPEG" }, false);
        if (arqs.Count == 0) return;
        try
        {
            var caminho = AppPaths.Recurso(ip.Arquivo);
            // The decoded bitmap is disposed as soon as the PNG is written. The thumbnail is
            // decoded again from the saved file, so it shows exactly what was stored.
            using (var bmp = Imagem.Carregar(arqs[0])) Imagem.SalvarPng(bmp, caminho);
            mini.Source = Mini(caminho, larguraMini);
            Reagendar();
            Aviso("Imagem anexada.", "Ok");
        }
        catch (Exception ex)
        {
            // Any failure to load or save the image is reported with the exception message, and
            // the previous file and thumbnail stay as they were.
            await Dialogo.Erro("Imagem inválida", ex.Message);
        }
    }

    /// <summary>
    /// Renders the A4 preview with the stamp and optional images. This is async void, so its
    /// exceptions are caught and logged here instead of reaching a caller.
    /// </summary>
    private async void AtualizarPrevia()
    {
        // Takes a number for this request. If another request starts before the render finishes,
        // this result is dropped at the check after `Task.Run`.
        var versao = ++_versaoPrevia;
        // The CNM comes from the saved CNS, not the CNS box. Without a valid saved CNS a fixed
        // placeholder keeps the stamp text a realistic length.
        var cnm = Cfg.CnsValido ? Cnm.Calcular(Cfg.Atual.Serventia.Cns, 1234) : "000000.2.0001234-00";
        // All control values are read here on the UI thread. The worker thread below only uses the
        // copied numbers and flags, because Avalonia controls may only be accessed from the UI
        // thread.
        var carimbo = new Sobreposicao
        {
            Texto = _cPrefixo.Text + cnm,
            Xmm = N(_cX, 146), Ymm = N(_cY, 2.5), FontePt = N(_cFonte, 10),
            Negrito = _cNegrito.IsChecked == true,
        };
        // The N defaults match those in `Salvar`, so an empty field previews where it would be
        // saved.
        bool usaAss = _aAtiva.IsChecked == true, usaLat = _lAtiva.IsChecked == true;
        double ax = N(_aX, 190), ay = N(_aY, 2), al = N(_aL, 18);
        double lx = N(_lX, 5), ly = N(_lY, 200), ll = N(_lL, 10);

        try
        {
            // Loading the images, composing the sheet and PNG encoding run on the thread pool so
            // typing stays responsive.
            var png = await Task.Run(() =>
            {
                var subs = new List<Sobreposicao> { carimbo };
                // Images are loaded only when their switch is on. The image layers are added only
                // when loading returns a bitmap, so the text stamp is always drawn.
                SkiaSharp.SKBitmap? ass = usaAss ? Imagem.Carregar(AppPaths.Recurso(Cfg.Atual.Chancela.Assinatura.Arquivo)) : null;
                SkiaSharp.SKBitmap? lat = usaLat ? Imagem.Carregar(AppPaths.Recurso(Cfg.Atual.Chancela.Lateral.Arquivo)) : null;
                if (ass != null) subs.Add(new Sobreposicao { Imagem = ass, Xmm = ax, Ymm = ay, LarguraMm = al });
                if (lat != null) subs.Add(new Sobreposicao { Imagem = lat, Xmm = lx, Ymm = ly, LarguraMm = ll });
                // Sheet and composition both use 72 dpi, so millimetre positions map consistently
                // between them.
                using var folha = Imagem.FolhaA4(72);
                using var final = Imagem.Compor(folha, 72, subs);
                // The source bitmaps are disposed after composition, once the composed image no
                // longer needs them.
                ass?.Dispose();
                lat?.Dispose();
                return Imagem.Png(final);
            });
            // Drops a stale render so an older, slower result cannot overwrite a newer preview.
            if (versao != _versaoPrevia) return;
            using var ms = new MemoryStream(png);
            _previa.Source = new Bitmap(ms);
        }
        catch (Exception ex)
        {
            // Preview failures are logged only. The previous image stays on screen and no dialog
            // interrupts editing.
            App.Registrar(ex);
        }
    }

    // --------------------------------------------------------- Conversão

    private Control PainelConversao()
    {
        // The DPI combo holds ints, so `Salvar` can pattern-match the selected item as an int.
        _dpi.ItemsSource = new[] { 150, 200, 300 };
        _modoPdf.ItemsSource = new[] { "Colorido (JPEG) — melhor para certidões", "Preto e branco — arquivos menores" };
        // Refreshes the threshold label whenever the slider value changes.
        _limiar.PropertyChanged += (_, e) =>
        {
            if (e.Property == RangeBase.ValueProperty)
                _limiarTxt.Text = "Limiar manual: " + (int)_limiar.Value + " (quanto maior, mais escuro fica o resultado).";
        };
        // The manual slider is enabled only while automatic threshold is off. `Carregar` sets the
        // same state directly from the stored value.
        _limiarAuto.IsCheckedChanged += (_, _) => _limiar.IsEnabled = _limiarAuto.IsChecked != true;

        var grade = new AdaptiveGrid { MinColumnWidth = 260, MaxColumns = 2 };
        grade.Children.Add(Ui.Campo("Resolução do TIFF (dpi)", _dpi, "O DocMark 2.0 usava 200 dpi."));
        grade.Children.Add(Ui.Campo("PDF carimbado guardado como", _modoPdf, "Usado para visualizar e para emitir certidões."));
        var auto = Ui.Pilha(10, _limiarAuto, _limiar, _limiarTxt, _pontilhado);
        AdaptiveGrid.SetSpan(auto, 0);
        grade.Children.Add(auto);
        grade.Children.Add(Ui.Campo("Qualidade do JPEG", _jpeg, "85 é um bom equilíbrio entre nitidez e tamanho."));

        return Ui.Cartao(Ui.Pilha(0,
            Ui.Cabecalho("\uE8B9", "Conversão para TIFF", "TIFF preto e branco, compressão CCITT Grupo 4, multipágina — gerado sem Ghostscript nem ImageMagick."),
            grade), 22);
    }

    // --------------------------------------------------------- Certidão e selador

    private Control PainelCertidao()
    {
        // The list of available fee tables comes from `Selador.Tabelas`. `Salvar` falls back to a
        // fixed default name when nothing is selected.
        _tabela.ItemsSource = Selador.Tabelas;
        var botoes = new WrapPanel();
        // With no letterhead file name configured, the image is saved as "timbrado.png" in the
        // resource folder.
        botoes.Children.Add(Ui.Com(Ui.Botao("Anexar timbrado", "\uE898", "BtnSecundario", async () =>
            await Anexar(new ImagemPosicionada { Arquivo = string.IsNullOrWhiteSpace(Cfg.Atual.Certidao.TimbradoArquivo) ? "timbrado.png" : Cfg.Atual.Certidao.TimbradoArquivo }, _tMini, 300)),
            b => b.Margin = new Thickness(0, 0, 8, 8)));

        var grade = new AdaptiveGrid { MinColumnWidth = 260, MaxColumns = 2 };
        grade.Children.Add(Ui.Campo("Órgão no selo", _orgao));
        grade.Children.Add(Ui.Campo("Livro", _livro));
        grade.Children.Add(Ui.Campo("Tabela de custas padrão", _tabela));

        var colTexto = Ui.Cartao(Ui.Pilha(14,
            Ui.Cabecalho("\uE8A5", "Certidão de inteiro teor", "Timbrado em página A4 inteira (PNG ou JPG, idealmente 1240×1754 px)."),
            _usarTimbrado,
            new Border { Background = Ui.B("Papel"), CornerRadius = new CornerRadius(8), Padding = new Thickness(10), Child = _tMini, HorizontalAlignment = HorizontalAlignment.Left, MinWidth = 100 },
            botoes,
            grade), 22);

        var grade2 = new AdaptiveGrid { MinColumnWidth = 220, MaxColumns = 3 };
        var url = Ui.Campo("Endereço do selador", _sUrl);
        AdaptiveGrid.SetSpan(url, 2);
        grade2.Children.Add(url);
        grade2.Children.Add(Ui.Campo("Porta", _sPorta));
        grade2.Children.Add(Ui.Campo("Usuário", _sUsuario));
        grade2.Children.Add(Ui.Campo("Senha", _sSenha, "Guardada protegida somente nesta estação."));
        grade2.Children.Add(Ui.Campo("Client ID", _sClient));

        var colSelador = Ui.Cartao(Ui.Pilha(14,
            Ui.Cabecalho("\uE8EC", "Selador eletrônico (TJMA)", "Credenciais do sistema selador para solicitar selos das certidões."),
            grade2,
            Ui.Com(Ui.Botao("Testar conexão", "\uE703", "BtnSecundario", async () =>
            {
                // Saves first so the test uses the credentials on screen. A failed save, such as
                // an invalid CNS, cancels the test.
                if (!await Salvar()) return;
                try { await Selador.TestarAsync(); await Dialogo.Sucesso("Conexão OK", "O selador autenticou o usuário com sucesso."); }
                catch (Exception ex) { await Dialogo.Erro("Falha na conexão", ex.Message); }
            }), b => b.HorizontalAlignment = HorizontalAlignment.Left)), 22);

        return Ui.Pilha(20, colTexto, colSelador);
    }

    // --------------------------------------------------------- Escreventes

    private Control PainelEscreventes()
    {
        // Adds an empty row. A new `Escrevente` carries whatever Id it is constructed with, and
        // `Salvar` skips rows whose name is blank.
        var botao = Ui.Botao("Adicionar escrevente", "\uE710", "BtnSecundario", () => LinhaEscrevente(new Escrevente()));
        return Ui.Cartao(Ui.Pilha(14,
            Ui.Cabecalho("\uE716", "Escreventes", "Nome e cargo constam na certidão (“Eu, …, dou fé e assino.”) e o nome é enviado ao selador."),
            _escreventes,
            Ui.Com(botao, b => b.HorizontalAlignment = HorizontalAlignment.Left),
            Ui.Separador(),
            Ui.Com(Ui.Campo("Escrevente padrão nesta estação", _escEstacao), c => { c.MaxWidth = 420; c.HorizontalAlignment = HorizontalAlignment.Left; })), 22);
    }

    /// <summary>
    /// Appends one editable row for a clerk. The layout is part of the contract with `Salvar`: the
    /// name box must be the first TextBox and the job-title box the second.
    /// </summary>
    private void LinhaEscrevente(Escrevente e)
    {
        // The clerk Id travels in the row's Tag, so `Salvar` keeps existing Ids and generates a
        // new GUID only when the Tag is not a string.
        var g = new Grid { Margin = new Thickness(0, 0, 0, 10), Tag = e.Id, ColumnDefinitions = new ColumnDefinitions("3*,2*,Auto") };
        var nome = Ui.Caixa(e.Nome, "Nome completo");
        var cargo = Ui.Caixa(e.Cargo, "Cargo (ex.: Escrevente Autorizado)");
        cargo.Margin = new Thickness(10, 0, 0, 0);
        g.Children.Add(nome);
        g.Children.Add(Ui.Em(cargo, 1));
        // Removing only drops the row from the panel. The clerk leaves the configuration when the
        // next save rebuilds the list.
        g.Children.Add(Ui.Em(Ui.BotaoIcone("\uE74D", "Remover", () => _escreventes.Children.Remove(g), true), 2));
        _escreventes.Children.Add(g);
    }

    // --------------------------------------------------------- Pastas

    private Control Pasta(string rotulo, TextBox t, string dica)
    {
        // Text box plus folder-picker button. The picker starts at the current text, and
        // cancelling (null) leaves the box unchanged.
        var linha = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto") };
        linha.Children.Add(t);
        var b = Ui.BotaoIcone("\uE838", "Escolher pasta", async () =>
        {
            var p = await Arquivos.Pasta(rotulo, t.Text);
            if (p != null) t.Text = p;
        }, false);
        b.Height = 38;
        b.Width = 38;
        b.Margin = new Thickness(8, 0, 0, 0);
        linha.Children.Add(Ui.Em(b, 1));
        return Ui.Campo(rotulo, linha, dica);
    }

    private Control PainelPastas()
    {
        return Ui.Cartao(Ui.Pilha(16,
            Ui.Cabecalho("\uE8B7", "Pastas", "Onde o DocMark guarda e para onde copia os arquivos."),
            Pasta("Pasta de dados do DocMark", _pDados,
                $"Histórico, PDFs, certidões, indicadores e configuração. Pode ser uma pasta de rede para compartilhar entre estações. Vazio = {AppPaths.DadosPadrao}. Requer reiniciar o programa."),
            Pasta("Sincronização das matrículas (NextCloud)", _pSync, "O botão “Sincronizar com NextCloud” substitui os TIFFs desta pasta."),
            Pasta("Pasta do indicador pessoal (serviço ONRIPS)", _pInd, "Destino do XML do indicador pessoal."),
            Pasta("Logs do serviço ONRIPS", _pLogs, "Origem dos logs do indicador pessoal.")), 22);
    }

    // --------------------------------------------------------- Aparência

    private Control PainelAparencia()
    {
        // Builds one theme card with a miniature window drawn from four hex colours: background,
        // sidebar, card and line.
        RadioButton Opcao(string modo, string titulo, string texto, string fundo, string lateral, string cartao, string linha)
        {
            var mini = new Grid { ColumnDefinitions = new ColumnDefinitions("34,*") };
            mini.Children.Add(new Border { Background = SolidColorBrush.Parse(lateral) });
            var conteudo = new StackPanel { Margin = new Thickness(12, 12, 12, 0) };
            conteudo.Children.Add(new Border { Height = 9, Width = 70, CornerRadius = new CornerRadius(4), HorizontalAlignment = HorizontalAlignment.Left, Background = SolidColorBrush.Parse(linha) });
            conteudo.Children.Add(new Border { Height = 44, CornerRadius = new CornerRadius(6), Margin = new Thickness(0, 10, 0, 0), Background = SolidColorBrush.Parse(cartao) });
            mini.Children.Add(Ui.Em(conteudo, 1));
            var vitrine = new Border { Height = 96, CornerRadius = new CornerRadius(8), Margin = new Thickness(0, 0, 0, 12), ClipToBounds = true, Background = SolidColorBrush.Parse(fundo), Child = mini };

            // The card matching the current `Tema.Modo` starts checked. The shared group keeps a
            // single choice among the three cards.
            var rb = new RadioButton { GroupName = "temaApp", IsChecked = Tema.Modo == modo, Tag = modo };
            rb.Classes.Add("OpcaoCartao");
            rb.Content = Ui.Pilha(0, vitrine, Ui.Texto(titulo, 14.5, "Tx", true),
                Ui.Com(Ui.Texto(texto, 12.5, "Mudo"), t => t.Margin = new Thickness(0, 2, 0, 0)));
            rb.IsCheckedChanged += (_, _) =>
            {
                // Skips the switch when the mode is already active, which covers the initial
                // check. Posting defers `Tema.Trocar` until the current event handler has
                // finished.
                if (rb.IsChecked == true && Tema.Modo != modo)
                    Avalonia.Threading.Dispatcher.UIThread.Post(() => Tema.Trocar(modo));
            };
            return rb;
        }

        var grade = new AdaptiveGrid { MinColumnWidth = 220, MaxColumns = 3 };
        // The argument order is mode, title, description, background, sidebar, card, line.
        grade.Children.Add(Opcao("claro", "Claro", "Fundo claro, ideal para ambientes bem iluminados.",
            "#F3F5F9", "#14213D", "#FFFFFF", "#C9D1DF"));
        grade.Children.Add(Opcao("escuro", "Escuro", "Cores escuras que cansam menos a vista.",
            "#0F1525", "#0A1020", "#172036", "#34405C"));
        grade.Children.Add(Opcao("auto", "Automático", "Acompanha o modo de cores do sistema.",
            "#F3F5F9", "#0A1020", "#172036", "#C9D1DF"));

        return Ui.Cartao(Ui.Pilha(0,
            Ui.Cabecalho("\uE790", "Tema", "A escolha vale para este computador e é aplicada na hora. Também dá para alternar pelo botão no canto superior direito."),
            grade), 22);
    }

    // --------------------------------------------------------- Licença

    private Control PainelLicenca()
    {
        // Both buttons talk to the license server and hand any invalid outcome to the main
        // window's activation screen.
        var barra = Ui.Barra(
            Ui.Botao("Confirmar agora", "\uE895", "BtnSecundario", async () =>
            {
                // When the license is not valid, the main window's activation flow takes over and
                // the panel is left as it was.
                var r = await Licenca.RevalidarAsync();
                if (!r.Valida)
                {
                    if (MainWindow.Instancia != null) await MainWindow.Instancia.ExigirAtivacao(r);
                    return;
                }
                AtualizarLicenca();
                // An offline result still counts as valid here, so the message says the stored
                // license continues to apply.
                Aviso(r.Offline ? "Sem conexão com o servidor: a licença guardada continua valendo." : "Licença confirmada com o servidor.",
                      r.Offline ? "Aviso" : "Ok");
            }),
            Ui.Botao("Desativar este computador", "\uE74D", "BtnSecundario", async () =>
            {
                // Asks for confirmation first, because deactivation frees this machine's slot and
                // stops the program here.
                if (!await Dialogo.Confirmar("Desativar este computador", "A vaga deste computador será liberada para que a chave possa ser usada em outro. O DocMark deixará de funcionar aqui até ser ativado de novo.", "Desativar", true)) return;
                // Only `ErroAtivacao` is caught here, and it aborts before the activation screen
                // is shown.
                try { await Licenca.DesativarAsync(); }
                catch (ErroAtivacao ex) { await Dialogo.Erro("Não foi possível desativar", ex.Message); return; }
                // After deactivation the main window is sent a no-license result carrying an
                // explanatory message.
                if (MainWindow.Instancia != null)
                    await MainWindow.Instancia.ExigirAtivacao(new ResultadoLicenca
                    {
                        Situacao = SituacaoLicenca.SemLicenca,
                        Mensagem = "Este computador foi desativado. Para voltar a usar o DocMark aqui, informe a chave de ativação."
                    });
            }));

        return Ui.Cartao(Ui.Pilha(0,
            Ui.Cabecalho("\uE8EC", "Licença de uso",
                "O DocMark confirma a licença com o servidor da EvvoTro ao abrir e a cada 24 horas; sem internet, funciona até 30 dias."),
            _licenca,
            Ui.Com(barra, b => b.Margin = new Thickness(0, 18, 0, 0))), 22);
    }

    /// <summary>
    /// Rebuilds the license summary from `Licenca.Atual`. It runs on every `Carregar` and after a
    /// successful revalidation.
    /// </summary>
    private void AtualizarLicenca()
    {
        _licenca.Children.Clear();
        var d = Licenca.Atual;
        // With no current license, only a warning is shown and the confirmation chip and details
        // grid are not added.
        if (d == null)
        {
            _licenca.Children.Add(Ui.Alerta("Nenhuma licença válida neste computador.", "Aviso"));
            return;
        }
        var g = new AdaptiveGrid { MinColumnWidth = 240, MaxColumns = 3 };
        void Linha(string rotulo, string? valor, bool mono = false)
        {
            // Blank values show an em dash, so every row keeps its label and value pair.
            var v = Ui.Texto(string.IsNullOrWhiteSpace(valor) ? "—" : valor, 14.5, "Tx", true);
            if (mono) v.FontFamily = Ui.Mono;
            g.Children.Add(Ui.Pilha(4, Ui.Texto(rotulo, 12.5, "Mudo", true), v));
        }
        Linha("Licenciado para", d.Cliente?.Nome);
        Linha("CPF/CNPJ", Formatos.Documento(d.Cliente?.Documento));
        Linha("CNS", d.Cliente?.Cns);
        Linha("Plano", d.PlanoTexto);
        Linha("Chave", d.ChaveMascarada, true);
        Linha("Computadores permitidos", d.Estacoes.ToString());
        Linha("Este computador", Environment.MachineName);
        // Dates are stored in UTC and shown in local time. A null date becomes null text and
        // therefore the em dash.
        Linha("Última confirmação", d.EmitidaEmUtc?.ToLocalTime().ToString("dd/MM/yyyy HH:mm"));
        Linha("Funciona sem internet até", d.RenovarAteUtc?.ToLocalTime().ToString("dd/MM/yyyy"));
        _licenca.Children.Add(Ui.Com(Ui.Chip("Licença ativa", "OkSuave", "Ok"), c => c.Margin = new Thickness(0, 0, 0, 16)));
        _licenca.Children.Add(g);
    }

    // --------------------------------------------------------- Sobre e migração

    private Control PainelSobre()
    {
        var atualiza = Ui.Cartao(Ui.Pilha(14,
            Ui.Cabecalho("\uE895", "Atualizações", $"Novas versões são publicadas em {Atualizador.BaseUrl}/"),
            Ui.Titulo($"EvvoTro DocMark {Atualizador.Texto(Atualizador.Atual)} para {SistemaAtual.Nome}", 20),
            Ui.Texto("Quando houver uma versão nova, um aviso aparece no topo do DocMark com a opção de baixar e instalar na hora.", 13.5, "Mudo"),
            _autoUpdate,
            Ui.Com(Ui.Botao("Verificar agora", "\uE895", "Btn", async () =>
            {
                if (MainWindow.Instancia != null) await MainWindow.Instancia.VerificarAtualizacao(true);
            }), b => b.HorizontalAlignment = HorizontalAlignment.Left)), 22);

        var migrar = Ui.Cartao(Ui.Pilha(14,
            Ui.Cabecalho("\uE8B5", "Importar do DocMark 2.0", "Traz CNS, chancela, timbrado, selador, histórico de TIFFs e PDFs, indicadores, logs e lotes."),
            Ui.Texto("Escolha a pasta “docmark” da instalação antiga (por exemplo, copiada do servidor Windows). Nada é apagado na origem.", 13.5, "Mudo"),
            Ui.Com(Ui.Botao("Escolher pasta e importar", "\uE838", "BtnSecundario", async () => await Importar()), b => b.HorizontalAlignment = HorizontalAlignment.Left),
            _logImport), 22);

        var pastas = Ui.Cartao(Ui.Pilha(12,
            Ui.Cabecalho("\uE946", "Arquivos do programa"),
            Ui.Barra(
                Ui.Botao("Abrir pasta de dados", "\uE838", "BtnSecundario", () =>
                {
                    // The data folder is created first so the shell always has an existing folder
                    // to open.
                    Directory.CreateDirectory(AppPaths.Dados);
                    Shell.MostrarNaPasta(AppPaths.Dados);
                }),
                Ui.Botao("Registro de erros", "\uE9F9", "BtnSecundario", async () =>
                {
                    // The error log lives in `AppPaths.Base`, not in the data folder. A missing
                    // file means nothing was logged, and an info dialog says so.
                    var log = Path.Combine(AppPaths.Base, "erros.log");
                    if (File.Exists(log)) Shell.Abrir(log);
                    else await Dialogo.Info("Sem erros registrados", "Nenhum erro foi registrado até agora.");
                }))), 22);

        return Ui.Pilha(20, atualiza, migrar, pastas);
    }

    /// <summary>
    /// Imports a chosen folder through `MigracaoDocMark2` and then reloads the form.
    /// </summary>
    private async Task Importar()
    {
        var pasta = await Arquivos.Pasta("Pasta do DocMark 2.0");
        if (pasta == null) return;
        // The folder must look like the expected layout before anything runs. Otherwise an error
        // names the subfolders that were searched for.
        if (!MigracaoDocMark2.PareceDocMark(pasta))
        {
            await Dialogo.Erro("Pasta não reconhecida", $"Não encontrei as pastas “carimbo-digital” ou “pdf-para-tiff” em {pasta}.");
            return;
        }
        _logImport.Text = "Importando…";
        var linhas = new List<string>();
        // `Progress<T>` is created on the UI thread, so its callback runs there and may update
        // `_logImport` even though the import reports from the thread pool. Each message is added
        // as a bullet line.
        var prog = new Progress<string>(s =>
        {
            linhas.Add("• " + s);
            _logImport.Text = string.Join(Environment.NewLine, linhas);
        });
        try
        {
            // The import runs on the thread pool. The form is reloaded only if it completes
            // without throwing.
            await Task.Run(() => MigracaoDocMark2.Importar(pasta, prog));
            // Reloading shows the imported values, including image thumbnails and positions, and
            // rebuilds the clerk rows.
            Carregar();
            await Dialogo.Sucesso("Importação concluída", "Os dados do DocMark 2.0 foram importados. Confira a posição da chancela em Carimbo e chancela.");
        }
        catch (Exception ex)
        {
            await Dialogo.Erro("Falha na importação", ex.Message);
        }
    }

    // --------------------------------------------------------- Dados

    private static int IndicePaginas(string v) => v == "primeira" ? 1 : v == "ultima" ? 2 : 0;
    /// <summary>
    /// `IndicePaginas` maps "primeira" to 1, "ultima" to 2 and any other text to 0. `ValorPaginas`
    /// is its inverse, and an index of -1 (no selection) saves as "todas".
    /// </summary>
    private static string ValorPaginas(int i) => i == 2 ? "ultima" : i == 1 ? "primeira" : "todas";

    /// <summary>
    /// Copies the whole configuration into the controls. Setting the position boxes raises
    /// `TextChanged`, which schedules a fresh preview.
    /// </summary>
    private void Carregar()
    {
        var c = Cfg.Atual;
        _nome.Text = c.Serventia.Nome;
        // Only the digits of the stored CNS are shown. `ExemploCnm` runs right after so the sample
        // matches.
        _cns.Text = Formatos.Digitos(c.Serventia.Cns);
        _cidade.Text = c.Serventia.Cidade;
        _uf.Text = c.Serventia.Uf;
        _oficial.Text = c.Serventia.Oficial;
        ExemploCnm();

        // Numbers are formatted with T, so `N` can parse them back into the same values in
        // `Salvar`.
        _cX.Text = T(c.Carimbo.X);
        _cY.Text = T(c.Carimbo.Y);
        _cFonte.Text = T(c.Carimbo.FonteTamanho);
        _cPrefixo.Text = c.Carimbo.Prefixo;
        _cNegrito.IsChecked = c.Carimbo.Negrito;
        _cPaginas.SelectedIndex = IndicePaginas(c.Carimbo.Paginas);

        var ass = c.Chancela.Assinatura;
        var lat = c.Chancela.Lateral;
        _aAtiva.IsChecked = ass.Ativa;
        _aX.Text = T(ass.X); _aY.Text = T(ass.Y); _aL.Text = T(ass.Largura);
        _lAtiva.IsChecked = lat.Ativa;
        _lX.Text = T(lat.X); _lY.Text = T(lat.Y); _lL.Text = T(lat.Largura);
        _chPaginas.SelectedIndex = IndicePaginas(c.Chancela.Paginas);
        // A missing or unreadable image file gives a null thumbnail instead of an error.
        _aMini.Source = Mini(AppPaths.Recurso(ass.Arquivo), 400);
        _lMini.Source = Mini(AppPaths.Recurso(lat.Arquivo), 400);

        // Only 150, 200 and 300 exist in the combo. Any other stored DPI is shown as 200.
        _dpi.SelectedItem = new[] { 150, 200, 300 }.Contains(c.Conversao.Dpi) ? c.Conversao.Dpi : 200;
        _modoPdf.SelectedIndex = c.Conversao.ModoPdf == "pb" ? 1 : 0;
        // A negative stored threshold means automatic. The slider then shows 160 and is disabled.
        _limiarAuto.IsChecked = c.Conversao.Limiar < 0;
        _limiar.Value = c.Conversao.Limiar < 0 ? 160 : c.Conversao.Limiar;
        _limiar.IsEnabled = c.Conversao.Limiar >= 0;
        // Set explicitly because the slider's handler runs only when the value actually changes.
        // If the loaded value equals the current one, the label would otherwise stay blank.
        _limiarTxt.Text = "Limiar manual: " + (int)_limiar.Value + " (quanto maior, mais escuro fica o resultado).";
        _pontilhado.IsChecked = c.Conversao.Pontilhado;
        _jpeg.Value = c.Conversao.JpegQualidade;

        _usarTimbrado.IsChecked = c.Certidao.UsarTimbrado;
        _tMini.Source = Mini(AppPaths.Recurso(c.Certidao.TimbradoArquivo), 300);
        _orgao.Text = c.Certidao.Orgao;
        _livro.Text = c.Certidao.Livro;
        _tabela.SelectedItem = c.Certidao.TabelaPadrao;

        _sUrl.Text = c.Selador.UrlBase;
        _sPorta.Text = c.Selador.Porta;
        _sUsuario.Text = c.Selador.Usuario;
        _sClient.Text = c.Selador.ClientId;
        // The password comes from `Cfg.SenhaSelador` rather than from `Cfg.Atual`.
        _sSenha.Text = Cfg.SenhaSelador;

        // Rows are cleared before rebuilding, so reloading never duplicates clerks.
        _escreventes.Children.Clear();
        foreach (var e in c.Escreventes) LinhaEscrevente(e);
        // An empty clerk list still gets one blank row to type into.
        if (c.Escreventes.Count == 0) LinhaEscrevente(new Escrevente());
        // The station combo gets a copy of the list. Later row edits do not change it until a save
        // rebuilds it.
        _escEstacao.ItemsSource = c.Escreventes.ToList();
        _escEstacao.SelectedItem = Cfg.EscreventeAtual;

        _pDados.Text = Cfg.Local.PastaDados;
        _pSync.Text = c.Pastas.SyncMatriculas;
        _pInd.Text = c.Pastas.SyncIndicador;
        _pLogs.Text = c.Pastas.LogsOnrips;
        _autoUpdate.IsChecked = Cfg.Local.VerificarAtualizacoes;
        AtualizarLicenca();
    }

    /// <summary>
    /// Trimmed text of a box, with null treated as empty.
    /// </summary>
    private static string Tx(TextBox t) => (t.Text ?? "").Trim();

    /// <summary>
    /// Validates, writes every field into `Cfg.Atual` and `Cfg.Local`, and persists both. It
    /// returns true only when both saves succeed, and the test-connection button depends on that
    /// result.
    /// </summary>
    private async Task<bool> Salvar()
    {
        var c = Cfg.Atual;
        var cns = Formatos.Digitos(_cns.Text);
        // An empty CNS is accepted. Any other length than 6 switches to the Serventia tab, shows
        // an error and returns before any field is written.
        if (cns.Length != 0 && cns.Length != 6)
        {
            _abas["serventia"].IsChecked = true;
            await Dialogo.Erro("CNS inválido", "O CNS precisa ter exatamente 6 dígitos.");
            return false;
        }
        c.Serventia.Nome = Tx(_nome);
        c.Serventia.Cns = cns;
        c.Serventia.Cidade = Tx(_cidade);
        // The state abbreviation is stored trimmed and upper-cased, so "ma " becomes "MA".
        c.Serventia.Uf = Tx(_uf).ToUpperInvariant();
        c.Serventia.Oficial = Tx(_oficial);

        c.Carimbo.X = N(_cX, 146);
        c.Carimbo.Y = N(_cY, 2.5);
        // The font size is clamped to at least 5 pt. For example, a typed 2 is saved as 5, while
        // an unparseable value falls back to 10.
        c.Carimbo.FonteTamanho = Math.Max(5, N(_cFonte, 10));
        c.Carimbo.Prefixo = _cPrefixo.Text ?? "";
        c.Carimbo.Negrito = _cNegrito.IsChecked == true;
        c.Carimbo.Paginas = ValorPaginas(_cPaginas.SelectedIndex);

        c.Chancela.Assinatura.Ativa = _aAtiva.IsChecked == true;
        c.Chancela.Assinatura.X = N(_aX, 190);
        c.Chancela.Assinatura.Y = N(_aY, 2);
        // Image widths are clamped to at least 1 mm so a zero or negative width never reaches the
        // configuration.
        c.Chancela.Assinatura.Largura = Math.Max(1, N(_aL, 18));
        c.Chancela.Lateral.Ativa = _lAtiva.IsChecked == true;
        c.Chancela.Lateral.X = N(_lX, 5);
        c.Chancela.Lateral.Y = N(_lY, 200);
        c.Chancela.Lateral.Largura = Math.Max(1, N(_lL, 10));
        c.Chancela.Paginas = ValorPaginas(_chPaginas.SelectedIndex);

        // The pattern match falls back to 200 dpi when nothing is selected.
        c.Conversao.Dpi = _dpi.SelectedItem is int d ? d : 200;
        c.Conversao.ModoPdf = _modoPdf.SelectedIndex == 1 ? "pb" : "cor";
        // Automatic threshold is stored as -1, the negative value that `Carregar` reads back as
        // automatic.
        c.Conversao.Limiar = _limiarAuto.IsChecked == true ? -1 : (int)_limiar.Value;
        c.Conversao.Pontilhado = _pontilhado.IsChecked == true;
        c.Conversao.JpegQualidade = (int)_jpeg.Value;

        c.Certidao.UsarTimbrado = _usarTimbrado.IsChecked == true;
        c.Certidao.Orgao = Tx(_orgao);
        c.Certidao.Livro = Tx(_livro);
        // With no fee table selected, a fixed default table name is stored.
        c.Certidao.TabelaPadrao = _tabela.SelectedItem as string ?? "2026";

        c.Selador.UrlBase = Tx(_sUrl);
        c.Selador.Porta = Tx(_sPorta);
        c.Selador.Usuario = Tx(_sUsuario);
        // An empty Client ID is stored as "selador".
        c.Selador.ClientId = Tx(_sClient).Length == 0 ? "selador" : Tx(_sClient);

        // Rebuilds the clerk list from the row grids in on-screen order. Rows with a blank name
        // are dropped.
        var novos = new List<Escrevente>();
        foreach (var linha in _escreventes.Children.OfType<Grid>())
        {
            // Relies on the row layout from `LinhaEscrevente`: index 0 is the name box and index 1
            // the job-title box.
            var cx = linha.Children.OfType<TextBox>().ToList();
            var nome = (cx[0].Text ?? "").Trim();
            if (nome.Length == 0) continue;
            // The Tag keeps an existing clerk's Id. Otherwise a new GUID in "N" format (32 hex
            // digits, no hyphens) is assigned.
            novos.Add(new Escrevente { Id = (linha.Tag as string) ?? Guid.NewGuid().ToString("N"), Nome = nome, Cargo = (cx[1].Text ?? "").Trim() });
        }
        c.Escreventes = novos;

        c.Pastas.SyncMatriculas = Tx(_pSync);
        c.Pastas.SyncIndicador = Tx(_pInd);
        c.Pastas.LogsOnrips = Tx(_pLogs);

        // Compares the trimmed old and new data folders ordinally, so a change in letter case also
        // counts as a change.
        bool mudouDados = !string.Equals((Cfg.Local.PastaDados ?? "").Trim(), Tx(_pDados), StringComparison.Ordinal);
        Cfg.Local.VerificarAtualizacoes = _autoUpdate.IsChecked == true;
        Cfg.SenhaSelador = _sSenha.Text ?? "";
        // The station's default clerk changes only when an `Escrevente` is selected. An empty
        // selection keeps the previous Id.
        if (_escEstacao.SelectedItem is Escrevente es) Cfg.Local.EscreventeId = es.Id;

        try
        {
            // The shared configuration is saved before the new data folder is recorded locally.
            // The folder setting changes only if this save succeeds, and the message asks for a
            // restart.
            Cfg.Salvar();
            // The new folder goes into the local settings just before `SalvarLocal` persists them.
            if (mudouDados) Cfg.Local.PastaDados = Tx(_pDados);
            Cfg.SalvarLocal();
            // The station combo is rebuilt from the saved list so it shows renamed, added and
            // removed clerks.
            _escEstacao.ItemsSource = c.Escreventes.ToList();
            _escEstacao.SelectedItem = Cfg.EscreventeAtual;
            Aviso(mudouDados ? "Configurações salvas. Reinicie o DocMark para usar a nova pasta de dados." : "Configurações salvas.", "Ok");
            return true;
        }
        catch (Exception ex)
        {
            await Dialogo.Erro("Não foi possível salvar", ex.Message);
            return false;
        }
    }
}
