using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using ObreTro.Controls;
using ObreTro.Core;

namespace ObreTro.Views;

// Controle de conversões: matrículas já convertidas, data e hora de cada conversão
public sealed class ControleView : PaginaBase
{
    private readonly TextBox _mat;
    /// <summary>
    /// The default range runs from seven days ago to today, the same range the "Última semana"
    /// button restores.
    /// </summary>
    private readonly CalendarDatePicker _ini = Ui.Data(DateTime.Today.AddDays(-7));
    private readonly CalendarDatePicker _fim = Ui.Data(DateTime.Today);
    private readonly ListBox _lista;
    private readonly TextBlock _info = Ui.Texto("", 13, "Mudo", false, true);
    private readonly ContentControl _vazio = new();
    /// <summary>
    /// Holds the complete history loaded in AoEntrar; Filtrar only reads it, and only a successful
    /// deletion removes entries.
    /// </summary>
    private List<RegistroHistorico> _todos = [];
    private bool _verTodos;

    public override string Titulo => "Controle de conversões";
    public override string Subtitulo => "Matrículas convertidas, emissão de certidão, sincronização com o NextCloud e XML do indicador.";

    public ControleView()
    {
        _mat = Ui.Caixa("", "Ex.: 12345", true);
        _lista = Ui.Lista<RegistroHistorico>(Linha);

        var acoes = Ui.Barra(
            Ui.Botao("Sincronizar com NextCloud", "\uE895", "Btn", async () => await Sincronizar()),
            Ui.Botao("Anexar XML do indicador", "\uE723", "BtnSecundario", async () => await AnexarXml()),
            Ui.Botao("Ver indicador pessoal", "\uE890", "BtnSecundario", async () => await new JanelaXml().Mostrar()),
            Ui.Botao("Adicionar sinal público", "\uE76D", "BtnSecundario", () => Ir("chancela")));

        // Pressing Enter in the matrícula box does the same as the Filtrar button.
        _mat.KeyDown += (_, e) => { if (e.Key == Key.Enter) { _verTodos = false; Filtrar(); } };
        var filtros = new AdaptiveGrid { MinColumnWidth = 170, MaxColumns = 4 };
        filtros.Children.Add(Ui.Campo("Nº da matrícula", _mat));
        filtros.Children.Add(Ui.Campo("Data inicial", _ini));
        filtros.Children.Add(Ui.Campo("Data final", _fim));
        var botoes = new WrapPanel { VerticalAlignment = VerticalAlignment.Bottom, Margin = new Thickness(0, 22, 0, 0) };
        botoes.Children.Add(Ui.Com(Ui.Botao("Filtrar", "\uE71C", "Btn",
            () => { _verTodos = false; Filtrar(); }), b => b.Margin = new Thickness(0, 0, 8, 0)));
        botoes.Children.Add(Ui.Com(Ui.Botao("Última semana", null, "BtnSecundario",
            () => { _verTodos = false; _mat.Text = ""; _ini.SelectedDate = DateTime.Today.AddDays(-7); _fim.SelectedDate = DateTime.Today; Filtrar(); }),
            b => b.Margin = new Thickness(0, 0, 8, 0)));
        botoes.Children.Add(Ui.Botao("Ver todos", null, "BtnSecundario", () => { _verTodos = true; Filtrar(); }));
        AdaptiveGrid.SetSpan(botoes, 0);
        filtros.Children.Add(botoes);

        var cabec = Ui.CabecalhoTabela(
            ("Matrícula", 2.0, 110.0), ("Data da conversão", 2.0, 90.0), ("Horário", 1.2, 70.0), ("Ações", 0, 160.0));

        var raiz = new DockPanel();
        var topo = Ui.Pilha(0, acoes,
            Ui.Com(Ui.Cartao(Ui.Pilha(14, filtros, _info), 22), c => c.Margin = new Thickness(0, 8, 0, 16)));
        DockPanel.SetDock(topo, Dock.Top);
        raiz.Children.Add(topo);

        var tabela = new DockPanel();
        DockPanel.SetDock(cabec, Dock.Top);
        tabela.Children.Add(cabec);
        // The empty-state control sits between the header and the list, and Filtrar sets its
        // content to null whenever there are rows.
        DockPanel.SetDock(_vazio, Dock.Top);
        tabela.Children.Add(_vazio);
        tabela.Children.Add(_lista);
        raiz.Children.Add(Ui.Cartao(tabela, 14));
        Content = raiz;
    }

    public override async void AoEntrar(object? parametro)
    {
        _info.Text = "Carregando…";
        // Every visit reloads the whole history off the UI thread and replaces the previous list;
        // Filtrar then runs after the await.
        _todos = await Task.Run(Historico.Listar);
        Filtrar();
    }

