/*
 * Shows the history of certificate sessions and narrows it by date range, status and free-text
 * search, with four summary cards over whatever remains. The constructor builds the filter
 * controls, and every change event on them calls Filtrar. AoEntrar loads all sessions into _todas
 * on a background thread and then filters once. Filtrar rebuilds the list source, the cards, the
 * counter text and the empty-state message from _todas each time. Linha builds each row, whose
 * buttons open, save or reveal the final PDF or reopen the session on the issuance page.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using ObreTro.Controls;
using ObreTro.Core;

namespace ObreTro.Views;

/// <summary>
/// Histórico das certidões emitidas: cada uma pode ser consultada (selos, folhas, PDF), reaberta para
/// continuar ou gerar de novo, salva em qualquer lugar ou aberta na pasta.
/// </summary>
public sealed class CertidoesView : PaginaBase
{
    private readonly TextBox _busca;
    private readonly ComboBox _situacao;
    private readonly CalendarDatePicker _ini, _fim;
    private readonly ListBox _lista;
    private readonly ContentControl _vazio;
    private readonly AdaptiveGrid _stats;
    private readonly TextBlock _info;
    /// <summary>
    /// Full unfiltered set. It stays empty until AoEntrar finishes, so filter events fired earlier
    /// show the "no certificates yet" message.
    /// </summary>
    private List<SessaoCertidao> _todas = new();

    public override string Titulo => "Certidões emitidas";
    public override string Subtitulo => "Histórico das certidões de inteiro teor: consulte, reabra, salve ou continue as pendentes.";

    public CertidoesView()
    {
        _busca = Ui.Caixa("", "Matrícula, código, nº do selo ou escrevente");
        _busca.TextChanged += (_, _) => Filtrar();
        _situacao = new ComboBox { ItemsSource = new[] { "Todas", "Emitidas", "Pendentes" }, SelectedIndex = 0, HorizontalAlignment = HorizontalAlignment.Stretch };
        _situacao.SelectionChanged += (_, _) => Filtrar();
        // The default window is the last 30 days up to today.
        _ini = Ui.Data(DateTime.Today.AddDays(-30));
        _fim = Ui.Data(DateTime.Today);
        _ini.SelectedDateChanged += (_, _) => Filtrar();
        _fim.SelectedDateChanged += (_, _) => Filtrar();
        _vazio = new ContentControl();
        _stats = new AdaptiveGrid { MinColumnWidth = 190, MaxColumns = 4 };
        _info = Ui.Texto("", role: "Mudo");
        _lista = Ui.Lista<SessaoCertidao>(Linha);

        var filtros = new AdaptiveGrid { MinColumnWidth = 180, MaxColumns = 4 };
        var busca = Ui.Campo("Buscar", _busca);
        AdaptiveGrid.SetSpan(busca, 2);
        filtros.Children.Add(busca);
        filtros.Children.Add(Ui.Campo("Situação", _situacao));
        filtros.Children.Add(Ui.Campo("De", _ini));
        filtros.Children.Add(Ui.Campo("Até", _fim));
        var acoes = new WrapPanel { VerticalAlignment = VerticalAlignment.Bottom };
        // Clearing both dates removes the date filter, because Filtrar applies each bound only
        // when a date is selected.
        acoes.Children.Add(Ui.Com(Ui.Botao("Todo o período", null, classes: "BtnSecundario", acao: () => { _ini.SelectedDate = null; _fim.SelectedDate = null; }),
            b => b.Margin = new Thickness(0, 0, 8, 0)));
        acoes.Children.Add(Ui.Botao("Emitir nova", "\uE710", classes: "Btn", acao: () => Ir("controle")));
        AdaptiveGrid.SetSpan(acoes, 2);
        filtros.Children.Add(acoes);

        var sup = Ui.Pilha(0,
            _stats,
            Ui.Com(Ui.Cartao(Ui.Pilha(12, filtros, _info), 22), c => c.Margin = new Thickness(0, 20, 0, 16)));
        var dock = new DockPanel();
        DockPanel.SetDock(sup, Dock.Top);
        dock.Children.Add(sup);
        // The numeric pairs here equal the Cols array used by every row in Linha, so header and
        // rows share one column layout only while both lists stay identical.
        var cab = Ui.CabecalhoTabela(("Matrícula", 1, 90), ("Código", 1, 80), ("Data", 1.4, 120), ("Situação", 1, 96),
            ("Folhas e selos", 1.1, 0), ("Escrevente", 1.8, 0), ("", 0, 168));
        var tabela = new DockPanel();
        DockPanel.SetDock(cab, Dock.Top);
        tabela.Children.Add(cab);
        // Docked to the top, so the empty-state message sits under the header and above the list.
        DockPanel.SetDock(_vazio, Dock.Top);
        tabela.Children.Add(_vazio);
        tabela.Children.Add(_lista);
        dock.Children.Add(Ui.Cartao(tabela, 14));
        Content = dock;
    }

    public override async void AoEntrar(object? parametro)
    {
        _info.Text = "Carregando…";
        // The load runs on the thread pool, and Filtrar runs after the await because it touches
        // the controls.
        _todas = await Task.Run(() => SessaoCertidao.ListarTodas());
        Filtrar();
    }

    private static bool Emitida(SessaoCertidao s) => s.Info.Status == "gerada";
    /// <summary>
    /// Sessions that were never generated have no DataGeracao, so they are dated and filtered by
    /// their creation date.
    /// </summary>
    private static DateTime Data(SessaoCertidao s) => s.Info.DataGeracao ?? s.Info.DataCriacao;

    private void Filtrar()
    {
        IEnumerable<SessaoCertidao> it = _todas;
        if (_ini.SelectedDate is { } i) it = it.Where(s => Data(s) >= i.Date);
        // Comparing against the next midnight makes the end date inclusive: with Até set to 10/05,
        // a session at 10/05 23:59 is kept.
        if (_fim.SelectedDate is { } f) it = it.Where(s => Data(s) < f.Date.AddDays(1));
        // Index 0 ("Todas") adds no filter, and "Pendentes" means any status other than "gerada".
        if (_situacao.SelectedIndex == 1) it = it.Where(Emitida);
        else if (_situacao.SelectedIndex == 2) it = it.Where(s => !Emitida(s));
        // Code, writer and seal number are matched as uppercase substrings. The registration
        // number is matched only through the digits in d.
        var t = (_busca.Text ?? "").Trim().ToUpperInvariant();
        if (t.Length > 0)
        {
            var d = Formatos.Digitos(t);
            it = it.Where(s =>
                s.Info.Codigo.ToUpperInvariant().Contains(t)
                || (d.Length > 0 && (s.Info.Matricula.Contains(d) || s.Info.Matricula.TrimStart('0') == d.TrimStart('0')))
                || (s.Info.Escrevente ?? "").ToUpperInvariant().Contains(t)
                || s.Selos.Any(x => (x.NumeroSelo ?? "").ToUpperInvariant().Contains(t)));
        }
        // Materialised once so the list, the cards and the counter all describe the same filtered
        // snapshot.
        var lista = it.ToList();
        _lista.ItemsSource = lista;

        var emitidas = lista.Count(Emitida);
        _stats.Children.Clear();
        _stats.Children.Add(Ui.Estatistica("\uE73E", Formatos.Milhar(emitidas), "Emitidas no período", "Ok"));
        _stats.Children.Add(Ui.Estatistica("\uE7BA", Formatos.Milhar(lista.Count - emitidas), "Pendentes", "Aviso"));
        // Seals are summed over all listed sessions, pending ones included, while sheets on the
        // next line count only emitted sessions.
        _stats.Children.Add(Ui.Estatistica("\uE8EC", Formatos.Milhar(lista.Sum(s => s.Selos.Count)), "Selos utilizados", "Acento"));
        _stats.Children.Add(Ui.Estatistica("\uE8A5", Formatos.Milhar(lista.Where(Emitida).Sum(s => s.Info.QtdFolhasTotal)), "Folhas certificadas", "Acento"));
        _info.Text = $"Exibindo {Formatos.Milhar(lista.Count)} de {Formatos.Milhar(_todas.Count)} certidões";
        // The message tells apart an empty history from filters that excluded everything.
        _vazio.Content = lista.Count == 0
            ? Ui.Vazio("\uE7C3", _todas.Count == 0 ? "Nenhuma certidão ainda" : "Nada encontrado",
                _todas.Count == 0 ? "As certidões emitidas pelo Controle de conversões aparecem aqui." : "Ajuste a busca, a situação ou o período.")
            : null;
    }

    private static readonly (double, double)[] Cols = { (1, 90), (1, 80), (1.4, 120), (1, 96), (1.1, 0), (1.8, 0), (0, 168) };

    private Control Linha(SessaoCertidao s)
    {
        var emitida = Emitida(s);
        // temPdf is fixed when the row is built, so the button handlers check File.Exists again
        // before using the file.
        var temPdf = emitida && File.Exists(s.PdfFinal);
        var linha = Ui.Linha(Cols);
        var cs = linha.Children;
        var matricula = new TextBlock { Text = s.Info.Matricula, FontFamily = Ui.Mono, FontWeight = FontWeight.SemiBold, Foreground = Ui.B("Acento"), VerticalAlignment = VerticalAlignment.Center };
        cs.Add(matricula);
        var codigo = new TextBlock { Text = s.Info.Codigo, FontFamily = Ui.Mono, Foreground = Ui.B("Tx"), VerticalAlignment = VerticalAlignment.Center };
        cs.Add(Ui.Em(codigo, 1));
        var data = new TextBlock { Text = Data(s).ToString("dd/MM/yyyy HH:mm"), Foreground = Ui.B("Tx"), VerticalAlignment = VerticalAlignment.Center };
        cs.Add(Ui.Em(data, 2));
        // An emitted session whose TipoCertidao is "fisica" is labelled physical, and any other
        // type is labelled electronic.
        cs.Add(Ui.Em(Ui.Chip(emitida ? (s.Info.TipoCertidao == "fisica" ? "Emitida · física" : "Emitida · eletrônica") : "Pendente",
            emitida ? "OkSuave" : "AvisoSuave", emitida ? "Ok" : "Aviso"), 3));
        // Emitted rows show the total sheets and pending rows show the image count. "selo" is
        // singular only for exactly one seal.
        cs.Add(Ui.Com(Ui.Em(Ui.Texto((emitida ? s.Info.QtdFolhasTotal + " folhas" : s.Info.Imagens.Count + " págs.") + "  ·  " + s.Selos.Count + (s.Selos.Count == 1 ? " selo" : " selos"),
            role: "Mudo", wrap: false), 4),
            t =>
            {
                t.VerticalAlignment = VerticalAlignment.Center;
                t.Margin = new Thickness(0, 0, 8, 0);
            }));
        cs.Add(Ui.Com(Ui.Em(Ui.Texto(string.IsNullOrWhiteSpace(s.Info.Escrevente) ? "—" : s.Info.Escrevente!, role: "Mudo", wrap: false), 5),
            t =>
            {
                t.VerticalAlignment = VerticalAlignment.Center;
                t.Margin = new Thickness(0, 0, 8, 0);
            }));

        var acoes = new StackPanel { Orientation = Orientation.Horizontal };
        acoes.Children.Add(Ui.Com(Ui.BotaoIcone("\uE8A7", "Abrir PDF da certidão", () => { if (File.Exists(s.PdfFinal)) Shell.Abrir(s.PdfFinal); }),
            b => b.IsEnabled = temPdf));
        acoes.Children.Add(Ui.BotaoIcone("\uE70F", "Abrir a emissão (continuar ou gerar de novo)", () => Ir("certidao", s)));
        acoes.Children.Add(Ui.Com(Ui.BotaoIcone("\uE74E", "Salvar PDF como…", async () =>
        {
            if (!File.Exists(s.PdfFinal)) return;
            var destino = await Arquivos.Salvar("Salvar certidão", Path.GetFileName(s.PdfFinal), "PDF", "pdf");
            // The copy overwrites an existing file at the destination, and the success notice
            // follows it inside Tentar, so it appears only if File.Copy did not throw.
            if (destino != null) Tentar(() => { File.Copy(s.PdfFinal, destino, true); Aviso("PDF salvo.", "Ok"); });
        }), b => b.IsEnabled = temPdf));
        // When the PDF is missing, the session folder is shown instead.
        acoes.Children.Add(Ui.BotaoIcone("\uE838", "Mostrar na pasta", () => Shell.MostrarNaPasta(File.Exists(s.PdfFinal) ? s.PdfFinal : s.Pasta)));
        cs.Add(Ui.Em(acoes, 6));
        return linha;
    }
}
