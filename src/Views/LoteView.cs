/*
 * Runs a batch page that collects PDF paths from drag-and-drop or a file picker, shows each as a
 * row, and on request sends each pending file one by one through Lote.ProcessarArquivo, then zips
 * the successful results. The ModoLote passed to the constructor chooses the titles, the action
 * text and icon, which settings tab to open and whether the CNM chip appears. The _processando
 * flag is shared by adding, removing, clearing and processing, and AtualizarEstado mirrors it in
 * the buttons. Changes to the list or to the black-and-white switch re-render a preview of the
 * first file, and a version counter drops stale renders. Entering the page validates settings,
 * reloads past batches and refreshes the preview.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Controls.Templates;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using SkiaSharp;
using System.Collections.ObjectModel;
using ObreTro.Controls;
using ObreTro.Core;

namespace ObreTro.Views;

/// <summary>Tela de processamento em lote usada por CNM, Chancela e PDF para TIFF.</summary>
public sealed class LoteView : PaginaBase
{
    /// <summary>
    /// Set once in the constructor; almost every text and branch on the page depends on it.
    /// </summary>
    private readonly ModoLote _modo;
    /// <summary>
    /// Source of _lista; the constructor's CollectionChanged handler refreshes the counters,
    /// buttons and preview after every add, remove or clear.
    /// </summary>
    private readonly ObservableCollection<ArquivoItem> _itens = new();
    /// <summary>
    /// Column 1 starts at 400 but Responsivo resizes it; row 1 is used only when the page is narrow
    /// and the side column drops below the main card.
    /// </summary>
    private readonly Grid _layout = new() { ColumnDefinitions = new("*,400"), RowDefinitions = new("Auto,Auto") };
    /// <summary>
    /// _direita first holds the preview card and is later replaced by a StackPanel that wraps it
    /// with the past-batches card; Responsivo moves that wrapper.
    /// </summary>
    private readonly Control _esquerda, _direita;
    /// <summary>
    /// _alerta shows the configuration warning from ValidarConfig; _resultado shows the summary of
    /// the last run and is cleared when files are added or a new run starts.
    /// </summary>
    private readonly ContentControl _alerta = new(), _resultado = new();
    private readonly Image _previa;
    private readonly TextBlock _previaLegenda;
    private readonly Border _cnmChip;
    private readonly TextBlock _cnmTexto;
    private readonly ToggleSwitch _pb;
    private readonly Button _btnProcessar, _btnLimpar, _btnEscolher;
    /// <summary>
    /// The range is 0 to 1 because Processar stores the fraction of files done; it is visible only
    /// during a run.
    /// </summary>
    private readonly ProgressBar _progresso = new() { Minimum = 0, Maximum = 1, IsVisible = false, Margin = new(0, 14, 0, 0) };
    private readonly TextBlock _status;
    private readonly ItemsControl _lotes;
    private readonly GraficoBarras _grafico;
    private readonly Border _zona;
    private readonly Rectangle _tracejado;
    private readonly ItemsControl _lista;
    /// <summary>
    /// True while Processar walks the queue; Adicionar, each row's Remover, the clear button and
    /// Processar itself check it so the list cannot change mid-run.
    /// </summary>
    private bool _processando;
    /// <summary>
    /// Bumped on each AtualizarPrevia call; a render whose captured number no longer matches was
    /// superseded and is discarded.
    /// </summary>
    private int _versaoPrevia;

    public override string Titulo => _modo switch { ModoLote.Carimbo => "Carimbo digital (CNM)", ModoLote.Chancela => "Sinal público", _ => "PDF para TIFF" };
    public override string Subtitulo => _modo switch
    {
        ModoLote.Carimbo => "Gera o Código Nacional de Matrícula pelo CNS da serventia, carimba cada página e converte para TIFF.",
        ModoLote.Chancela => "Aplica a assinatura do oficial (chancela) nas matrículas e atualiza o TIFF no histórico.",
        _ => "Converte matrículas em PDF para TIFF preto e branco (200 dpi, CCITT Grupo 4) e registra no histórico."
    };

    public LoteView(ModoLote modo)
    {
        _modo = modo;

        _tracejado = new Rectangle { Stroke = Ui.B("Linha"), StrokeThickness = 2, StrokeDashArray = new() { 5, 4 }, RadiusX = 12, RadiusY = 12 };
        _btnEscolher = Ui.Botao("Escolher arquivos", "\uE8E5", "Btn", async () => await Escolher());

        var vazio = Ui.Pilha(8,
            new Border { Width = 52, Height = 52, CornerRadius = new(26), Background = Ui.B("AcentoSuave"), HorizontalAlignment = HorizontalAlignment.Center, Child = Ui.Icone("\uE898", 22, "Acento").Com(i => i.HorizontalAlignment = HorizontalAlignment.Center) },
            Ui.Titulo("Arraste os PDFs das matrículas aqui", 16).Com(t => t.TextAlignment = TextAlignment.Center),
            Ui.Texto("O número da matrícula é lido do nome do arquivo (ex.: 00012345.pdf).", 13, "Mudo", wrap: true).Com(t => t.TextAlignment = TextAlignment.Center),
            _btnEscolher.Com(b => { b.HorizontalAlignment = HorizontalAlignment.Center; b.Margin = new(0, 10, 0, 0); }));
        vazio.Margin = new(20, 26);
        vazio.HorizontalAlignment = HorizontalAlignment.Center;

        var alvo = new Grid
        {
            Background = Brushes.Transparent,
            Children = { _tracejado, vazio }
        };
        DragDrop.SetAllowDrop(alvo, true);
        // _zona is assigned only further down, but this lambda reads the field only when a drag
        // enters, which is after construction.
        alvo.AddHandler(DragDrop.DragEnterEvent, (_, _) => { _tracejado.Stroke = Ui.B("Acento"); _zona.Background = Ui.B("AcentoSuave"); });
        alvo.AddHandler(DragDrop.DragLeaveEvent, (_, _) => RestaurarZona());
        // Copy is offered only when the drag carries files, so other drags show a no-drop cursor;
        // Handled stops the event from bubbling further.
        alvo.AddHandler(DragDrop.DragOverEvent, (_, e) => { e.DragEffects = e.Data.Contains(DataFormats.Files) ? DragDropEffects.Copy : DragDropEffects.None; e.Handled = true; });
        alvo.AddHandler(DragDrop.DropEvent, (_, e) =>
        {
            RestaurarZona();
            // Items without a local path are dropped; folders are expanded to their top-level PDFs
            // before Adicionar filters and deduplicates.
            var caminhos = e.Data.GetFiles()?.Select(f => f.TryGetLocalPath()).Where(p => !string.IsNullOrEmpty(p)).ToList();
            if (caminhos is { Count: > 0 }) Adicionar(ExpandirPastas(caminhos!));
        });

        _zona = new()
        {
            CornerRadius = new(12),
            Background = Ui.B("SuperficieAlt"),
            Child = alvo
        };

        // Null items get an empty Panel; each row's bindings resolve against its ArquivoItem as
        // the data context.
        _lista = new() { ItemsSource = _itens, ItemTemplate = new FuncDataTemplate<ArquivoItem>((it, _) => it is null ? new Panel() : LinhaArquivo(it), false) };

        _status = Ui.Texto("", 13, "Mudo", wrap: true); _status.VerticalAlignment = VerticalAlignment.Center;
        // Ignored during a run; clearing fires CollectionChanged, which also refreshes the
        // preview.
        _btnLimpar = Ui.Botao("Limpar lista", "\uE74D", "BtnSecundario", () => { if (!_processando) { _itens.Clear(); AtualizarEstado(); } });
        // Icon and label both follow the mode; the click is awaited so Processar's own guard
        // handles repeat clicks.
        _btnProcessar = Ui.Botao(TextoAcao(), _modo == ModoLote.Carimbo ? "\uE8EC" : _modo == ModoLote.Chancela ? "\uE76D" : "\uE8B9", "Btn", async () => await Processar());

        var rodape = new Grid { Margin = new(0, 16, 0, 0), ColumnDefinitions = new("*,Auto") };
        rodape.Children.Add(_status);
        rodape.Children.Add(new WrapPanel { HorizontalAlignment = HorizontalAlignment.Right, Children = { _btnLimpar.Com(b => b.Margin = new(0, 0, 8, 0)), _btnProcessar } }.Em(1));
        _esquerda = Ui.Cartao(Ui.Pilha(0,
            Ui.Cabecalho("\uE8A5", "Arquivos do lote", _modo == ModoLote.Conversao ? "PDFs que serão convertidos" : "PDFs que receberão o " + (_modo == ModoLote.Carimbo ? "carimbo do CNM" : "sinal público")),
            _alerta,
            _zona.Com(z => z.Margin = new(0, 4, 0, 0)),
            _lista.Com(l => l.Margin = new(0, 10, 0, 0)),
            _progresso,
            rodape,
            _resultado.Com(r => r.Margin = new(0, 14, 0, 0))), padding: 22);

        // Prévia
        _previa = new Image { Stretch = Stretch.Uniform, MaxWidth = 440, MaxHeight = 470 };
        RenderOptions.SetBitmapInterpolationMode(_previa, Avalonia.Media.Imaging.BitmapInterpolationMode.HighQuality);
        _previaLegenda = Ui.Texto("Escolha um arquivo para ver a prévia da primeira página.", 12.5, "Mudo", wrap: true);
        _previaLegenda.TextAlignment = TextAlignment.Center;
        _previaLegenda.Margin = new(0, 12, 0, 0);

        _cnmTexto = new TextBlock { FontFamily = Ui.Mono, FontSize = 17, FontWeight = FontWeight.SemiBold, Foreground = Brushes.White, TextWrapping = TextWrapping.Wrap };
        _cnmChip = new Border { Background = Ui.B("Ink"), CornerRadius = new(10), Padding = new(16, 12), Margin = new(0, 0, 0, 16), IsVisible = modo == ModoLote.Carimbo, Child = Ui.Pilha(4, Ui.Texto("CNM do primeiro arquivo", 12, "InkMudo", wrap: true), _cnmTexto) };

        // On by default only in conversion mode, where the output is black and white; every toggle
        // re-renders the preview.
        _pb = Ui.Chave("Ver como ficará no TIFF (preto e branco)", modo == ModoLote.Conversao);
        _pb.IsCheckedChanged += (_, _) => AtualizarPrevia();

        var papel = new Border
        {
            Background = Brushes.White,
            BoxShadow = Ui.SombraPapel,
            Margin = new Thickness(6),
            HorizontalAlignment = HorizontalAlignment.Center,
            Child = _previa
        };

        // Conversion mode has no position to adjust, so only the stamp modes get the button that
        // opens the "carimbo" settings tab.
        _direita = Ui.Cartao(Ui.Pilha(0,
            Ui.Cabecalho("\uE890", "Prévia", "Primeira página do primeiro arquivo", modo == ModoLote.Conversao ? null : Ui.Botao("Ajustar posição", "\uE70F", "BtnSecundario", () => PaginaBase.Ir("config", "carimbo"))),
            _cnmChip,
            new Border { Background = Ui.B("Papel"), CornerRadius = new(10), Padding = new(18), Child = papel },
            _previaLegenda,
            _pb.Com(c => c.Margin = new(0, 14, 0, 0))), padding: 22);

        // Lotes anteriores
        _lotes = new ItemsControl { ItemTemplate = new FuncDataTemplate<LoteInfo>((l, _) => l is null ? new Panel() : LinhaLote(l), false) };
        _grafico = new GraficoBarras();
        var cartaoLotes = Ui.Cartao(Ui.Pilha(0,
            Ui.Cabecalho("\uE81C", "Lotes anteriores", "Processamentos por dia (últimos 14 dias)",
                Ui.BotaoIcone("\uE838", "Abrir pasta dos lotes", () => { System.IO.Directory.CreateDirectory(Lote.Pasta(_modo)); Shell.MostrarNaPasta(Lote.Pasta(_modo)); })),
            _grafico,
            _lotes.Com(l => l.Margin = new(0, 14, 0, 0))), padding: 22);

        var coluna = new StackPanel();
        coluna.Children.Add(_direita);
        cartaoLotes.Margin = new(0, 20, 0, 0);
        coluna.Children.Add(cartaoLotes);
        // From here on _direita is the wrapper column, so layout and Responsivo move both cards
        // together.
        _direita = coluna;

        _layout.Children.Add(_esquerda);
        _layout.Children.Add(_direita);
        // The two-column layout depends on width, so it is rechecked whenever Bounds change.
        PropertyChanged += (_, e) => { if (e.Property == BoundsProperty) Responsivo(); };
        Content = Ui.Rolagem(_layout);

        _itens.CollectionChanged += (_, _) => { AtualizarEstado(); AtualizarPrevia(); };
        AtualizarEstado();
    }

    /// <summary>
    /// The name is set once, while Detalhe, Status, StatusFundo and StatusCor are bound by name, so
    /// the row follows the changes Adicionar and Processar make to the item as the item reports
    /// them.
    /// </summary>
    private Control LinhaArquivo(ArquivoItem it)
    {
        var linha = new Grid { Margin = new(4, 10), ColumnDefinitions = new("Auto,*,Auto,Auto") };
        linha.Children.Add(new Border { Width = 38, Height = 38, CornerRadius = new(8), Background = Ui.B("PerigoSuave"), Child = new TextBlock { Text = "PDF", FontSize = 10, FontWeight = FontWeight.Bold, Foreground = Ui.B("Perigo"), HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center } });

        var info = new StackPanel { Margin = new(12, 0), VerticalAlignment = VerticalAlignment.Center };
        info.Children.Add(new TextBlock { Text = it.Nome, FontWeight = FontWeight.SemiBold, TextTrimming = TextTrimming.CharacterEllipsis, Foreground = Ui.B("Tx") });
        var detalhe = new TextBlock { FontSize = 12, Foreground = Ui.B("Mudo"), TextTrimming = TextTrimming.CharacterEllipsis, Margin = new(0, 2, 0, 0) };
        detalhe[!TextBlock.TextProperty] = new Avalonia.Data.Binding("Detalhe");
        info.Children.Add(detalhe);
        linha.Children.Add(info.Em(1));

        var chip = new Border { CornerRadius = new(11), Padding = new(10, 3), VerticalAlignment = VerticalAlignment.Center };
        chip[!Border.BackgroundProperty] = new Avalonia.Data.Binding("StatusFundo");
        var status = new TextBlock { FontSize = 12, FontWeight = FontWeight.SemiBold };
        status[!TextBlock.TextProperty] = new Avalonia.Data.Binding("Status");
        status[!TextBlock.ForegroundProperty] = new Avalonia.Data.Binding("StatusCor");
        chip.Child = status;
        linha.Children.Add(chip.Em(2));
        // Remover is assigned in Adicionar and does nothing while a batch runs.
        linha.Children.Add(Ui.BotaoIcone("\uE711", "Remover da lista", () => it.Remover?.Invoke())
            .Com(b => b.Margin = new(8, 0, 0, 0)).Em(3));
        return linha;
    }

    private Control LinhaLote(LoteInfo x)
    {
        var g = new Grid { Margin = new(4, 10), ColumnDefinitions = new("Auto,*,Auto") };
        g.Children.Add(new Border { Width = 36, Height = 36, CornerRadius = new(8), Background = Ui.B("AcentoSuave"), Child = Ui.Icone("\uE7B8", 16, "Acento").Com(i => i.HorizontalAlignment = HorizontalAlignment.Center) });
        var t = new StackPanel { Margin = new(12, 0), VerticalAlignment = VerticalAlignment.Center };
        t.Children.Add(new TextBlock { Text = x.DataTexto, FontWeight = FontWeight.SemiBold, Foreground = Ui.B("Tx"), TextTrimming = TextTrimming.CharacterEllipsis });
        t.Children.Add(new TextBlock { Text = x.Detalhe, FontSize = 12, Foreground = Ui.B("Mudo"), TextTrimming = TextTrimming.CharacterEllipsis });
        g.Children.Add(t.Em(1));
        var acoes = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
        acoes.Children.Add(Ui.BotaoIcone("\uE74E", "Salvar ZIP como…", async () =>
        {
            var salvar = await Controls.Arquivos.Salvar("Salvar ZIP do lote", x.Nome, "Arquivo ZIP", "zip");
            // Copies the stored ZIP to the chosen path and replaces any file already there; Tentar
            // wraps the copy and the confirmation.
            if (salvar is not null) PaginaBase.Tentar(() => { System.IO.File.Copy(x.Arquivo, salvar, true); PaginaBase.Aviso("ZIP salvo em " + salvar, "Ok"); });
        }));
        acoes.Children.Add(Ui.BotaoIcone("\uE838", "Mostrar na pasta", () => Shell.MostrarNaPasta(x.Arquivo)));
        g.Children.Add(acoes.Em(2));
        return g;
    }

    private string TextoAcao() => _modo switch { ModoLote.Carimbo => "Gerar CNM e carimbar", ModoLote.Chancela => "Aplicar sinal público", _ => "Converter para TIFF" };

    /// <summary>
    /// Example: width 1200 is wide, so column 1 = min(460, max(360, 408)) = 408; at 1500 it caps at
    /// 460; at 900 it collapses to 0 and the side column moves to row 1, column 0 with a top
    /// margin.
    /// </summary>
    private void Responsivo()
    {
        var w = Bounds.Width;
        // Before the first layout the width is 0; the method skips this pass and acts again when
        // Bounds change.
        if (w <= 0) return;
        bool estreita = w < 1020;
        _layout.ColumnDefinitions[1].Width = estreita ? new GridLength(0) : new(Math.Min(460, Math.Max(360, w * .34)));
        Grid.SetColumn(_direita, estreita ? 0 : 1); Grid.SetRow(_direita, estreita ? 1 : 0);
        _direita.Margin = estreita ? new(0, 20, 0, 0) : new(20, 0, 0, 0);
    }

    private void RestaurarZona()
    {
        _tracejado.Stroke = Ui.B("Linha");
        _zona.Background = Ui.B("SuperficieAlt");
    }

    /// <summary>
    /// Settings may have changed while the user was away, so the warning, batch history and preview
    /// are all rebuilt on each entry.
    /// </summary>
    public override void AoEntrar(object? parametro)
    {
        ValidarConfig();
        CarregarLotes();
        AtualizarPrevia();
    }

    private void ValidarConfig()
    {
        var aviso = Lote.Validar(_modo);
        // A null result clears the alert; the Configurar button opens "serventia" in stamp mode
        // and "carimbo" otherwise.
        _alerta.Content = aviso is null ? null : Ui.Alerta(aviso, "Aviso", Ui.Botao("Configurar", null, "BtnSecundario", () => PaginaBase.Ir("config", _modo == ModoLote.Carimbo ? "serventia" : "carimbo"))).Com(a => a.Margin = new(0, 0, 0, 14));
    }

    /// <summary>
    /// Lazy: folders expand one level to *.pdf files, and any other path passes through unchanged
    /// for Adicionar to accept or count as ignored.
    /// </summary>
    private static IEnumerable<string> ExpandirPastas(IEnumerable<string> caminhos)
    {
        foreach (var c in caminhos)
        {
            if (System.IO.Directory.Exists(c))
            {
                foreach (var f in System.IO.Directory.EnumerateFiles(c, "*.pdf", System.IO.SearchOption.TopDirectoryOnly)) yield return f;
            }
            else yield return c;
        }
    }

    private async Task Escolher()
    {
        // Multiple selection is on, and both extension cases are listed for the filter.
        var lista = await Controls.Arquivos.Abrir("Escolha os PDFs das matrículas", "Arquivos PDF", new[] { "*.pdf", "*.PDF" }, true);
        if (lista.Count > 0) Adicionar(lista);
    }

    /// <summary>
    /// Rejects everything during a run; otherwise counts non-PDF paths as ignored, skips paths
    /// already listed and adds each new file with a detail line built from the number in its name.
    /// </summary>
    private void Adicionar(IEnumerable<string> arquivos)
    {
        if (_processando) return;
        int ignorados = 0;
        foreach (var caminho in arquivos)
        {
            if (!caminho.EndsWith(".pdf", StringComparison.OrdinalIgnoreCase)) { ignorados++; continue; }
            // Exact ordinal match, so the same file reached with different letter case is listed
            // twice.
            if (_itens.Any(i => string.Equals(i.Caminho, caminho, StringComparison.Ordinal))) continue;
            var item = new ArquivoItem { Caminho = caminho, Nome = System.IO.Path.GetFileName(caminho) };
            item.Remover = () => { if (!_processando) _itens.Remove(item); };
            var matricula = Formatos.NumeroDoArquivo(caminho);
            if (matricula is null)
            {
                item.Detalhe = "Sem número de matrícula no nome do arquivo";
                item.Status = "Verificar";
                // Only a warning: Processar queues every item not marked Ok, so these files are
                // still attempted.
                item.Tipo = TipoStatus.Aviso;
            }
            else
            {
                item.Detalhe = "Matrícula " + Formatos.Milhar(matricula.Value) + " → " + Formatos.Mat8(matricula.Value) + ".tiff";
                // The CNM is previewed only in stamp mode and only when the CNS is valid, since it
                // is calculated from that CNS.
                if (_modo == ModoLote.Carimbo && Cfg.CnsValido)
                    item.Detalhe += "   ·   CNM " + Cnm.Calcular(Cfg.Atual.Serventia.Cns, matricula.Value);
            }
            _itens.Add(item);
        }
        if (ignorados > 0) PaginaBase.Aviso(ignorados + " arquivo(s) ignorado(s): apenas PDF é aceito.", "Aviso");
        // A changed list makes the previous run's summary outdated.
        _resultado.Content = null;
    }

    /// <summary>
    /// Example: with 0 files the text reads "Nenhum arquivo na lista." and the drop zone gets 20 of
    /// vertical padding; from 1 file on the padding drops to 0 and the list takes the space.
    /// </summary>
    private void AtualizarEstado()
    {
        var n = _itens.Count;
        _status.Text = n == 0 ? "Nenhum arquivo na lista." : (n == 1 ? "1 arquivo na lista." : n + " arquivos na lista.");
        _btnProcessar.IsEnabled = n > 0 && !_processando;
        _btnLimpar.IsEnabled = n > 0 && !_processando;
        _btnEscolher.IsEnabled = !_processando;
        _zona.Padding = new(0, n == 0 ? 20 : 0, 0, n == 0 ? 20 : 0);
    }

    /// <summary>Atualiza a miniatura da primeira página do primeiro arquivo da lista.</summary>
    private async void AtualizarPrevia()
    {
        // async void, so every failure is caught below; the number captured here identifies this
        // request.
        var versao = ++_versaoPrevia;
        var primeiro = _itens.FirstOrDefault()?.Caminho;
        var pb = _pb.IsChecked == true;
        try
        {
            // primeiro may be null, and the legend then describes an example sheet; the rendered
            // pixels are disposed once encoded to PNG.
            var png = await Sta.Run(() => { using var px = Lote.Previa(_modo, primeiro, 110, pb); return Imagem.Png(px); })!;
            // A newer request started while this one rendered, so its result would overwrite
            // fresher output.
            if (versao != _versaoPrevia) return;
            // The bitmap is decoded while the stream is still open.
            using (var ms = new System.IO.MemoryStream(png)) _previa.Source = new Avalonia.Media.Imaging.Bitmap(ms);
            var matricula = primeiro is null ? null : Formatos.NumeroDoArquivo(primeiro);
            if (_modo == ModoLote.Carimbo)
                _cnmTexto.Text = !Cfg.CnsValido ? "Cadastre o CNS da serventia" : matricula is null ? "—" : Cnm.Calcular(Cfg.Atual.Serventia.Cns, matricula.Value);
            _previaLegenda.Text = primeiro is null ? "Folha A4 de exemplo — escolha um arquivo para ver a prévia real." : System.IO.Path.GetFileName(primeiro) + (pb ? " · preto e branco, como no TIFF" : "");
        }
        catch (Exception ex)
        {
            // The same stale check applies to errors, so an old failure cannot replace a newer
            // preview.
            if (versao != _versaoPrevia) return;
            _previa.Source = null;
            _previaLegenda.Text = "Não foi possível gerar a prévia: " + ex.Message;
        }
    }

    private void CarregarLotes()
    {
        var lista = Lote.Listar(_modo);
        // The chart gets per-day totals for 14 days, while the list shows at most 8 batches and is
        // set to null when there are none.
        _grafico.Dados = Lote.PorDia(lista, 14);
        _lotes.ItemsSource = lista.Count == 0 ? null : lista.Take(8).ToList();
    }

    /// <summary>
    /// Validates settings first, then processes the pending items in order, updating each row and
    /// the progress bar, zips the successes, and finally restores the page and shows a summary.
    /// </summary>
    private async Task Processar()
    {
        if (_processando) return;
        var aba = _modo == ModoLote.Carimbo ? "serventia" : "carimbo";
        var erro = Lote.Validar(_modo);
        if (erro is not null)
        {
            // Unmet configuration stops the run; the dialog only offers to open the matching
            // settings tab.
            if (await Controls.Dialogo.Confirmar("Configuração pendente", erro, "Abrir configurações", false)) PaginaBase.Ir("config", aba);
            return;
        }
        // Items already marked Ok are skipped, so a second run retries only new, warned or failed
        // files.
        var fila = _itens.Where(m => m.Tipo != TipoStatus.Ok).ToList();
        if (fila.Count == 0) { PaginaBase.Aviso("Todos os arquivos da lista já foram processados.", "Acento"); return; }

        // Set before the first await, so a second click or a drop during the run is rejected.
        _processando = true;
        AtualizarEstado();
        _resultado.Content = null;
        _progresso.IsVisible = true;
        _progresso.Value = 0;

        var ok = new List<ResultadoArquivo>();
        int erros = 0, i = 0;
        foreach (var item in fila)
        {
            item.Tipo = TipoStatus.Processando;
            item.Status = "Processando…";
            // i is incremented here and reused for the progress; with 3 files the bar moves to
            // 1/3, 2/3 and 1.
            _status.Text = "Processando " + (++i) + " de " + fila.Count + ": " + item.Nome;
            try
            {
                // Each file is awaited before the next starts, so files are processed one at a
                // time.
                var r = await Sta.Run(() => Lote.ProcessarArquivo(_modo, item.Caminho));
                if (r.Ok)
                {
                    ok.Add(r);
                    item.Tipo = TipoStatus.Ok;
                    item.Status = r.Mensagem;
                    item.Detalhe = "Matrícula " + Formatos.Milhar(r.Matricula) + "   ·   " + r.Paginas + (r.Paginas == 1 ? " página" : " páginas") + (string.IsNullOrEmpty(r.Cnm) ? "" : "   ·   CNM " + r.Cnm);
                }
                else
                {
                    erros++;
                    item.Tipo = TipoStatus.Erro;
                    item.Status = "Erro";
                    item.Detalhe = r.Mensagem;
                }
            }
            catch (Exception ex)
            {
                erros++;
                App.Registrar(ex);
                item.Tipo = TipoStatus.Erro;
                item.Status = "Erro";
                item.Detalhe = ex.Message;
            }
            _progresso.Value = (double)i / fila.Count;
        }

        string? zip = null;
        if (ok.Count > 0)
        {
            // A ZIP is made only when something succeeded; if it fails, the run still completes
            // and zip stays null.
            try { zip = await Task.Run(() => Lote.CriarZip(_modo, ok)); }
            catch (Exception ex) { PaginaBase.Aviso("Não foi possível criar o ZIP: " + ex.Message, "Perigo"); }
        }

        // Cleared only after the ZIP step, so the list stays locked until every stage has ended.
        _processando = false;
        _progresso.IsVisible = false;
        AtualizarEstado();
        CarregarLotes();
        // Example: 2 successes and 1 error give "2 arquivos processados e 1 com erro."
        var resumo = ok.Count + (ok.Count == 1 ? " arquivo processado" : " arquivos processados") + (erros > 0 ? " e " + erros + " com erro." : " com sucesso.");
        _status.Text = resumo;

        var acoes = new WrapPanel();
        if (zip is not null)
        {
            acoes.Children.Add(Ui.Botao("Mostrar ZIP", "\uE838", "BtnSecundario", () => Shell.MostrarNaPasta(zip)).Com(b => b.Margin = new(0, 0, 8, 0)));
            acoes.Children.Add(Ui.Botao("Ir para o controle", "\uE81C", "BtnSecundario", () => PaginaBase.Ir("controle")));
        }
        // Severity: errors with some successes is Aviso, all failed is Perigo, no errors is Ok;
        // the ZIP buttons appear only when a ZIP exists.
        _resultado.Content = Ui.Alerta(resumo + (zip is not null ? " O lote foi salvo em ZIP e os TIFFs estão no histórico." : ""), erros > 0 ? (ok.Count > 0 ? "Aviso" : "Perigo") : "Ok", acoes);
        PaginaBase.Aviso(resumo, erros > 0 ? "Aviso" : "Ok");
        // The reports page is invalidated because this run added new results.
        MainWindow.Instancia?.InvalidarPagina("relatorios");
    }
}