    private void Filtrar()
    {
        IEnumerable<RegistroHistorico> q = _todos;
        var digitos = Formatos.Digitos(_mat.Text);
        string legenda;
        if (digitos.Length > 0)
        {
            // busca em qualquer parte: o número precisa conter os dígitos digitados
            q = q.Where(r => r.Mat8.Contains(digitos) || r.Numero.ToString().Contains(digitos));
            legenda = "Pesquisando a matrícula " + digitos;
        }
        else if (_verTodos)
            legenda = "Exibindo todos os registros";
        else
        {
            // With no start date there is no lower bound, because every record is on or after
            // DateTime.MinValue.
            var ini = (_ini.SelectedDate ?? DateTime.MinValue).Date;
            // The end becomes the last tick of the chosen day, so a conversion at 18:00 on the
            // final day still passes. With no end date selected, today is used.
            var fim = (_fim.SelectedDate ?? DateTime.Today).Date.AddDays(1).AddTicks(-1);
            q = q.Where(r => r.Data >= ini && r.Data <= fim);
            legenda = "Período de " + ini.ToString("dd/MM/yyyy") + " a " + fim.ToString("dd/MM/yyyy");
        }
        // The list is sorted newest first and built once, so the list box and the count in the
        // summary come from the same result.
        var lista = q.OrderByDescending(r => r.Data).ToList();
        _lista.ItemsSource = lista;
        _info.Text = legenda + "  ·  exibindo " + Formatos.Milhar(lista.Count) + " de " + Formatos.Milhar(_todos.Count) + " registros";

        // Two messages are possible: one for an empty history and another for filters that exclude
        // every record.
        _vazio.Content = lista.Count == 0
            ? Ui.Vazio("\uE81C", "Nenhuma conversão encontrada",
                _todos.Count == 0
                    ? "As matrículas convertidas pelo carimbo digital, sinal público ou PDF para TIFF aparecem aqui."
                    : "Ajuste os filtros ou clique em “Ver todos”.")
            : null;
    }

    /// <summary>
    /// These pairs repeat the width values of the header columns in the constructor, so rows and
    /// header stay aligned only if both are changed together.
    /// </summary>
    private static readonly (double, double)[] Cols = { (2, 110), (2, 90), (1.2, 70), (0, 160) };

    private Control Linha(RegistroHistorico r)
    {
        var g = Ui.Linha(Cols);
        g.Children.Add(new TextBlock
        {
            Text = r.Mat8, FontFamily = Ui.Mono, FontSize = 15, FontWeight = FontWeight.SemiBold,
            Foreground = Ui.B("Acento"), VerticalAlignment = VerticalAlignment.Center
        });
        g.Children.Add(Ui.Em(new TextBlock
        {
            Text = r.Data.ToString("dd/MM/yyyy"), Foreground = Ui.B("Tx"), VerticalAlignment = VerticalAlignment.Center
        }, 1));
        g.Children.Add(Ui.Em(new TextBlock
        {
            Text = r.Data.ToString("HH:mm:ss"), Foreground = Ui.B("Mudo"), VerticalAlignment = VerticalAlignment.Center
        }, 2));
        var acoes = new StackPanel { Orientation = Orientation.Horizontal };
        acoes.Children.Add(Ui.BotaoIcone("\uE8A7", "Abrir TIFF", () => Shell.Abrir(r.Tiff)));
        acoes.Children.Add(Ui.BotaoIcone("\uE890", "Visualizar PDF", async () =>
        {
            // The PDF is checked before opening because a record may have no stored PDF.
            if (File.Exists(r.Pdf)) Shell.Abrir(r.Pdf);
            else await Dialogo.Info("PDF não encontrado", "Esta matrícula não tem PDF guardado. Processe-a novamente para gerar o PDF.");
        }));
        acoes.Children.Add(Ui.BotaoIcone("\uE8A5", "Emitir certidão", () => Ir("certidao", r.Mat8)));
        acoes.Children.Add(Ui.BotaoIcone("\uE74D", "Excluir", async () =>
        {
            if (!await Dialogo.Confirmar("Excluir matrícula " + r.Mat8,
                    "O TIFF e o PDF desta matrícula serão removidos do histórico. Esta ação não pode ser desfeita.",
                    "Excluir", true)) return;
            // The record is removed from _todos and the list is rebuilt only when Tentar reports
            // that Historico.Excluir succeeded.
            if (Tentar(() => Historico.Excluir(r), "Não foi possível concluir"))
            {
                _todos.Remove(r);
                Filtrar();
                Aviso($"Matrícula {r.Mat8} excluída.", "Ok");
            }
        }, true));
        g.Children.Add(Ui.Em(acoes, 3));
        return g;
    }

    private async Task Sincronizar()
    {
        var dest = Cfg.Atual.Pastas.SyncMatriculas;
        // The number in the prompt is the whole history, not the filtered view, because the sync
        // works on every record.
        if (!await Dialogo.Confirmar("Sincronizar com NextCloud",
                "Os TIFFs da pasta " + dest + " serão substituídos pelos " + Formatos.Milhar(_todos.Count) +
                " TIFFs do histórico. Deseja continuar?", "Sincronizar"))
            return;
        try
        {
            Aviso("Sincronizando… isso pode levar alguns minutos.", "Acento");
            // The copy runs on a background thread, and n is the number of files that
            // Historico.Sincronizar reports. Any exception it throws comes back through the await
            // and is shown by the catch below.
            var n = await Task.Run(() => Historico.Sincronizar(dest));
            await Dialogo.Sucesso("Sincronização concluída",
                Formatos.Milhar(n) + " arquivos TIFF copiados para " + dest + ".");
        }
        catch (Exception ex) { await Dialogo.Erro("Erro na sincronização", ex.Message); }
    }

    private async Task AnexarXml()
    {
        var escolhidos = await Arquivos.Abrir("Anexar XML do indicador pessoal", "XML do indicador", new[] { "*.xml", "*.XML" }, false);
        // An empty selection means the picker was closed without choosing a file, so nothing is
        // attached.
        if (escolhidos.Count == 0) return;
        var arq = escolhidos[0];
        Tentar(() =>
        {
            // Parsing happens first so that a file LerXml cannot read throws before ArmazenarXml
            // stores anything; the parsed result itself is discarded.
            _ = IndicadorPessoal.LerXml(arq);                 // valida antes de guardar
            IndicadorPessoal.ArmazenarXml(File.ReadAllBytes(arq), Path.GetFileName(arq));
            Aviso("XML anexado e disponível para visualização.", "Ok");
        }, "XML inválido");
    }
}
