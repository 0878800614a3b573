/*
 * Builds the program's modal dialogs on one frame. JanelaModal lays out a title, a body set
 * through Corpo, and a footer that appears once AdicionarBotao adds the first button. Mostrar
 * opens the window over Dono and returns the bool recorded by Close, or false when the window is
 * closed any other way. Dialogo creates Mensagem windows for messages and confirmations,
 * JanelaPeriodo asks for a start and an end date and rejects an inverted range, and JanelaXml
 * lists the indicator XML files and loads the individuals of the chosen file into a table.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Layout;
using Avalonia.Media;
using ObreTro.Core;

namespace ObreTro.Controls;

/// <summary>Moldura das janelas modais: título, corpo e rodapé de botões alinhados à direita.
/// O resultado de <see cref="Mostrar"/> é o valor passado a Close(true/false); fechar pelo X é false.</summary>
public class JanelaModal : Window
{
    private readonly Decorator _corpo = new() { Margin = new Thickness(24, 0, 24, 22) };   // sem recorte
    private readonly StackPanel _botoes = new() { Orientation = Orientation.Horizontal, Spacing = 8, HorizontalAlignment = HorizontalAlignment.Right };
    private readonly Border _rodape;
    /// <summary>
    /// Completed from the Closed handler; only the path in Mostrar that has no owner window awaits
    /// it.
    /// </summary>
    private readonly TaskCompletionSource<bool> _fechada = new();
    /// <summary>
    /// Stays false unless Close receives true, so closing from the title bar reports false.
    /// </summary>
    private bool _resultado;

    /// <summary>A janela sobre a qual abrir diálogos: a ativa, senão a principal.</summary>
    public static Window? Dono
    {
        get
        {
            // Outside a classic desktop lifetime there is no window that can own a dialog.
            if (Application.Current?.ApplicationLifetime is not IClassicDesktopStyleApplicationLifetime vida) return null;
            // An active visible window comes first; the main window is used only when it is
            // visible, otherwise the result is null.
            return vida.Windows.FirstOrDefault(w => w.IsActive && w.IsVisible)
                ?? (vida.MainWindow is { IsVisible: true } m ? m : null);
        }
    }

    public JanelaModal(string titulo, double largura)
    {
        Title = titulo;
        Width = largura;
        // The width is fixed by largura and the height follows the content.
        SizeToContent = SizeToContent.Height;
        CanResize = false;
        ShowInTaskbar = false;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        Background = Ui.B("Superficie");
        Foreground = Ui.B("Tx");

        // Hidden until the first button is added, so a window without buttons has no empty footer
        // strip.
        _rodape = new Border
        {
            Background = Ui.B("SuperficieAlt"), BorderBrush = Ui.B("Linha"), BorderThickness = new Thickness(0, 1, 0, 0),
            Padding = new Thickness(24, 14), Child = _botoes, IsVisible = false
        };
        var topo = Ui.Titulo(titulo, 19).Com(t => t.Margin = new Thickness(24, 22, 24, 16));

        var raiz = new DockPanel();
        DockPanel.SetDock(topo, Dock.Top);
        DockPanel.SetDock(_rodape, Dock.Bottom);
        raiz.Children.Add(topo);
        raiz.Children.Add(_rodape);
        // DockPanel fills the remaining space with its last child, so the body must be added after
        // the title and the footer.
        raiz.Children.Add(_corpo);
        Content = raiz;

        // Closing by any means completes the task with the result recorded so far.
        Closed += (_, _) => _fechada.TrySetResult(_resultado);
    }

    protected void Corpo(Control c) => _corpo.Child = c;

    /// <summary>
    /// Buttons are appended to a right-aligned row, so the call order is the left-to-right order.
    /// padrao makes the button respond to Enter and cancelar makes it respond to Escape.
    /// </summary>
    protected Button AdicionarBotao(string texto, string classes, Action acao, bool padrao = false, bool cancelar = false)
    {
        var b = Ui.Botao(texto, null, classes, acao);
        b.IsDefault = padrao;
        b.IsCancel = cancelar;
        b.MinWidth = 96;
        _botoes.Children.Add(b);
        _rodape.IsVisible = true;
        return b;
    }

    /// <summary>Fecha com um resultado (true/false) para <see cref="Mostrar"/>.</summary>
    public new void Close(object? resultado)
    {
        // Only a boxed true counts; null or any other object records false.
        _resultado = resultado is true;
        base.Close(resultado);
    }

    /// <summary>Modal sobre <see cref="Dono"/>; sem janela aberta, só exibe e espera fechar.</summary>
    public async Task<bool> Mostrar()
    {
        // Dono is read at show time, and the awaited ShowDialog task ends when the window closes.
        var dono = Dono;
        if (dono != null) await ShowDialog(dono);
        else
        {
            // Without an owner, the window is shown non-modally and the method waits for the
            // Closed handler.
            Show();
            await _fechada.Task;
        }
        return _resultado;
    }
}

/// <summary>Mensagens e confirmações.</summary>
public static class Dialogo
{
    /// <summary>
    /// The tipo string picks both the icon, through Ui.Glifo, and the brushes, for example "Perigo"
    /// and "PerigoSuave".
    /// </summary>
    public static Task Erro(string titulo, string texto) => new Mensagem(titulo, texto, "Perigo").Mostrar();
    public static Task Info(string titulo, string texto) => new Mensagem(titulo, texto, "Acento").Mostrar();
    public static Task Sucesso(string titulo, string texto) => new Mensagem(titulo, texto, "Ok").Mostrar();

    /// <summary>true quando o usuário confirma; negativo pinta o botão de vermelho (ação destrutiva).</summary>
    public static Task<bool> Confirmar(string titulo, string texto, string botao = "Confirmar", bool negativo = false)
        => new Mensagem(titulo, texto, negativo ? "Perigo" : "Acento", botao, negativo).Mostrar();

    private sealed class Mensagem : JanelaModal
    {
        /// <summary>
        /// When confirmar is null there is a single OK button. Otherwise there is Cancelar plus the
        /// confirm button, which gets the BtnPerigo class when negativo is set.
        /// </summary>
        public Mensagem(string titulo, string texto, string tipo, string? confirmar = null, bool negativo = false)
            : base(titulo, 460)
        {
            var g = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*") };
            g.Children.Add(new Border
            {
                Width = 40, Height = 40, CornerRadius = new CornerRadius(20), VerticalAlignment = VerticalAlignment.Top,
                Background = Ui.B(tipo + "Suave"),
                Child = Ui.Icone(Ui.Glifo(tipo), 18, tipo).Com(i => i.HorizontalAlignment = HorizontalAlignment.Center)
            });
            // Selectable so that the message can be copied; it sits in the star column beside the
            // 40-pixel icon circle.
            g.Children.Add(Ui.Texto(texto, 14, "Tx", conteudoSelecionavel: true)
                .Com(t => { t.Margin = new Thickness(14, 0, 0, 0); t.VerticalAlignment = VerticalAlignment.Center; }).Em(1));
            Corpo(g);

            // The lone OK is both default and cancel, so Enter and Escape both close with true.
            if (confirmar == null)
                AdicionarBotao("OK", "Btn", () => Close(true), padrao: true, cancelar: true);
            else
            {
                // Added first so that it sits to the left of the confirm button; only the confirm
                // button returns true.
                AdicionarBotao("Cancelar", "BtnSecundario", () => Close(false), cancelar: true);
                AdicionarBotao(confirmar, negativo ? "BtnPerigo" : "Btn", () => Close(true), padrao: true);
            }
        }
    }
}

/// <summary>Pede um período (data inicial e final).</summary>
public sealed class JanelaPeriodo : JanelaModal
{
    /// <summary>
    /// Starts on the first day of the current month and _fim starts on today, so on the 17th the
    /// range is the 1st to the 17th.
    /// </summary>
    private readonly CalendarDatePicker _ini = Ui.Data(new DateTime(DateTime.Today.Year, DateTime.Today.Month, 1));
    private readonly CalendarDatePicker _fim = Ui.Data(DateTime.Today);

    /// <summary>
    /// A cleared picker falls back to today, and .Date drops any time part, so Inicio and Fim
    /// compare whole days.
    /// </summary>
    public DateTime Inicio => (_ini.SelectedDate ?? DateTime.Today).Date;
    public DateTime Fim => (_fim.SelectedDate ?? DateTime.Today).Date;

    public JanelaPeriodo(string titulo, string texto, string botao) : base(titulo, 480)
    {
        var datas = new Grid { ColumnDefinitions = new ColumnDefinitions("*,16,*") };
        datas.Children.Add(Ui.Campo("De", _ini));
        datas.Children.Add(Ui.Campo("Até", _fim).Em(2));
        Corpo(Ui.Pilha(16, Ui.Texto(texto, 13.5, "Mudo"), datas));

        AdicionarBotao("Cancelar", "BtnSecundario", () => Close(false), cancelar: true);
        AdicionarBotao(botao, "Btn", async () =>
        {
            // An inverted range shows the error and keeps the window open; equal dates are
            // accepted.
            if (Inicio > Fim) { await Dialogo.Erro("Período inválido", "A data inicial é posterior à data final."); return; }
            Close(true);
        }, padrao: true);
    }
}

/// <summary>Os XML gerados do indicador pessoal e os indivíduos de cada um.</summary>
public sealed class JanelaXml : JanelaModal
{
    /// <summary>
    /// Column sizes for each row. They repeat the weights and widths given to CabecalhoTabela so
    /// that the header and the rows line up.
    /// </summary>
    private static readonly (double, double)[] Cols = { (2.2, 120), (1.4, 0), (0.9, 0), (1.4, 0), (1, 0), (1, 0) };

    /// <summary>
    /// Read once when the window is created; the combo entries are built from this list in the same
    /// order.
    /// </summary>
    private readonly List<string> _arquivos = IndicadorPessoal.ArquivosXml();
    private readonly ComboBox _escolha = new() { HorizontalAlignment = HorizontalAlignment.Stretch };
    private readonly ListBox _lista;
    private readonly TextBlock _info = Ui.Texto("", 13, "Mudo");
    private readonly ContentControl _aviso = new();

    public JanelaXml() : base("Arquivos XML do indicador pessoal", 940)
    {
        _lista = Ui.Lista<IndividuoXml>(Linha);
        _lista.Height = 380;

        // With no files, the body is only the empty state, and the window still gets its Fechar
        // button.
        if (_arquivos.Count == 0)
            Corpo(Ui.Vazio("\uE8A5", "Nenhum XML gerado",
                "Os XML gerados pelo “Gerar XML” do indicador pessoal aparecem aqui."));
        else
        {
            // Each entry shows the file name and its last write time. Entry i stands for
            // _arquivos[i], and Carregar relies on that.
            _escolha.ItemsSource = _arquivos.Select(f =>
                Path.GetFileName(f) + "  ·  " + File.GetLastWriteTime(f).ToString("dd/MM/yyyy HH:mm")).ToList();
            _escolha.SelectionChanged += (_, _) => Carregar();

            var cab = Ui.CabecalhoTabela(("Nome", 2.2, 120), ("CPF/CNPJ", 1.4, 0), ("Matrícula", 0.9, 0),
                ("Tipo de ato", 1.4, 0), ("Data AV/R", 1, 0), ("Data da venda", 1, 0));
            var tabela = new Border
            {
                BorderBrush = Ui.B("Linha"), BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(10),
                Padding = new Thickness(6, 10, 6, 0), Child = Ui.Pilha(0, cab, _lista)
            };
            Corpo(Ui.Pilha(12, Ui.Campo("Arquivo", _escolha), _info, _aviso, tabela));
            // Set after the SelectionChanged handler is attached, so the first file loads while
            // the window is being built.
            _escolha.SelectedIndex = 0;
        }

        AdicionarBotao("Fechar", "Btn", () => Close(true), padrao: true, cancelar: true);
    }

    private void Carregar()
    {
        int i = _escolha.SelectedIndex;
        // SelectedIndex is -1 when nothing is selected.
        if (i < 0 || i >= _arquivos.Count) return;
        try
        {
            // A read error leaves an empty table and shows a Perigo alert with the exception
            // message, instead of keeping the previous file's rows.
            var itens = IndicadorPessoal.LerXml(_arquivos[i]);
            _lista.ItemsSource = itens;
            _info.Text = Formatos.Milhar(itens.Count) + " indivíduo(s) no arquivo.";
            _aviso.Content = null;
        }
        catch (Exception ex)
        {
            _lista.ItemsSource = null;
            _info.Text = "";
            _aviso.Content = Ui.Alerta("Não foi possível ler o arquivo: " + ex.Message, "Perigo");
        }
    }

    private static Control Linha(IndividuoXml x)
    {
        var g = Ui.Linha(Cols);
        // Blank values show a dash. Wrapping is off, so long text is cut with an ellipsis rather
        // than making the row taller.
        TextBlock Celula(string texto, int coluna, string role = "Tx", bool mono = false) =>
            Ui.Texto(string.IsNullOrWhiteSpace(texto) ? "—" : texto, 13.5, role, false, false).Com(t =>
            {
                t.VerticalAlignment = VerticalAlignment.Center;
                t.Margin = new Thickness(0, 0, 8, 0);
                // Documento and Matricula use the monospace font.
                if (mono) t.FontFamily = Ui.Mono;
            }).Em(coluna);
        g.Children.Add(Celula(x.Nome, 0));
        g.Children.Add(Celula(x.Documento, 1, mono: true));
        g.Children.Add(Celula(x.Matricula, 2, mono: true));
        g.Children.Add(Celula(x.TipoAto, 3, "Mudo"));
        g.Children.Add(Celula(x.DataRegistro, 4, "Mudo"));
        g.Children.Add(Celula(x.DataVenda, 5, "Mudo"));
        return g;
    }
}
