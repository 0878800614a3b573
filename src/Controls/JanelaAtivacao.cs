/*
 * Shows the licence activation dialog on top of the program's shared modal frame. It has a key box
 * prefilled with the stored key and kept in upper case, an alert chosen from the licence result
 * passed in, and Exit and Activate buttons. Exibir shows the window and returns a task that
 * completes only when the window closes, carrying whether activation succeeded. Ativar runs the
 * asynchronous activation and stores the returned licence data, then closes on success; on failure
 * it shows the error and re-enables the button. The _ativado flag connects the button handlers to
 * the Closed handler that completes the task.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using ObreTro.Core;

namespace ObreTro.Controls;

/// <summary>Janela que pede a chave de ativação. Reaproveita a moldura das janelas modais do
/// programa (<see cref="JanelaModal"/>), com logo e rodapé de botões.</summary>
public sealed class JanelaAtivacao : JanelaModal
{
    private readonly TextBox _chave;
    private readonly ContentControl _erro;
    private readonly Button _btnAtivar;
    /// <summary>
    /// Completed by the Closed handler with the value of _ativado; TrySetResult makes a repeated
    /// completion a no-op instead of an exception.
    /// </summary>
    private readonly System.Threading.Tasks.TaskCompletionSource<bool> _fim = new();
    /// <summary>
    /// Becomes true only after AtivarAsync returns, so closing through Sair or the title bar makes
    /// the task yield false.
    /// </summary>
    private bool _ativado;

    /// <summary>Preenchida com os dados da licença quando a ativação for bem-sucedida.</summary>
    public DadosLicenca? Ativada { get; private set; }

    public JanelaAtivacao(ResultadoLicenca? motivo)
        : base("Ativar o EvvoTro DocMark", 560)
    {
        Title = "EvvoTro DocMark — ativação";
        ShowInTaskbar = true;                 // é a "janela principal" desse momento
        WindowStartupLocation = WindowStartupLocation.CenterScreen;

        _chave = new TextBox
        {
            FontFamily = Ui.Mono, FontSize = 17, FontWeight = FontWeight.SemiBold,
            MaxLength = 40, HorizontalContentAlignment = HorizontalAlignment.Center,
            Watermark = "DMK-XXXXX-XXXXX-XXXXX-XXXXX", Padding = new Thickness(10)
        };
        _chave.Text = Licenca.ChaveGuardada;
        // pré-preenche com a chave já guardada deste PC
        _chave.TextChanged += (_, _) =>
        {
            // mantém em caixa alta (preservando a posição do cursor)
            var atual = _chave.Text ?? "";
            var caixa = atual.ToUpperInvariant();
            // Reassigning Text moves the caret, so its index is saved and restored. The inequality
            // check means the nested TextChanged this triggers finds nothing to change and stops.
            if (caixa != atual) { var pos = _chave.CaretIndex; _chave.Text = caixa; _chave.CaretIndex = pos; }
        };

        _erro = new ContentControl();

        // cabeçalho com a logo
        var logo = new Image { Width = 52, Height = 52 };
        // A missing or unreadable asset falls into the empty catch, leaving the image without a
        // source while the title text still shows.
        try { logo.Source = new Bitmap(AssetLoader.Open(new Uri("avares://ObreTro/Assets/logo.png"))); }
        catch { /* sem logo, segue só com o texto */ }

        var cab = new Grid { Margin = new Thickness(0, 0, 0, 18), ColumnDefinitions = new ColumnDefinitions("Auto,*") };
        cab.Children.Add(logo);
        var nome = Ui.Pilha(2, Ui.Titulo("EvvoTro DocMark", 18), Ui.Texto("Licença de uso por computador", 13, "Mudo"));
        nome.Margin = new Thickness(14, 0, 0, 0);
        nome.VerticalAlignment = VerticalAlignment.Center;
        cab.Children.Add(Ui.Em(nome, 1));

        // A null result is treated like having no licence: the alert shows the no-licence message
        // in the "Acento" style; any other situation shows its own message with "Aviso".
        var totalmenteBloqueado = motivo is null || motivo.Situacao == SituacaoLicenca.SemLicenca;
        var alerta = Ui.Alerta(
            motivo?.Mensagem ?? Licenca.Mensagem(SituacaoLicenca.SemLicenca), totalmenteBloqueado ? "Acento" : "Aviso");
        var ajuda = Ui.Texto("A chave foi enviada pela EvvoTro na contratação. É preciso estar conectado à internet " +
                             "para ativar; depois o programa funciona até 30" +
                             " dias sem conexão.", 12.5, "Mudo", conteudoSelecionavel: true);
        var maquina = Ui.Texto("Este computador: " + Environment.MachineName, 12.5, "Mudo", conteudoSelecionavel: true);

        Corpo(Ui.Pilha(16, cab, alerta,
            Ui.Campo("Chave de ativação", _chave, "Formato: DMK-XXXXX-XXXXX-XXXXX-XXXXX"),
            _erro, ajuda, maquina));

        AdicionarBotao("Sair", "BtnSecundario", () => { _ativado = false; Close(); }, false);
        // Kept in a field so Ativar can disable it and relabel it while a request is running.
        _btnAtivar = AdicionarBotao("Ativar", "Btn", () => Ativar(), true);

        Opened += (_, _) => { _chave.Focus(); _chave.SelectAll(); };
        Closed += (_, _) => _fim.TrySetResult(_ativado);
    }

    /// <summary>Exibe e aguarda conforme o usuário ativar (true) ou sair (false).</summary>
    public System.Threading.Tasks.Task<bool> Exibir()
    {
        Show();
        Activate();
        // Returns at once; awaiting the task waits for the window to close, not for Show.
        return _fim.Task;
    }

    /// <summary>
    /// A button callback, so it is async void and must catch everything itself. It clears the
    /// previous error and disables the button first, which blocks a second concurrent activation.
    /// </summary>
    private async void Ativar()
    {
        _erro.Content = null;
        _btnAtivar.IsEnabled = false;
        _btnAtivar.Content = "Ativando…";
        try
        {
            Ativada = await Licenca.AtivarAsync(_chave.Text);
            _ativado = true;
            Close();
        }
        catch (ErroAtivacao erro)
        {
            // Activation errors show their message as is, while any other exception is also logged
            // and shown with a prefix; both paths restore the button so the user can retry.
            _erro.Content = Ui.Alerta(erro.Message, "Perigo");
            _btnAtivar.IsEnabled = true;
            _btnAtivar.Content = "Ativar";
        }
        catch (Exception ex)
        {
            App.Registrar(ex);
            _erro.Content = Ui.Alerta("Não foi possível ativar: " + ex.Message, "Perigo");
            _btnAtivar.IsEnabled = true;
            _btnAtivar.Content = "Ativar";
        }
    }
}
