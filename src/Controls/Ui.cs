/*
 * Builds the screens' controls in code: text blocks, buttons, fields, cards, alerts, empty states
 * and grid-based table rows. Colors come from B, which reads the brush for the current theme
 * variant when a control is created, so controls keep those brushes afterwards. Most helpers
 * return the control they make, so calls chain with Em, which sets the Grid column, and Com, which
 * applies a setup action. Lista draws each item with a row function, and Linha and CabecalhoTabela
 * share one column spec so that headers align with rows.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;

namespace ObreTro.Controls;

/// <summary>O kit de que as telas são feitas: textos, botões, cartões, tabelas, campos.
/// As cores vêm de <see cref="B"/> (tema atual); ao trocar o tema a janela é recriada.</summary>
public static class Ui
{
    /// <summary>
    /// Fallback gray that B returns when there is no application or when the name does not resolve
    /// to a brush.
    /// </summary>
    private static readonly IBrush Neutro = new SolidColorBrush(Color.Parse("#808080"));

    /// <summary>O pincel com esse nome no tema atual (ver <see cref="Tema"/>).</summary>
    public static IBrush B(string nome)
    {
        var app = Application.Current;
        // Searches the application resources, including the theme dictionaries, for the actual
        // variant. A value under the name that is not a brush also falls back to gray.
        if (app != null && app.TryGetResource(nome, app.ActualThemeVariant, out var v) && v is IBrush b) return b;
        return Neutro;
    }

    /// <summary>
    /// A comma-separated list of fallback font families.
    /// </summary>
    public static readonly FontFamily Mono = new("Cascadia Mono,Consolas,DejaVu Sans Mono,monospace");
    public static readonly Cursor Mao = new(StandardCursorType.Hand);
    /// <summary>
    /// Computed on each access, so it reflects whether the theme is dark at that moment.
    /// </summary>
    public static BoxShadows Sombra => BoxShadows.Parse(Tema.Escuro ? "0 2 8 0 #40000000" : "0 1 4 0 #14182A4D");
    public static BoxShadows SombraPapel => BoxShadows.Parse(Tema.Escuro ? "0 4 18 0 #66000000" : "0 3 14 0 #2E182A4D");

    // ------------------------------------------------------------ utilidades

    // Em/Com também como chamada simples (using static Ui não enxerga métodos de extensão);
    // as extensões x.Em(1) / x.Com(...) ficam em UiExtensoes.
    public static T Em<T>(T c, int coluna) where T : Control => c.Em(coluna);
    public static T Com<T>(T c, Action<T> a) where T : Control => c.Com(a);

    public static StackPanel Pilha(double espaco, params Control[] filhos)
    {
        var p = new StackPanel { Spacing = espaco };
        // Null entries are skipped, so callers can pass a control that may be null.
        foreach (var f in filhos) if (f != null) p.Children.Add(f);
        return p;
    }

    /// <summary>
    /// Horizontal scrolling is disabled, so content is measured to the viewport width and wrapped
    /// text wraps instead of widening the view.
    /// </summary>
    public static ScrollViewer Rolagem(Control c) => new()
    {
        Content = c,
        VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
        HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled
    };

    // ------------------------------------------------------------ textos

    /// <summary>Texto com o pincel <paramref name="role"/>. center alinha ao centro na vertical
    /// (ao lado de botões); selecionável devolve um SelectableTextBlock.</summary>
    public static TextBlock Texto(string texto, double tamanho = 14, string role = "Tx", bool bold = false,
        bool wrap = true, bool center = false, bool conteudoSelecionavel = false)
    {
        // SelectableTextBlock derives from TextBlock, so both branches fit the return type.
        var t = conteudoSelecionavel ? new SelectableTextBlock() : new TextBlock();
        t.Text = texto;
        t.FontSize = tamanho;
        t.Foreground = B(role);
        if (bold) t.FontWeight = FontWeight.SemiBold;
        t.TextWrapping = wrap ? TextWrapping.Wrap : TextWrapping.NoWrap;
        // Without wrapping, overflowing text is cut with an ellipsis.
        if (!wrap) t.TextTrimming = TextTrimming.CharacterEllipsis;
        if (center) t.VerticalAlignment = VerticalAlignment.Center;
        return t;
    }

    public static TextBlock Titulo(string texto, double tamanho = 20) => new()
    {
        Text = texto, FontSize = tamanho, FontWeight = FontWeight.SemiBold,
        Foreground = B("Tx"), TextWrapping = TextWrapping.Wrap
    };

    public static Icone Icone(string glifo, double tamanho, string cor = "Tx")
        => new(glifo, tamanho) { Foreground = B(cor) };

    // ------------------------------------------------------------ botões

    /// <summary>Botão com ícone opcional. classes: "Btn", "BtnSecundario", "BtnPerigo"… (separadas por espaço).</summary>
    public static Button Botao(string texto, string? glifo = null, string classes = "Btn", Action? acao = null)
    {
        var b = new Button { Content = texto };
        // Qualified because this class has a method named Icone. When no icon font exists, the
        // button keeps plain text instead of showing a blank gap.
        if (glifo != null && ObreTro.Controls.Icone.Disponivel)
        {
            var p = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
            p.Children.Add(new Icone(glifo, 15));
            p.Children.Add(new TextBlock { Text = texto, VerticalAlignment = VerticalAlignment.Center });
            b.Content = p;
        }
        // Extra spaces are tolerated: "Btn  BtnPerigo" gives two classes.
        b.Classes.AddRange(classes.Split(' ', StringSplitOptions.RemoveEmptyEntries));
        if (acao != null) b.Click += (_, _) => acao();
        return b;
    }

    /// <summary>Botão quadrado só com ícone e dica; negativo = ação destrutiva (vermelho).</summary>
    public static Button BotaoIcone(string glifo, string dica, Action acao, bool negativo = false)
    {
        // Unlike Botao, this adds the icon even without icon fonts; Icone then stays blank but
        // keeps its full size.
        var b = new Button { Content = new Icone(glifo, 15) { HorizontalAlignment = HorizontalAlignment.Center } };
        b.Classes.Add("BtnIcone");
        if (negativo) b.Classes.Add("BtnIconePerigo");
        ToolTip.SetTip(b, dica);
        b.Click += (_, _) => acao();
        return b;
    }

    public static WrapPanel Barra(params Control[] itens)
    {
        var w = new WrapPanel { Margin = new Thickness(0, 0, 0, 8) };
        foreach (var i in itens)
        {
            // Each item's margin is overwritten to give 8 pixels to the right and below inside the
            // wrap panel.
            i.Margin = new Thickness(0, 0, 8, 8);
            w.Children.Add(i);
        }
        return w;
    }

    // ------------------------------------------------------------ campos

    public static TextBox Caixa(string texto = "", string? hint = null, bool soNumero = false)
    {
        var t = new TextBox { Text = texto, Watermark = hint, HorizontalAlignment = HorizontalAlignment.Stretch };
        if (soNumero)
            t.TextChanged += (_, _) =>
            {
                // Removes every non-digit after each edit. For example, "12a3" with the caret
                // after the a (index 3) becomes "123"; one character is gone, so the caret moves
                // to 2, between the 2 and the 3.
                var s = t.Text ?? "";
                var d = new string(s.Where(char.IsDigit).ToArray());
                // Returns early when nothing was removed; setting Text below raises TextChanged
                // again, and that second call stops here.
                if (d == s) return;
                int pos = t.CaretIndex - (s.Length - d.Length);
                t.Text = d;
                // Clamped to the new text so the caret index never falls outside it.
                t.CaretIndex = Math.Clamp(pos, 0, d.Length);
            };
        return t;
    }

    /// <summary>
    /// The label is the same in both states.
    /// </summary>
    public static ToggleSwitch Chave(string texto, bool valor = false)
        => new() { OnContent = texto, OffContent = texto, IsChecked = valor };

    /// <summary>
    /// Displays dates as dd/MM/yyyy instead of the culture's default format.
    /// </summary>
    public static CalendarDatePicker Data(DateTime? data) => new()
    {
        SelectedDate = data,
        SelectedDateFormat = CalendarDatePickerFormat.Custom,
        CustomDateFormatString = "dd/MM/yyyy",
        Watermark = "dd/mm/aaaa",
        HorizontalAlignment = HorizontalAlignment.Stretch
    };

    /// <summary>Rótulo em cima, o controle e uma dica opcional embaixo.</summary>
    public static StackPanel Campo(string rotulo, Control controle, string? dica = null)
    {
        // The label is small, bold, unwrapped and muted; the hint is added only when it is not
        // empty.
        var p = Pilha(6, Texto(rotulo, 12.5, "Mudo", true, false), controle);
        if (!string.IsNullOrEmpty(dica)) p.Children.Add(Texto(dica, 12, "Mudo"));
        return p;
    }

    // ------------------------------------------------------------ blocos

    public static Border Cartao(Control filho, double padding = 20) => new()
    {
        Background = B("Superficie"), BorderBrush = B("Linha"), BorderThickness = new Thickness(1),
        CornerRadius = new CornerRadius(12), Padding = new Thickness(padding), BoxShadow = Sombra, Child = filho
    };

    /// <summary>Ícone num quadrado suave (fundo <c>cor + "Suave"</c>).</summary>
    private static Border Quadrado(string glifo, double lado, string cor) => new()
    {
        Width = lado, Height = lado, CornerRadius = new CornerRadius(lado / 4), VerticalAlignment = VerticalAlignment.Top,
        Background = B(cor + "Suave"),
        Child = Icone(glifo, lado * 0.47, cor).Com(i => i.HorizontalAlignment = HorizontalAlignment.Center)
    };

    /// <summary>Cabeçalho de cartão: ícone, título, subtítulo e uma ação à direita.</summary>
    public static Control Cabecalho(string glifo, string titulo, string? subtitulo = null, Control? acao = null)
    {
        // The icon and the action take their own width, and the text column takes the rest.
        var g = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto"), Margin = new Thickness(0, 0, 0, 16) };
        g.Children.Add(Quadrado(glifo, 36, "Acento"));
        var textos = Pilha(2, Titulo(titulo, 16));
        // The subtitle line is added only when one is given.
        if (!string.IsNullOrEmpty(subtitulo)) textos.Children.Add(Texto(subtitulo, 13, "Mudo"));
        textos.Margin = new Thickness(12, 0, 12, 0);
        textos.VerticalAlignment = VerticalAlignment.Center;
        g.Children.Add(textos.Em(1));
        if (acao != null)
        {
            // The alignment and column of the control passed in are changed in place.
            acao.VerticalAlignment = VerticalAlignment.Center;
            g.Children.Add(acao.Em(2));
        }
        return g;
    }

    /// <summary>
    /// A one-pixel line with 18 pixels of space above and below.
    /// </summary>
    public static Control Separador() => new Border { Height = 1, Background = B("Linha"), Margin = new Thickness(0, 18) };

    /// <summary>Faixa de aviso. tipo: Acento, Aviso, Perigo ou Ok.</summary>
    public static Border Alerta(string texto, string tipo = "Acento", Control? acao = null)
    {
        var g = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto") };
        // The icon is top-aligned with a small offset so that it stays beside the first line when
        // the text wraps.
        g.Children.Add(Icone(Glifo(tipo), 17, tipo).Com(i => { i.Margin = new Thickness(0, 1, 12, 0); i.VerticalAlignment = VerticalAlignment.Top; }));
        g.Children.Add(Texto(texto, 13.5, "Tx").Com(t => t.VerticalAlignment = VerticalAlignment.Center).Em(1));
        if (acao != null)
        {
            acao.Margin = new Thickness(12, 0, 0, 0);
            acao.VerticalAlignment = VerticalAlignment.Center;
            g.Children.Add(acao.Em(2));
        }
        // The background uses tipo + "Suave" and a 4-pixel left bar uses the tipo brush, so tipo
        // must be a palette name that has a Suave variant, or B falls back to gray.
        return new Border
        {
            Background = B(tipo + "Suave"), BorderBrush = B(tipo), BorderThickness = new Thickness(4, 0, 0, 0),
            CornerRadius = new CornerRadius(8), Padding = new Thickness(14, 12), Child = g
        };
    }

    /// <summary>O ícone de cada tipo de aviso.</summary>
    internal static string Glifo(string tipo) => tipo switch
    {
        "Perigo" => "\uE783", "Aviso" => "\uE7BA", "Ok" => "\uE73E", _ => "\uE946"
    };

    /// <summary>
    /// fundo and cor are palette names resolved through B.
    /// </summary>
    public static Border Chip(string texto, string fundo, string cor) => new()
    {
        Background = B(fundo), CornerRadius = new CornerRadius(10), Padding = new Thickness(10, 3),
        HorizontalAlignment = HorizontalAlignment.Left, VerticalAlignment = VerticalAlignment.Center,
        Child = new TextBlock { Text = texto, FontSize = 12, FontWeight = FontWeight.SemiBold, Foreground = B(cor) }
    };

    /// <summary>Cartão de número. O filho é uma pilha cujo item [1] é o valor (InicioView o atualiza).</summary>
    public static Border Estatistica(string glifo, string valor, string rotulo, string cor)
        => Cartao(Pilha(0,
            Quadrado(glifo, 36, cor).Com(q => { q.HorizontalAlignment = HorizontalAlignment.Left; q.Margin = new Thickness(0, 0, 0, 12); }),
            Titulo(valor, 26).Com(t => t.TextWrapping = TextWrapping.NoWrap),
            Texto(rotulo, 13, "Mudo")), 18);

    /// <summary>Estado vazio de uma lista.</summary>
    public static Control Vazio(string glifo, string titulo, string texto)
    {
        var p = Pilha(6,
            new Border
            {
                Width = 56, Height = 56, CornerRadius = new CornerRadius(28), Background = B("SuperficieAlt"),
                HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness(0, 0, 0, 6),
                Child = Icone(glifo, 24, "Mudo").Com(i => i.HorizontalAlignment = HorizontalAlignment.Center)
            },
            Titulo(titulo, 15).Com(t => t.TextAlignment = TextAlignment.Center),
            Texto(texto, 13, "Mudo").Com(t => t.TextAlignment = TextAlignment.Center));
        // Centred, capped at 420 pixels wide, with 36 pixels of space above and below.
        p.HorizontalAlignment = HorizontalAlignment.Center;
        p.MaxWidth = 420;
        p.Margin = new Thickness(0, 36);
        return p;
    }

    // ------------------------------------------------------------ tabelas

    /// <summary>Lista em linhas (estilo "Linhas" do App.axaml), cada item desenhado por <paramref name="linha"/>.</summary>
    public static ListBox Lista<T>(Func<T, Control> linha)
    {
        // A null item gets an empty Panel. Recycling is off, so each item gets a fresh control
        // from linha.
        var l = new ListBox { ItemTemplate = new FuncDataTemplate<T>((x, _) => x is null ? new Panel() : linha(x), false) };
        l.Classes.Add("Linhas");
        return l;
    }

    /// <summary>Linha de tabela. Cada coluna é (peso, largura): peso &gt; 0 é proporcional com largura
    /// mínima; peso 0 é fixa em pixels.</summary>
    public static Grid Linha((double, double)[] colunas)
    {
        // Example with the Cols of JanelaXml: (2.2, 120) becomes a 2.2-star column at least 120
        // pixels wide, and (1.4, 0) becomes a 1.4-star column with no minimum; (0, 40) would be a
        // fixed 40-pixel column.
        var g = new Grid { Margin = new Thickness(8, 10) };
        foreach (var (peso, largura) in colunas)
            g.ColumnDefinitions.Add(peso > 0
                ? new ColumnDefinition(new GridLength(peso, GridUnitType.Star)) { MinWidth = largura }
                : new ColumnDefinition(new GridLength(largura, GridUnitType.Pixel)));
        return g;
    }

    public static Grid CabecalhoTabela(params (string, double, double)[] colunas)
    {
        // Reuses Linha with the same weights and widths, so the header columns match rows built
        // from the same values.
        var g = Linha(colunas.Select(c => (c.Item2, c.Item3)).ToArray());
        // Keeps the rows' horizontal margin of 8 but drops the top margin.
        g.Margin = new Thickness(8, 0, 8, 10);
        for (int i = 0; i < colunas.Length; i++)
            g.Children.Add(Texto(colunas[i].Item1, 12, "Mudo", true, false).Em(i));
        return g;
    }
}

/// <summary>As extensões de montagem em linha: <c>x.Em(1)</c>, <c>x.Com(c => …)</c>.</summary>
public static class UiExtensoes
{
    /// <summary>Põe o controle na coluna da Grid.</summary>
    public static T Em<T>(this T c, int coluna) where T : Control { Grid.SetColumn(c, coluna); return c; }

    /// <summary>Ajusta o controle e devolve o mesmo controle.</summary>
    public static T Com<T>(this T c, Action<T> a) where T : Control { a(c); return c; }
}
