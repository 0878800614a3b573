/*
 * Shows a page viewer over a list of labels, loading each page's bitmap through the caller's
 * delegate on a background task and caching it by index. Ir clamps the index, updates the buttons
 * and title, reuses or loads the bitmap, and then applies the current zoom mode. Two modes share
 * _escala. In fit mode (_ajustar) the scale is recomputed from the viewport on every resize. Any
 * manual zoom, from the buttons, keys, Ctrl/Cmd+wheel or double-click, clamps the scale to
 * 10%–400% and turns fit off. A version counter discards stale results when the user pages
 * quickly, and closing disposes every cached bitmap.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;

namespace ObreTro.Controls;

/// <summary>
/// Janela modal para visualizar uma página (miniatura) em tamanho maior, com zoom e
/// navegação entre páginas. O carregamento da imagem é feito pelo chamador (via delegate)
/// e guardado em cache.
/// </summary>
public sealed class JanelaPagina : Window
{
    private readonly IList<string> _rotulos;
    /// <summary>
    /// Called with a page index on a thread-pool thread; a null return or an exception both end as
    /// a "could not load" title.
    /// </summary>
    private readonly Func<int, Bitmap?> _carregar;

    private readonly Image _img;
    private readonly LayoutTransformControl _zoom;
    private readonly ScrollViewer _rolagem;
    private readonly TextBlock _titulo;
    private readonly TextBlock _zoomTxt;
    private readonly Button _ant;
    private readonly Button _prox;
    /// <summary>
    /// Holds every bitmap loaded successfully until the window closes, when they are disposed;
    /// nothing is evicted earlier.
    /// </summary>
    private readonly Dictionary<int, Bitmap> _cache = new();
    private int _indice;
    /// <summary>
    /// Bumped on each Ir call; a load compares its captured value after the await to learn whether
    /// a newer request superseded it.
    /// </summary>
    private int _versao;
    /// <summary>
    /// True while the scale follows the viewport size; every call to Zoom sets it false.
    /// </summary>
    private bool _ajustar = true;

    public JanelaPagina(IList<string> rotulos, int indice, Func<int, Bitmap?> carregar, string titulo = "Página")
    {
        _rotulos = rotulos;
        _indice = indice;
        _carregar = carregar;

        Title = titulo;
        Background = Ui.B("Visor");
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        Width = 1100;
        Height = 820;
        ShowInTaskbar = false;

        // Width and Height are later set to the bitmap's pixel size, so Fill keeps the natural
        // size and all scaling comes from the transform parent.
        _img = new Image { Stretch = Stretch.Fill };
        RenderOptions.SetBitmapInterpolationMode(_img, BitmapInterpolationMode.HighQuality);

        // botões da barra (círculos escuros no estilo do visor)
        _ant = Bt("\uE76B", "Página anterior (←)", () => Ir(_indice - 1));
        _prox = Bt("\uE76C", "Próxima página (→)", () => Ir(_indice + 1));

        _titulo = new TextBlock { FontSize = 15, FontWeight = FontWeight.SemiBold, Foreground = Brushes.White, VerticalAlignment = VerticalAlignment.Center };
        _zoomTxt = new TextBlock { Foreground = Brushes.White, VerticalAlignment = VerticalAlignment.Center, MinWidth = 52, TextAlignment = TextAlignment.Center };

        var barra = new Grid { Background = new SolidColorBrush(Color.FromArgb(235, 14, 20, 36)), ColumnDefinitions = new ColumnDefinitions("*,Auto") };

        var esquerda = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(16, 10), Spacing = 4 };
        esquerda.Children.Add(_ant);
        esquerda.Children.Add(_prox);
        esquerda.Children.Add(new Avalonia.Controls.Border { Width = 10 });
        esquerda.Children.Add(_titulo);

        var direita = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(16, 10), Spacing = 4 };
        // Each press divides or multiplies by 1.25, e.g. 100% → 80% or 125%; Zoom then clamps the
        // result.
        direita.Children.Add(Bt("\uE71F", "Diminuir zoom (−)", () => Zoom(_escala / 1.25)));
        direita.Children.Add(_zoomTxt);
        direita.Children.Add(Bt("\uE8A3", "Aumentar zoom (+)", () => Zoom(_escala * 1.25)));
        direita.Children.Add(Bt("\uE9A6", "Ajustar à janela (0)", () => { _ajustar = true; Ajustar(); }));
        direita.Children.Add(Bt("\uE71E", "Tamanho real (1)", () => Zoom(1)));
        direita.Children.Add(Bt("\uE711", "Fechar (Esc)", Close));

        barra.Children.Add(esquerda);
        Grid.SetColumn(direita, 1);
        barra.Children.Add(direita);

        _zoom = new LayoutTransformControl { Child = _img, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
        _rolagem = new ScrollViewer
        {
            HorizontalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Auto,
            VerticalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Auto,
            Content = _zoom
        };

        var dock = new DockPanel();
        DockPanel.SetDock(barra, Dock.Top);
        dock.Children.Add(barra);
        dock.Children.Add(_rolagem);
        Content = dock;

        // "ajustar" acompanha o redimensionamento da janela
        _rolagem.PropertyChanged += (_, e) =>
        {
            // Bounds changes on every resize, so fit mode refits continuously, while a manual zoom
            // ignores resizes.
            if (e.Property == Visual.BoundsProperty && _ajustar) Ajustar();
        };

        // roda do mouse com Ctrl (ou Cmd): zoom
        _rolagem.AddHandler(InputElement.PointerWheelChangedEvent, (_, e) =>
        {
            // Tunnel routing sees the wheel before the ScrollViewer does; without Ctrl or Meta the
            // event is left unhandled and scrolls normally.
            if ((e.KeyModifiers & (KeyModifiers.Control | KeyModifiers.Meta)) == 0) return;
            // One notch scales by 1.15 or by its inverse, so a notch in and a notch out return to
            // the same scale unless clamping intervened.
            Zoom(_escala * (e.Delta.Y > 0 ? 1.15 : 1 / 1.15));
            e.Handled = true;
        }, RoutingStrategies.Tunnel, handledEventsToo: false);

        // clique duplo na página: alterna ajuste/100%
        _img.PointerPressed += (_, e) =>
        {
            if (e.ClickCount != 2) return;
            // From fit mode this jumps to 100%; from any manual zoom it returns to fit.
            if (_ajustar) Zoom(1); else { _ajustar = true; Ajustar(); }
        };

        KeyDown += (_, e) =>
        {
            switch (e.Key)
            {
                case Key.Escape: Close(); break;
                case Key.Left: case Key.PageUp: Ir(_indice - 1); break;
                case Key.Right: case Key.PageDown: Ir(_indice + 1); break;
                case Key.Add: case Key.OemPlus: Zoom(_escala * 1.25); break;
                case Key.Subtract: case Key.OemMinus: Zoom(_escala / 1.25); break;
                case Key.D0: case Key.NumPad0: _ajustar = true; Ajustar(); break;
                case Key.D1: case Key.NumPad1: Zoom(1); break;
                // Unlisted keys return before Handled is set, so they keep propagating.
                default: return;
            }
            e.Handled = true;
        };

        // Loading starts once the window is shown; Ajustar returns early while the viewer has no
        // width, and the Bounds handler refits when it gets one.
        Opened += (_, _) => Ir(_indice);
        // The source is cleared before disposal so the image no longer references a disposed
        // bitmap.
        Closed += (_, _) => { _img.Source = null; foreach (var b in _cache.Values) b.Dispose(); _cache.Clear(); };
    }

    private double _escala = 1;

    private async void Ir(int i)
    {
        if (_rotulos.Count == 0) return;
        // With 5 labels, Ir(7) shows index 4 and Ir(-1) shows index 0.
        i = Math.Max(0, Math.Min(_rotulos.Count - 1, i));
        _indice = i;

        _ant.IsEnabled = i > 0;
        _prox.IsEnabled = i < _rotulos.Count - 1;
        _titulo.Text = $"{_rotulos[i]}   ·   {i + 1} de {_rotulos.Count}";

        var versao = ++_versao;
        Bitmap? bmp;
        if (!_cache.TryGetValue(i, out bmp))
        {
            _img.Source = null; _titulo.Text += "   ·   carregando…";
            try { bmp = await Task.Run(() => _carregar(i)); }
            catch (Exception ex) { App.Registrar(ex); bmp = null; }   // uma página problemática não pode fechar o visor
            // Stored even when the request is stale, so the work is kept; null is not cached, so
            // revisiting a failed page retries it.
            if (bmp is not null) _cache[i] = bmp;
            // Leaves the image and title to the newer request that owns them now.
            if (versao != _versao) return; // outra página foi pedida nesse meio-tempo
            _titulo.Text = $"{_rotulos[i]}   ·   {i + 1} de {_rotulos.Count}" + (bmp is null ? "   ·   não foi possível carregar" : "");
        }

        _img.Source = bmp;
        // dimensão natural da página
        if (bmp is not null) _img.Width = bmp.PixelSize.Width;
        if (bmp is not null) _img.Height = bmp.PixelSize.Height;
        if (_ajustar) Ajustar(); else AtualizarZoomTexto();
        // Each page opens scrolled to the top-left corner.
        _rolagem.Offset = new Vector(0, 0);
    }

    private void Ajustar()
    {
        if (_img.Source is not Bitmap bmp || _rolagem.Bounds.Width <= 0) return;
        // com LayoutTransformControl, Width/Height são o tamanho do layout pré-transformação,
        // ou seja, o natural da página em pixels.
        // "ajustar": escala para a página toda caber na área visível
        var f = Math.Min((_rolagem.Bounds.Width - 24) / bmp.PixelSize.Width, (_rolagem.Bounds.Height - 24) / bmp.PixelSize.Height);
        // A viewport under 24 px would give a zero or negative factor; the 0.05 floor prevents
        // that and sits below Zoom's 0.1 floor.
        Aplicar(Math.Max(0.05, f));
    }

    private void Zoom(double f)
    {
        _ajustar = false;
        Aplicar(Math.Max(0.1, Math.Min(4, f)));
    }

    private void Aplicar(double f)
    {
        _escala = f;
        // LayoutTransform scales the layout size too, so the ScrollViewer measures the scaled
        // extent and shows scroll bars when it overflows.
        _zoom.LayoutTransform = new ScaleTransform(f, f);
        AtualizarZoomTexto();
    }

    private void AtualizarZoomTexto() => _zoomTxt.Text = $"{Math.Round(_escala * 100)}%";

    /// <summary>Botão-círculo escuro da barra do visor (anterior, próxima, zoom...).</summary>
    internal static Button Bt(string glifo, string dica, Action a)
    {
        var b = new Button
        {
            Content = new Icone(glifo, 15) { Foreground = Brushes.White },
            Width = 38, Height = 38, Padding = new Thickness(0),
            Background = new SolidColorBrush(Color.FromArgb(40, 255, 255, 255)),
            BorderThickness = new Thickness(0), CornerRadius = new CornerRadius(8),
            HorizontalContentAlignment = HorizontalAlignment.Center, VerticalContentAlignment = VerticalAlignment.Center,
            Cursor = Ui.Mao
        };
        ToolTip.SetTip(b, dica);
        b.Click += (_, _) => a();
        return b;
    }
}
