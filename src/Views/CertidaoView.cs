/*
 * Avalonia page that builds a certidão for one matrícula. On entry, AoEntrar takes a passed-in
 * SessaoCertidao, resumes a pending one, or creates a new one. It then shows the session's page
 * images as thumbnails the user can select and reorder, lets the user request seals through
 * Selador, and passes the chosen pages to GeradorCertidao to produce a PDF. AoEntrar must run
 * before anything else, because it sets _sessao and fills _paginas, which every other method
 * reads. The order of _paginas is the certificate's page order and its Incluir flags pick the
 * pages; MontarPaginas rebuilds the whole thumbnail grid from that list after every change. New
 * seals are appended to the session, saved, and redrawn by MontarSelos.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using ObreTro.Controls;
using ObreTro.Core;
using static ObreTro.Controls.Ui;

namespace ObreTro.Views
{
    public sealed class CertidaoView : PaginaBase
    {
        /// <summary>
        /// Heading and subheading that the PaginaBase shell shows for this page.
        /// </summary>
        public override string Titulo => "Emissão de certidão";
        public override string Subtitulo => "Certidão de inteiro teor da matrícula, com selo eletrônico do TJMA.";

        /// <summary>
        /// Per-page state that outlives each rebuild of the grid: the image name inside the
        /// session, its thumbnail once loaded (null until then), and whether it goes into the
        /// certificate, which is on by default.
        /// </summary>
        private sealed class Pagina
        {
            public string Nome;
            public Bitmap? Miniatura;
            public bool Incluir = true;
        }

        /// <summary>
        /// Matrícula as received in AoEntrar, leading zeros included. It is kept between visits so
        /// that entering with a null parameter reuses the previous one.
        /// </summary>
        private string _mat8 = "";
        /// <summary>
        /// Current session. It is null until AoEntrar finishes, and SolicitarSelo and Gerar return
        /// early while it is null.
        /// </summary>
        private SessaoCertidao? _sessao;
        /// <summary>
        /// Page list whose order is the output order. Mover swaps entries in it, and Gerar reads it
        /// from first to last.
        /// </summary>
        private readonly List<Pagina> _paginas = new();

        private readonly StackPanel _raiz = new();
        private readonly WrapPanel _grade = new();
        private readonly StackPanel _selos = new();
        private readonly StackPanel _partes = new();

        private readonly ComboBox _ato = new() { HorizontalAlignment = HorizontalAlignment.Stretch };
        private readonly ComboBox _tabela = new() { HorizontalAlignment = HorizontalAlignment.Stretch };
        private readonly ComboBox _escrevente = new() { HorizontalAlignment = HorizontalAlignment.Stretch };
        private readonly TextBox _qtd = Caixa("1", null, true);
        private readonly TextBox _motivo = Caixa("", "Descreva o motivo da isenção", false);
        private readonly ToggleSwitch _isento = Chave("Selo isento");
        private readonly RadioButton _eletronica = new() { GroupName = "tipoCertidao", IsChecked = true };
        private readonly RadioButton _fisica = new() { GroupName = "tipoCertidao" };
        private readonly TextBlock _contador = Texto("", 14, "Tx", bold: true);
        private readonly TextBlock _cabecalho = Ui.Titulo("", 20);
        private readonly TextBlock _codigo = Texto("", 13, "InkTexto");

        private readonly ContentControl _alertaSelo = new();
        private readonly ContentControl _resultado = new();
        private readonly Button _btnSolicitar;
        private readonly Button _btnGerar;
        private readonly Control _formSelo;

        public CertidaoView()
        {
            // Cabeçalho com matrícula
            _raiz.Children.Add(new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("*,Auto"),
                Children =
                {
                    new Border
                    {
                        Background = B("Ink"),
                        CornerRadius = new CornerRadius(12),
                        Padding = new Thickness(24, 20, 24, 20),
                        Child = Pilha(4, Com(_cabecalho, t => t.Foreground = Brushes.White), _codigo)
                    },
                    Em(new StackPanel
                    {
                        VerticalAlignment = VerticalAlignment.Top,
                        Margin = new Thickness(12, 0, 0, 0),
                        Children =
                        {
                            Botao("Voltar ao controle", "\uE72B", "BtnSecundario", () => Ir("controle")),
                            Com(Botao("Certidões emitidas", "\uE7C3", "BtnSecundario", () => Ir("certidoes")), b => b.Margin = new Thickness(0, 8, 0, 0))
                        }
                    }, 1)
                }
            });

            // Selo
            _ato.ItemsSource = Selador.Atos;
            // Preselects the third entry of Selador.Atos.
            _ato.SelectedIndex = 2;
            _tabela.ItemsSource = Selador.Tabelas;
            // Tries the configured default table. If that value is not in Selador.Tabelas,
            // SelectedIndex stays -1 and the next line falls back to the first table.
            _tabela.SelectedItem = Cfg.Atual.Certidao.TabelaPadrao;
            if (_tabela.SelectedIndex < 0) _tabela.SelectedIndex = 0;
            // Shows the exemption-reason box only while the exemption switch is on. It starts
            // hidden to match the switch's initial state.
            _isento.IsCheckedChanged += (_, _) => _motivo.IsVisible = _isento.IsChecked == true;
            _motivo.IsVisible = false;
            // Starts with one empty party row, so the form always has at least one row (the remove
            // button keeps it that way).
            AdicionarParte("");

            _btnSolicitar = Botao("Solicitar selo", "\uE8EC", "Btn", async () => await SolicitarSelo());

            var gradeSelo = new AdaptiveGrid { MinColumnWidth = 220, MaxColumns = 3 };
            var campoAto = Campo("Ato", _ato);
            // The Ato field spans two of the grid's columns.
            AdaptiveGrid.SetSpan(campoAto, 2);
            gradeSelo.Children.Add(campoAto);
            gradeSelo.Children.Add(Campo("Tabela de custas", _tabela));
            gradeSelo.Children.Add(Campo("Quantidade", _qtd));
            gradeSelo.Children.Add(Com(Pilha(8, Texto("Isenção", 13, "Mudo", bold: true), _isento),
                p => p.VerticalAlignment = VerticalAlignment.Bottom));
            gradeSelo.Children.Add(Com(_motivo, m => m.VerticalAlignment = VerticalAlignment.Bottom));

            _formSelo = Pilha(14,
                Texto("Informe as partes, o ato e a quantidade. Escrevente e matrícula são preenchidos automaticamente.",
                    13, "Mudo"),
                Campo("Nome das partes", Pilha(8, _partes, Com(
                    Botao("Adicionar parte", "\uE710", "BtnSecundario", () => AdicionarParte("")),
                    b => b.HorizontalAlignment = HorizontalAlignment.Left))),
                gradeSelo,
                Com(_btnSolicitar, b => b.HorizontalAlignment = HorizontalAlignment.Left));

            // Seals card: the no-seal alert, the list of seals already issued, then the request
            // form below them.
            _raiz.Children.Add(Com(Cartao(Pilha(0,
                Cabecalho("\uE8EC", "Selos", "Poder Judiciário do Maranhão — selo eletrônico"),
                _alertaSelo,
                _selos,
                Com(_formSelo, f => f.Margin = new Thickness(0, 12, 0, 0))), 22),
                c => c.Margin = new Thickness(0, 20, 0, 0)));

            // Tipo de certidão
            _eletronica.Classes.Add("OpcaoCartao");
            // Both radio buttons share the group name tipoCertidao, so checking one unchecks the
            // other; electronic is the initial choice.
            _fisica.Classes.Add("OpcaoCartao");
            _eletronica.Content = OpcaoTipo("\uE7F8", "Certidão eletrônica", "Assinatura digital — sem linha para assinar.");
            _fisica.Content = OpcaoTipo("\uE70F", "Certidão física", "Com linha para assinatura manuscrita.");
            var gradeTipo = new AdaptiveGrid { MinColumnWidth = 240, MaxColumns = 3 };
            gradeTipo.Children.Add(_eletronica);
            gradeTipo.Children.Add(_fisica);
            gradeTipo.Children.Add(Campo("Escrevente responsável", _escrevente));
            _raiz.Children.Add(Com(Cartao(Pilha(0, Cabecalho("\uE8A5", "Tipo de certidão"), gradeTipo), 22),
                c => c.Margin = new Thickness(0, 20, 0, 0)));

            // Páginas
            var toolbar = new StackPanel { Orientation = Orientation.Horizontal };
            // Toolbar buttons that set every page's Incluir flag and rebuild the grid so the
            // checkboxes, opacity and counter match.
            toolbar.Children.Add(Botao("Todas", "\uE8B3", "BtnSecundario", () => { _paginas.ForEach(p => p.Incluir = true); MontarPaginas(); }));
            toolbar.Children.Add(Com(Botao("Nenhuma", null, "BtnSecundario", () => { _paginas.ForEach(p => p.Incluir = false); MontarPaginas(); }),
                b => b.Margin = new Thickness(8, 0, 0, 0)));
            _raiz.Children.Add(Com(Cartao(Pilha(0,
                Cabecalho("\uE8B9", "Páginas da certidão", "Marque as páginas que entram, use as setas para mudar a ordem e clique na página para ampliar.", toolbar),
                _grade), 22),
                c => c.Margin = new Thickness(0, 20, 0, 0)));

            // Rodapé de ação
            _btnGerar = Botao("Gerar certidão", "\uE8A5", "Btn", async () => await Gerar());
            // Footer with the selected-page counter and the generate button; _resultado below it
            // later holds the outcome alert and the file actions.
            _raiz.Children.Add(Com(Cartao(Pilha(14,
                new Grid
                {
                    Margin = new Thickness(0, 20, 0, 0),
                    ColumnDefinitions = new ColumnDefinitions("*,Auto"),
                    Children = { Com(_contador, c => c.VerticalAlignment = VerticalAlignment.Center), Em(_btnGerar, 1) }
                },
                _resultado), 18),
                c => c.Margin = new Thickness(0, 20, 0, 0)));

            // The whole stack of cards is wrapped in a scroll container as the page content.
            Content = Rolagem(_raiz);
        }

        /// <summary>
        /// Content for a certificate-type radio card: an icon in an auto-width column, then the
        /// title and the muted description stacked in the remaining column.
        /// </summary>
        private static Control OpcaoTipo(string glifo, string titulo, string texto)
        {
            var g = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*") };
            g.Children.Add(Com(Icone(glifo, 20, "Acento"), i => { i.Margin = new Thickness(0, 2, 12, 0); i.VerticalAlignment = VerticalAlignment.Top; }));
            g.Children.Add(Em(Pilha(2, Texto(titulo, 14.5, "Tx", bold: true), Texto(texto, 12.5, "Mudo")), 1));
            return g;
        }

        /// <summary>
        /// Adds one editable party row: a text box with a remove button in an auto-width second
        /// column.
        /// </summary>
        private void AdicionarParte(string valor)
        {
            var linha = new Grid
            {
                Margin = new Thickness(0, 0, 0, 8),
                ColumnDefinitions = new ColumnDefinitions("*,Auto")
            };
            var tb = Caixa(valor, "Nome da parte envolvida", false);
            linha.Children.Add(tb);
            linha.Children.Add(Em(BotaoIcone("\uE711", "Remover parte", () =>
            {
                // The last remaining row is never removed; its text is cleared instead, so there
                // is always a box to type into.
                if (_partes.Children.Count > 1) _partes.Children.Remove(linha);
                else tb.Text = "";
            }, negativo: false), 1));
            _partes.Children.Add(linha);
        }

        /// <summary>
        /// Reads the first TextBox of each row in display order, trims it and drops blanks. For
        /// example, rows "  X " and "" give the single entry "X", which goes to PedidoSelo.Partes.
        /// </summary>
        private List<string> Partes() => _partes.Children.OfType<Grid>()
            .Select(g => (g.Children.OfType<TextBox>().First().Text ?? "").Trim()).Where(x => x.Length > 0).ToList();

        /// <summary>
        /// Resets the page for a new visit and picks a session. A SessaoCertidao parameter is used
        /// as is; otherwise the matrícula comes from a string parameter or the previous visit.
        /// Declared async void, so errors during setup are caught and shown here, after which the
        /// user is sent back to the controle page.
        /// </summary>
        public override async void AoEntrar(object? parametro)
        {
            var iniciada = parametro as SessaoCertidao;
            // Precedence: the session's matrícula first, then the parameter as a string, then the
            // value already held.
            _mat8 = iniciada?.Info.Matricula ?? parametro as string ?? _mat8;
            _resultado.Content = null;
            _escrevente.ItemsSource = Cfg.Atual.Escreventes.ToList();
            _escrevente.SelectedItem = Cfg.EscreventeAtual;

            var mat = _mat8.TrimStart('0');
            // "00012345" is trimmed to "12345" and passed to Formatos.Milhar. An all-zero or empty
            // value becomes an empty string and shows "—".
            _cabecalho.Text = $"Matrícula nº {(mat.Length == 0 ? "—" : Formatos.Milhar(long.Parse(mat)))}";
            _codigo.Text = "Preparando…";
            _grade.Children.Clear();
            _selos.Children.Clear();
            // Clearing the session before any await means the thumbnail loader of an earlier visit
            // sees a different session and stops.
            _sessao = null;

            // Retomar certidão pendente que ainda não virou PDF
            try
            {
                if (iniciada != null)
                {
                    _sessao = iniciada;
                }
                else
                {
                    // Takes the first listed session of this matrícula whose status is not
                    // "gerada" and offers to resume it instead of creating a new one, so seals are
                    // not requested twice.
                    var pendente = SessaoCertidao.Listar(_mat8).FirstOrDefault(s => s.Info.Status != "gerada");
                    if (pendente != null && await Dialogo.Confirmar("Continuar certidão pendente?",
                        $"Existe uma certidão desta matrícula iniciada em {pendente.Info.DataCriacao:dd/MM/yyyy 'às' HH:mm} " +
                        $"(código {pendente.Info.Codigo}, {pendente.Selos.Count} selo(s)). Deseja continuar nela? " +
                        "Isso evita solicitar selos em duplicidade.", "Continuar", negativo: false))
                    {
                        _sessao = pendente;
                    }
                    else
                    {
                        Aviso("Extraindo as páginas da matrícula…", "Acento");
                        // Copies the matrícula into a local so the background call uses this
                        // visit's value even if _mat8 changes meanwhile.
                        var m = _mat8;
                        _sessao = await Sta.Run(() => SessaoCertidao.Criar(m));
                    }
                }
            }
            catch (Exception ex)
            {
                await Dialogo.Erro("Não foi possível iniciar a certidão", ex.Message);
                Ir("controle");
                return;
            }

            // From here on the code assumes a session exists; all three branches above either set
            // one or return.
            _codigo.Text = $"Código da certidão: {_sessao.Info.Codigo}   ·   iniciada em {_sessao.Info.DataCriacao:dd/MM/yyyy HH:mm}";
            _paginas.Clear();
            // Every image of the session starts as an included page, in the session's order.
            foreach (var nome in _sessao.Info.Imagens) _paginas.Add(new Pagina { Nome = nome });

            // Certidão já emitida: reapresenta as páginas usadas e oferece gerar de novo
            if (_sessao.Info.Status == "gerada" && _sessao.Info.ImagensUtilizadas.Count > 0)
            {
                var usadas = _sessao.Info.ImagensUtilizadas;
                // Puts the pages in the order they were used last time; pages not used get
                // int.MaxValue and go to the end. Example: used = [b, a] with pages a, b, c gives
                // b(0), a(1), c(MaxValue).
                _paginas.Sort((a, b) => Ordem(usadas, a.Nome).CompareTo(Ordem(usadas, b.Nome)));
                // Only the pages used before stay checked; the type radios are restored from the
                // saved TipoCertidao.
                foreach (var p in _paginas) p.Incluir = usadas.Contains(p.Nome);
                _eletronica.IsChecked = _sessao.Info.TipoCertidao != "fisica";
                _fisica.IsChecked = _sessao.Info.TipoCertidao == "fisica";
                _resultado.Content = Alerta(
                    $"Esta certidão já foi emitida em {(_sessao.Info.DataGeracao ?? _sessao.Info.DataCriacao):dd/MM/yyyy 'às' HH:mm}. " +
                    "Gerar novamente substitui o PDF usando os mesmos selos.", "Acento", Botao("Abrir PDF", "\uE8A7", "BtnSecundario",
                        () => { if (File.Exists(_sessao.PdfFinal)) Shell.Abrir(_sessao.PdfFinal); }));
            }

            // The grid is drawn first with "Carregando…" placeholders; thumbnails then fill in one
            // at a time.
            MontarPaginas();
            MontarSelos();
            await CarregarMiniaturas();
        }

        /// <summary>
        /// Position of the name in the used list, or int.MaxValue when absent, so unknown pages
        /// sort last.
        /// </summary>
        private static int Ordem(List<string> usadas, string nome)
        {
            var i = usadas.IndexOf(nome);
            return i < 0 ? int.MaxValue : i;
        }

        /// <summary>
        /// Gets the page file from GarantirPagina; a null path yields a null bitmap. Without a
        /// width the full image is decoded; with one the image is decoded at that width.
        /// </summary>
        private static Bitmap? CarregarBitmap(SessaoCertidao s, string nome, int? largura = null)
        {
            var arq = s.GarantirPagina(nome);
            if (arq == null) return null;
            using var fs = File.OpenRead(arq);
            // The file stream is disposed when the method returns, after the Bitmap has been
            // constructed from it.
            return largura == null ? new Bitmap(fs) : Bitmap.DecodeToWidth(fs, largura.Value, BitmapInterpolationMode.HighQuality);
        }

        /// <summary>
        /// Loads missing thumbnails in turn off the UI thread, at 360 pixels wide, and rebuilds the
        /// grid after each so it appears as soon as it is ready.
        /// </summary>
        private async Task CarregarMiniaturas()
        {
            var sessao = _sessao!;
            // Iterates over a copy, because Mover, the Todas/Nenhuma buttons or a new AoEntrar can
            // change _paginas during the awaits.
            foreach (var p in _paginas.Where(p => p.Miniatura == null).ToList())
            {
                var nome = p.Nome;
                Bitmap? mini = null;
                try
                {
                    mini = await Task.Run(() => CarregarBitmap(sessao, nome, 360));
                }
                catch (Exception ex) { App.Registrar(ex); }
                // If the user entered again meanwhile, _sessao is a different object. Stopping
                // here keeps thumbnails from the old session off the new pages.
                if (!ReferenceEquals(sessao, _sessao)) return;
                p.Miniatura = mini;
                MontarPaginas();
            }
        }

        /// <summary>
        /// Opens the page viewer at the clicked index. Titles mark excluded pages as "(fora da
        /// certidão)", and full-size images load on demand from the captured session and names, so
        /// later reorders do not shift what the viewer shows.
        /// </summary>
        private async void Ampliar(int indice)
        {
            var sessao = _sessao!;
            var nomes = _paginas.Select(p => p.Nome).ToList();
            var janela = new JanelaPagina(
                _paginas.Select((p, i) => $"Matrícula {_mat8.TrimStart('0')} — página {i + 1}" + (p.Incluir ? "" : " (fora da certidão)")).ToList(),
                indice, i => CarregarBitmap(sessao, nomes[i]), "Páginas da certidão");
            var dono = JanelaModal.Dono;
            // Modal over the owner window when one is known; otherwise a normal window.
            if (dono != null) await janela.ShowDialog(dono);
            else janela.Show();
        }

        /// <summary>
        /// Redraws the seal list from _sessao.Selos, showing a warning instead when there are none
        /// yet.
        /// </summary>
        private void MontarSelos()
        {
            _selos.Children.Clear();
            _alertaSelo.Content = _sessao!.Selos.Count == 0
                ? Com(Alerta("Esta certidão ainda não possui selos. Solicite os selos antes de gerar o PDF final.", "Aviso"),
                    a => a.Margin = new Thickness(0, 0, 0, 12))
                : null;
            foreach (var s in _sessao.Selos)
            {
                var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*") };
                Bitmap? qr = null;
                try
                {
                    // QrCode holds base64 image data. A blank value or any decode failure leaves
                    // qr null, and the seal card is then drawn without the image.
                    if (!string.IsNullOrWhiteSpace(s.QrCode))
                        using (var ms = new MemoryStream(Codec.DeBase64(s.QrCode))) qr = new Bitmap(ms);
                }
                catch { }
                if (qr != null)
                    grid.Children.Add(new Border
                    {
                        Background = Brushes.White,
                        Padding = new Thickness(4),
                        Margin = new Thickness(0, 0, 16, 0),
                        VerticalAlignment = VerticalAlignment.Top,
                        Child = new Image { Source = qr, Width = 84, Height = 84 }
                    });
                var dados = Pilha(4,
                    new StackPanel
                    {
                        Orientation = Orientation.Horizontal,
                        Spacing = 10,
                        Children = { Texto($"Selo {s.NumeroSelo}", 15, "Tx", bold: true), Chip($"Ato {s.Ato}", "OkSuave", "Ok") }
                    },
                    Texto(s.TextoSelo, 13, "Mudo"));
                grid.Children.Add(Em(dados, 1));
                _selos.Children.Add(new Border
                {
                    BorderBrush = B("Linha"),
                    BorderThickness = new Thickness(1),
                    CornerRadius = new CornerRadius(10),
                    Padding = new Thickness(16),
                    Margin = new Thickness(0, 0, 0, 10),
                    Child = grid
                });
            }
        }

        /// <summary>
        /// Rebuilds one card per page from _paginas. Each card has the thumbnail, an include
        /// checkbox and move buttons, and rebuilding refreshes the page numbers and the edge
        /// buttons' enabled state after any reorder.
        /// </summary>
        private void MontarPaginas()
        {
            _grade.Children.Clear();
            for (int i = 0; i < _paginas.Count; i++)
            {
                var p = _paginas[i];
                // The for loop variable is shared across iterations, so each card's click and move
                // handlers capture their own copy of the index.
                int idx = i;
                // Excluded pages are drawn at 35% opacity; the checkbox handler below keeps this
                // in sync.
                var img = new Image { Source = p.Miniatura, Height = 230, Stretch = Stretch.Uniform, Opacity = p.Incluir ? 1 : 0.35 };
                RenderOptions.SetBitmapInterpolationMode(img, BitmapInterpolationMode.HighQuality);
                var carregando = Texto(p.Miniatura == null ? "Carregando…" : "", 12, "Mudo");
                carregando.HorizontalAlignment = HorizontalAlignment.Center;
                carregando.VerticalAlignment = VerticalAlignment.Center;
                // Magnifier badge that is hidden until the pointer is over the thumbnail.
                var lupa = new Border
                {
                    Width = 30, Height = 30, CornerRadius = new CornerRadius(15),
                    Background = new SolidColorBrush(Color.FromArgb(190, 20, 33, 61)),
                    HorizontalAlignment = HorizontalAlignment.Right,
                    VerticalAlignment = VerticalAlignment.Top,
                    Margin = new Thickness(6),
                    Opacity = 0,
                    Child = Com(Icone("\uE8A3", 13, "Ceu"), ic => ic.HorizontalAlignment = HorizontalAlignment.Center)
                };
                var miniatura = new Grid
                {
                    Height = 230,
                    Cursor = Mao,
                    Background = Brushes.Transparent,
                    Children = { carregando, img, lupa }
                };
                ToolTip.SetTip(miniatura, "Clique para ampliar");
                miniatura.PointerEntered += (_, _) => lupa.Opacity = 1;
                miniatura.PointerExited += (_, _) => lupa.Opacity = 0;
                miniatura.PointerReleased += (_, _) => Ampliar(idx);
                var incluir = new CheckBox { IsChecked = p.Incluir, Content = $"Página {i + 1}" };
                var demais = new StackPanel
                {
                    Orientation = Orientation.Horizontal,
                    HorizontalAlignment = HorizontalAlignment.Right,
                    Children =
                    {
                        Com(BotaoIcone("\uE76B", "Mover para antes", () => Mover(idx, -1)), b => b.IsEnabled = idx > 0),
                        Com(BotaoIcone("\uE76C", "Mover para depois", () => Mover(idx, 1)), b => b.IsEnabled = idx < _paginas.Count - 1)
                    }
                };
                var rodape = new Grid
                {
                    Margin = new Thickness(0, 10, 0, 0),
                    Children = { incluir, demais }
                };
                var cartao = new Border
                {
                    Width = 200,
                    Margin = new Thickness(0, 0, 14, 14),
                    Padding = new Thickness(10),
                    CornerRadius = new CornerRadius(10),
                    BorderThickness = new Thickness(1.5),
                    BorderBrush = p.Incluir ? B("Acento") : B("Linha"),
                    Background = B("Superficie"),
                    Child = Pilha(0,
                        new Border { Background = B("Papel"), CornerRadius = new CornerRadius(6), Child = miniatura, ClipToBounds = true },
                        rodape)
                };
                // Toggling updates this card and the counter in place without rebuilding the grid,
                // so the flag lives on the Pagina and survives the next rebuild.
                incluir.IsCheckedChanged += (_, _) =>
                {
                    p.Incluir = incluir.IsChecked == true;
                    img.Opacity = p.Incluir ? 1 : 0.35;
                    cartao.BorderBrush = p.Incluir ? B("Acento") : B("Linha");
                    Contar();
                };
                _grade.Children.Add(cartao);
            }
            Contar();
        }

        /// <summary>
        /// Swaps page i with its neighbour i+d. Out-of-range moves are ignored, which matches the
        /// disabled arrows on the first and last card.
        /// </summary>
        private void Mover(int i, int d)
        {
            int j = i + d;
            if (j < 0 || j >= _paginas.Count) return;
            (_paginas[i], _paginas[j]) = (_paginas[j], _paginas[i]);
            MontarPaginas();
        }

        /// <summary>
        /// Updates the "n de total" counter and enables Gerar only when at least one page is
        /// included; for example, 0 of 5 disables it.
        /// </summary>
        private void Contar()
        {
            int n = _paginas.Count(p => p.Incluir);
            _contador.Text = $"{n} de {_paginas.Count} páginas selecionadas";
            _btnGerar.IsEnabled = n > 0;
        }

        /// <summary>
        /// Checks the ato and the quantity, asks for confirmation, then requests the seals through
        /// Selador.SolicitarAsync. The quantity must parse as an integer of at least 1; "0" or
        /// "abc" show an info dialog and stop.
        /// </summary>
        private async Task SolicitarSelo()
        {
            if (_sessao == null) return;
            var esc = _escrevente.SelectedItem as Escrevente;
            if (_ato.SelectedItem is not AtoSelo ato)
            {
                await Dialogo.Info("Selecione o ato", "Escolha o ato do selo.");
                return;
            }
            if (!int.TryParse(_qtd.Text, out var qtd) || qtd < 1)
            {
                await Dialogo.Info("Quantidade inválida", "Informe uma quantidade maior que zero.");
                return;
            }
            if (!await Dialogo.Confirmar("Solicitar selo", $"Serão solicitados {qtd} selo(s) do ato {ato.Codigo} (tabela {_tabela.SelectedItem}) ao selador do TJMA. Confirmar?", "Solicitar", negativo: false))
                return;

            // Disabled during the request so a second click cannot issue a duplicate request;
            // finally re-enables it on success or failure.
            _btnSolicitar.IsEnabled = false;
            try
            {
                var novos = await Selador.SolicitarAsync(new PedidoSelo
                {
                    Ato = ato.Codigo,
                    Tabela = _tabela.SelectedItem as string ?? "2026",
                    Quantidade = qtd,
                    Partes = Partes(),
                    Isento = _isento.IsChecked == true,
                    MotivoIsencao = _motivo.Text,
                    Matricula = _mat8,
                    Escrevente = esc?.Nome ?? ""
                });
                // New seals are appended to the session and saved before the list is redrawn, so a
                // resumed session shows them again.
                _sessao.Selos.AddRange(novos);
                _sessao.SalvarSelos();
                MontarSelos();
                Aviso($"{novos.Count} selo(s) gerado(s) com sucesso.", "Ok");
            }
            catch (Exception ex)
            {
                await Dialogo.Erro("Selo não gerado", ex.Message);
            }
            finally { _btnSolicitar.IsEnabled = true; }
        }

        /// <summary>
        /// Requires a selected escrevente, offering the escreventes settings page otherwise, and
        /// confirms before generating with no seal. It then produces the PDF from the included
        /// pages in their current order and the chosen type, and finally offers actions on the
        /// file.
        /// </summary>
        private async Task Gerar()
        {
            if (_sessao == null) return;
            var esc = _escrevente.SelectedItem as Escrevente;
            if (esc == null)
            {
                if (await Dialogo.Confirmar("Escrevente não cadastrado", "Cadastre o escrevente (nome e cargo) para constar na certidão.", "Cadastrar", negativo: false))
                    Ir("config", "escreventes");
                return;
            }
            if (_sessao.Selos.Count == 0 &&
                !await Dialogo.Confirmar("Certidão sem selo", "Nenhum selo foi solicitado para esta certidão. Deseja gerar mesmo assim?", "Gerar sem selo", negativo: false))
                return;

            // Remembers the chosen escrevente locally; a failure to save these settings is ignored
            // and does not stop generation.
            Cfg.Local.EscreventeId = esc.Id;
            try { Cfg.SalvarLocal(); } catch { }
            var imagens = _paginas.Where(p => p.Incluir).Select(p => p.Nome).ToList();
            bool fisica = _fisica.IsChecked == true;
            _btnGerar.IsEnabled = false;
            try
            {
                // Captures the session so the background call and the result text keep using it
                // even if _sessao is replaced.
                var s = _sessao;
                var pdf = await Sta.Run(() => GeradorCertidao.Gerar(s, imagens, fisica, esc));

                var acoes = new WrapPanel();
                acoes.Children.Add(Com(Botao("Abrir PDF", "\uE8A7", "Btn", () => Shell.Abrir(pdf)), b => b.Margin = new Thickness(0, 0, 8, 0)));
                acoes.Children.Add(Com(Botao("Salvar como…", "\uE74E", "BtnSecundario", async () =>
                {
                    var destino = await Controls.Arquivos.Salvar("Salvar certidão", System.IO.Path.GetFileName(pdf), "PDF", "pdf");
                    // Copies the generated PDF to the chosen path, overwriting an existing file;
                    // Tentar handles a failed copy with the message given here.
                    if (destino != null) Tentar(() => File.Copy(pdf, destino, true), "Não foi possível concluir");
                }), b => b.Margin = new Thickness(0, 0, 8, 0)));
                acoes.Children.Add(Botao("Mostrar na pasta", "\uE838", "BtnSecundario", () => Shell.MostrarNaPasta(pdf)));

                // The result alert reports the total sheet count and the number of seals read from
                // the session after generation.
                _resultado.Content = Pilha(10,
                    Alerta($"Certidão gerada: {s.Info.QtdFolhasTotal} folhas, {s.Selos.Count} selo(s).", "Ok"),
                    acoes);
                Aviso("Certidão gerada com sucesso.", "Ok");
                // The new PDF is opened right away as well as being offered through the buttons
                // above.
                Shell.Abrir(pdf);
            }
            catch (Exception ex)
            {
                await Dialogo.Erro("Erro ao gerar a certidão", ex.Message);
            }
            finally { _btnGerar.IsEnabled = true; }
        }
    }
}
