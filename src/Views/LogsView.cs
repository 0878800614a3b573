/*
 * Shows, one day at a time, the documents that the indicator service rejected, as read from log
 * files imported into a local folder. Recarregar fills the day combo from the list of log files
 * and selects the first, and the selection change runs Analisar, which parses that file and fills
 * the table and the status line. Importar copies the logs in, then calls Recarregar. _caminhos and
 * the combo items are built in the same order, so a combo index also selects a path.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using ObreTro.Controls;
using ObreTro.Core;
using static ObreTro.Controls.Ui;

namespace ObreTro.Views;

/// <summary>Exibição dos logs de erro enviados pelo indicador pessoal do ONRIPS.</summary>
public sealed class LogsView : PaginaBase
{
    private readonly ComboBox _arquivos = new() { MinWidth = 280, HorizontalAlignment = HorizontalAlignment.Left };
    private readonly ListBox _lista;
    private readonly TextBlock _info = Texto("", 13, "Mudo");
    private readonly ContentControl _vazio = new();
    /// <summary>
    /// File paths in the same order as the combo labels; Analisar looks up the selected index here.
    /// </summary>
    private List<string> _caminhos = new();

    /// <summary>
    /// Column weights for the rows; the header in the constructor repeats the same four weights so
    /// the columns line up.
    /// </summary>
    private static readonly (double, double)[] Cols =
    {
        (2, 0), (0.8, 0), (1.6, 0), (1, 0)
    };

    public override string Titulo => "Logs do indicador pessoal";
    public override string Subtitulo => "Documentos (CPF/CNPJ) recusados pelo serviço do ONRIPS, por dia de processamento.";

    public LogsView()
    {
        _lista = Lista<ErroLog>(e => Linha(e));
        // Every selection change, including the one Recarregar makes, parses the chosen file
        // again.
        _arquivos.SelectionChanged += (_, _) => Analisar();

        var filtros = new AdaptiveGrid { MinColumnWidth = 280, MaxColumns = 2 };
        filtros.Children.Add(Campo("Dia do log", _arquivos));
        var acoes = new WrapPanel { VerticalAlignment = VerticalAlignment.Bottom };
        acoes.Children.Add(Botao("Importar logs do ONRIPS", "\uE895", acao: Importar)
            .Com(b => b.Margin = new Thickness(0, 0, 8, 0)));
        acoes.Children.Add(Botao("Abrir pasta", "\uE838", classes: "BtnSecundario",
            acao: () => Shell.MostrarNaPasta(AppPaths.LogsIndicador)));
        filtros.Children.Add(acoes);

        var cab = CabecalhoTabela(("Tipo de erro", 2, 0), ("Documento", 0.8, 0), ("Número", 1.6, 0), ("Data do log", 1, 0));
        var painel = new DockPanel();
        var topo = Pilha(0, Cartao(Pilha(12, filtros, _info), 22), cab.Com(c => c.Margin = new Thickness(8, 18, 8, 8)));
        DockPanel.SetDock(topo, Dock.Top);
        painel.Children.Add(topo);

        var miolo = new DockPanel();
        DockPanel.SetDock(_vazio, Dock.Top);
        miolo.Children.Add(_vazio);
        miolo.Children.Add(_lista);
        painel.Children.Add(Cartao(miolo, 12));
        Content = painel;
    }

    private Control Linha(ErroLog e)
    {
        var l = Ui.Linha(Cols);
        var erro = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        erro.Children.Add(Icone("\uE783", 16, "Perigo"));
        erro.Children.Add(Texto(e.Erro, 14, "Tx", false).Com(x => x.VerticalAlignment = VerticalAlignment.Center));
        l.Children.Add(erro);
        l.Children.Add(Em(Texto(e.Tipo, 14, "Mudo", false), 1).Com(x => x.VerticalAlignment = VerticalAlignment.Center));
        l.Children.Add(Em(new TextBlock
        {
            Text = e.Documento,
            FontFamily = Mono,
            FontWeight = FontWeight.SemiBold,
            Foreground = B("Tx"),
            VerticalAlignment = VerticalAlignment.Center
        }, 2));
        l.Children.Add(Em(Texto(e.Data, 14, "Mudo", false), 3).Com(x => x.VerticalAlignment = VerticalAlignment.Center));
        return l;
    }

    public override void AoEntrar(object? parametro) => Recarregar();

    private void Recarregar()
    {
        _caminhos = LogsIndicador.Arquivos();
        _arquivos.ItemsSource = _caminhos.Select(LogsIndicador.Rotulo).ToList();
        // Setting the index fires SelectionChanged, which runs Analisar to fill the table and
        // clear the placeholder.
        if (_caminhos.Count > 0)
            _arquivos.SelectedIndex = 0;
        else
        {
            _lista.ItemsSource = null;
            // With no logs, the status line shows the configured source folder.
            _info.Text = "Pasta de origem: " + Cfg.Atual.Pastas.LogsOnrips;
            _vazio.Content = Vazio("\uE9F9", "Nenhum log importado",
                "Clique em “Importar logs do ONRIPS” para trazer os arquivos do serviço.");
        }
    }

    private void Analisar()
    {
        // Replacing the items can fire a change with index -1; the guard ignores it, and also
        // ignores an index beyond the paths list.
        if (_arquivos.SelectedIndex < 0 || _arquivos.SelectedIndex >= _caminhos.Count)
            return;
        var erros = LogsIndicador.Analisar(_caminhos[_arquivos.SelectedIndex]);
        _lista.ItemsSource = erros;
        _info.Text = erros.Count == 0
            ? "Nenhum documento inválido neste dia."
            : $"{erros.Count} documento(s) inválido(s). Corrija o cadastro no indicador pessoal e gere o XML novamente.";
        _vazio.Content = erros.Count == 0
            ? Vazio("\uE73E", "Tudo certo neste dia", "O serviço não apontou documentos inválidos.")
            : null;
    }

    /// <summary>
    /// Tentar catches any failure in the import or the reload and shows it under the "Logs não
    /// importados" title. The message reports the count returned by Importar.
    /// </summary>
    private void Importar() => Tentar(() =>
    {
        Aviso($"{LogsIndicador.Importar()} arquivo(s) de log importado(s).", "Ok");
        Recarregar();
    }, "Logs não importados");
}
