/*
 * End-to-end tests that drive each job of the program through its real code: batch stamping and
 * conversion, certificates with seals, the personal and real indicators, log import, settings,
 * theme, licence, updates and data import. Every test opens a `Dados` scope, then seeds files or
 * `Cfg.Atual`, then calls the same static services or headless Avalonia windows the app uses.
 * Results are checked on disk, in rendered text or through external tools such as libtiff's
 * `tiffinfo`/`tiffcp` and a Python `http.server`. Because they share process-wide state
 * (`Cfg.Atual`, `AppPaths`, the current `Application`), the tests sit in one xUnit collection, so
 * xUnit does not run them in parallel with each other.
 */
using System.Formats.Tar;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Media;
using Avalonia.Styling;
using ObreTro.Controls;
using ObreTro.Core;
using ObreTro.Models;
using ObreTro.Views;
using SkiaSharp;
using Xunit;
using static ObreTro.Tests.Ambiente;

namespace ObreTro.Tests;

/// <summary>One test per job of the program, through its own code as it joins it.</summary>
[Collection("DocMark")]
public class TrabalhosTests
{
    /// <summary>
    /// One 16×4 one-bit page: `Stride` 2 bytes per row times 4 rows gives the 8 bytes, and every
    /// bit is set.
    /// </summary>
    static PaginaPB Branca() => new() { Largura = 16, Altura = 4, Stride = 2, Bits = Enumerable.Repeat((byte)0xFF, 8).ToArray() };

    /// <summary>
    /// Writes one single-page TIFF per number into the history folder, named with `Formatos.Mat8`;
    /// for 10 that is 00000010.tiff, as the sync test further down expects.
    /// </summary>
    static void Tiffs(params long[] numeros)
    {
        foreach (var n in numeros) TiffG4.Salvar(new[] { Branca() }, Path.Combine(AppPaths.Historico, Formatos.Mat8(n) + ".tiff"));
    }

    /// <summary>
    /// The clerk passed to `GeradorCertidao.Gerar` and whose name goes into the seal request.
    /// </summary>
    static readonly Escrevente Maria = new() { Id = "e1", Nome = "Maria Souza", Cargo = "Escrevente Autorizada" };

    [AvaloniaFact]
    public void Ativacao_mostra_erro_de_digitacao_e_a_recusa_do_servidor()
    {
        using var d = new Dados();
        var j = new JanelaAtivacao(new ResultadoLicenca { Situacao = SituacaoLicenca.SemLicenca, Mensagem = Licenca.Mensagem(SituacaoLicenca.SemLicenca) });
        var fim = j.Exibir();
        var caixa = Tela.Achar<TextBox>(j).Single();
        var valida = Chaves.Valida();

        // Swaps only the last character for a different one (B if it was A, otherwise A), so the
        // key fails the program's own check and is refused locally before any server call.
        caixa.Text = valida[..^1] + (valida[^1] == 'A' ? 'B' : 'A');
        Tela.Clicar(Tela.Botao(j, "Ativar"));
        Tela.Esperar(() => Tela.Textos(j).Contains("A chave tem erro de digitação"), "typing message");

        // The lower-case form must pass the local check, so the refusal now has to come from the
        // licence server, not from the typing check.
        caixa.Text = valida.ToLowerInvariant();
        Tela.Clicar(Tela.Botao(j, "Ativar"));
        Tela.Esperar(() => Tela.Textos(j).Contains("Esta chave não está cadastrada no servidor de licenças"), "stand-in refusal");
        Assert.DoesNotContain("erro de digitação", Tela.Textos(j));
        // A refused key must leave no licence file and no current licence behind.
        Assert.False(File.Exists(d.LicencaJson));
        Assert.Null(Licenca.Atual);

        // Sair completes the `Exibir` task with false, which callers take as activation not done.
        Tela.Clicar(Tela.Botao(j, "Sair"));
        Tela.Esperar(() => fim.IsCompleted, "Sair closes");
        Assert.False(fim.Result);
    }

    [AvaloniaFact]
    public void Menu_lateral_abre_cada_pagina_e_Inicio_mostra_o_historico()
    {
        using var d = new Dados();
        // Numbers 1, 2, 5 and 7 give 4 files, 3 gaps (3, 4, 6) and a highest number of 7, the
        // values asserted below.
        Tiffs(1, 2, 5, 7);
        // An empty ZIP still counts as one batch made today, so "Lotes hoje" reads 1.
        Lote.CriarZip(ModoLote.Conversao, new List<ResultadoArquivo>());
        var w = Tela.Principal();
        Tela.Esperar(() => Tela.Estatistica(w, "Matrículas no histórico") == "4", "history count");
        Assert.Equal("3", Tela.Estatistica(w, "Faltantes na sequência"));
        Assert.Equal("7", Tela.Estatistica(w, "Maior matrícula"));
        Assert.Equal("1", Tela.Estatistica(w, "Lotes hoje"));
        // No CNS is configured in a fresh `Dados` scope, so the home page shows the hint to
        // register it.
        Assert.Contains("Cadastre o CNS da serventia", Tela.Textos(w));

        var paginas = new Dictionary<string, Type>
        {
            ["Início"] = typeof(InicioView), ["Carimbo digital (CNM)"] = typeof(LoteView), ["Sinal público"] = typeof(LoteView),
            ["PDF para TIFF"] = typeof(LoteView), ["Controle de conversões"] = typeof(ControleView),
            ["Certidões emitidas"] = typeof(CertidoesView), ["Relatórios"] = typeof(RelatoriosView),
            ["Indicador pessoal"] = typeof(IndicadorPessoalView), ["Indicador real"] = typeof(IndicadorRealView),
            ["Logs do indicador"] = typeof(LogsView), ["Configurações"] = typeof(ConfigView),
        };
        // The side menu items are the radio buttons with the Nav class; each one's tooltip is its
        // page label.
        var menu = Tela.Achar<RadioButton>(w).Where(r => r.Classes.Contains("Nav")).ToList();
        // Both sides are sorted, so this checks that the menu and the expected pages hold the same
        // labels, whatever their order.
        Assert.Equal(paginas.Keys.Order(), menu.Select(r => (string)ToolTip.GetTip(r)).Order());
        foreach (var item in Enumerable.Reverse(menu))          // Início (already checked) comes last
        {
            item.IsChecked = true;
            Tela.Bombear(150);
            // Exactly one page is hosted at a time; a leftover page from a previous item would
            // make `Single` throw.
            var pagina = Tela.Achar<IPagina>(w).Single();
            Assert.IsType(paginas[(string)ToolTip.GetTip(item)], pagina);
            // `LoteView` serves three menu items, so its title is what tells the modes apart.
            if (pagina is LoteView) Assert.Equal((string)ToolTip.GetTip(item), pagina.Titulo);
        }
        Tela.Bombear(500);
        Assert.Empty(Tela.Dialogos);
        // The message argument shows the error log's contents when the assertion fails.
        Assert.False(File.Exists(d.ErrosLog), File.Exists(d.ErrosLog) ? File.ReadAllText(d.ErrosLog) : "");
    }

    [Fact]
    public void Carimbo_grava_CNM_TIFF_G4_PDF_e_lote()
    {
        using var d = new Dados();
        // The CNM is derived from the CNS and the registration number, so the CNS must be saved
        // before processing.
        Cfg.Atual.Serventia.Cns = "123456";
        Cfg.Salvar();
        // The registration number 1234 is read from the file name, not from the PDF's content.
        var pdf = Pdf(d.Entrada, "00001234.pdf", 2);

        var r = Lote.ProcessarArquivo(ModoLote.Carimbo, pdf);
        Assert.True(r.Ok, r.Mensagem);
        Assert.Equal(Cnm.Calcular("123456", 1234), r.Cnm);
        Assert.Equal(Path.Combine(AppPaths.Historico, "00001234.tiff"), r.Tiff);
        var (c, info) = Rodar("tiffinfo", r.Tiff);
        Assert.Equal(0, c);
        // `tiffinfo` prints one Compression line per directory, so two matches mean both pages
        // were written as Group 4.
        Assert.Equal(2, Regex.Matches(info, "Compression Scheme: CCITT Group 4").Count);
        var (c2, erros) = Rodar("tiffcp", "-c", "none", r.Tiff, Path.Combine(d.Pasta, "decodificado.tif"));
        // Decoding the file to uncompressed with `tiffcp` must exit 0 and print nothing, so the G4
        // data decodes without any libtiff message.
        Assert.True(c2 == 0 && erros.Trim().Length == 0, erros);
        Assert.Equal(Path.Combine(AppPaths.PdfStore, "00001234.pdf"), r.Pdf);
        using (var guardado = new PdfAberto(r.Pdf)) Assert.Equal(2, guardado.Paginas);

        var zip = Lote.CriarZip(ModoLote.Carimbo, new List<ResultadoArquivo> { r });
        var lote = Assert.Single(Lote.Listar(ModoLote.Carimbo));
        // The listed batch must be the ZIP just created, holding one file.
        Assert.Equal((zip, 1), (lote.Arquivo, lote.Quantidade));

        // the stamp is on the stored pages and in the preview; a plain conversion leaves that spot blank
        var k = Cfg.Atual.Carimbo;
        // More than 40 matches in a 45×5 box at the configured stamp position means the stamp was
        // drawn on the stored PDF.
        Assert.True(EscurosNaPagina(r.Pdf, 1, k.X, k.Y, 45, 5) > 40);
        using (var previa = Lote.Previa(ModoLote.Carimbo, pdf, 100, false)) Assert.True(Escuros(previa, 100, k.X, k.Y, 45, 5) > 40);
        // A copy under number 1235 is converted without stamping, and the same box must read 0.
        var copia = Path.Combine(d.Entrada, "00001235.pdf");
        File.Copy(pdf, copia);
        var conv = Lote.ProcessarArquivo(ModoLote.Conversao, copia);
        Assert.Equal(0, EscurosNaPagina(conv.Pdf, 0, k.X, k.Y, 45, 5));

        // A name with no digits is refused with this exact message.
        var sem = Lote.ProcessarArquivo(ModoLote.Carimbo, Pdf(d.Entrada, "matricula.pdf"));
        Assert.False(sem.Ok);
        Assert.Equal("Sem número de matrícula no nome do arquivo.", sem.Mensagem);
        // Only 1234 and 1235 are in the history, so the refused file wrote no TIFF.
        Assert.Equal(2, Directory.GetFiles(AppPaths.Historico).Length);
    }

    [Fact]
    public void Chancela_pede_a_assinatura_e_a_aplica_nas_paginas_escolhidas()
    {
        using var d = new Dados();
        var pdf = Pdf(d.Entrada, "00000077.pdf", 2);
        // Without a signature image the mode fails validation, and processing returns that same
        // message instead of writing output.
        Assert.Contains("Anexe a assinatura do oficial", Lote.Validar(ModoLote.Chancela));
        var recusado = Lote.ProcessarArquivo(ModoLote.Chancela, pdf);
        Assert.False(recusado.Ok);
        Assert.Equal(Lote.Validar(ModoLote.Chancela), recusado.Mensagem);

        var ass = Cfg.Atual.Chancela.Assinatura;
        // Writes a 180×90 PNG filled with a dark colour at the path the signature settings point
        // to.
        using (var png = new SKBitmap(180, 90)) { png.Erase(new SKColor(20, 20, 90)); Imagem.SalvarPng(png, AppPaths.Recurso(ass.Arquivo)); }
        // "primeira" limits the signature to one page, which the two page checks below tell apart.
        Cfg.Atual.Chancela.Paginas = "primeira";
        Assert.Null(Lote.Validar(ModoLote.Chancela));
        var r = Lote.ProcessarArquivo(ModoLote.Chancela, pdf);
        Assert.True(r.Ok, r.Mensagem);
        Assert.Equal("Chancelado", r.Mensagem);
        Assert.True(File.Exists(r.Tiff));
        // Half the width matches the 2:1 shape of the 180×90 image.
        double alto = ass.Largura / 2;
        // The box is inset by 1 point on each side so that edge anti-aliasing does not count.
        Assert.True(EscurosNaPagina(r.Pdf, 0, ass.X + 1, ass.Y + 1, ass.Largura - 2, alto - 2) > 1000);
        // The other page gets 0 in the full box, so only the chosen page carries the signature.
        Assert.Equal(0, EscurosNaPagina(r.Pdf, 1, ass.X, ass.Y, ass.Largura, alto));
    }

    [Fact]
    public void Conversao_usa_o_dpi_e_guarda_PDF_de_1_bit()
    {
        using var d = new Dados();
        Cfg.Atual.Conversao.Dpi = 150;
        // "pb" selects the 1-bit mode that the PDF dictionary check below expects.
        Cfg.Atual.Conversao.ModoPdf = "pb";
        var r = Lote.ProcessarArquivo(ModoLote.Conversao, Pdf(d.Entrada, "00000031.pdf"));
        Assert.True(r.Ok, r.Mensagem);
        Assert.Equal("Convertido", r.Mensagem);
        var (_, info) = Rodar("tiffinfo", r.Tiff);
        Assert.Contains("Resolution: 150, 150 pixels/inch", info);
        var altura = Regex.Match(info, @"Image Width: 1240 Image Length: (\d+)").Groups[1].Value;   // A4 width at 150 dpi
        // A4 is 11.69 in tall, and at 150 dpi that is 1753.9 px, so either rounding is accepted.
        Assert.InRange(int.Parse(altura), 1753, 1754);
        // Latin-1 maps each byte to one character, so the binary PDF can be searched as text.
        var bruto = Encoding.Latin1.GetString(File.ReadAllBytes(r.Pdf));
        Assert.Contains($"/Width 1240 /Height {altura} /ColorSpace /DeviceGray /BitsPerComponent 1 /Filter /FlateDecode", bruto);
        // No JPEG filter anywhere: the stored page is only the 1-bit image.
        Assert.DoesNotContain("/DCTDecode", bruto);
        Assert.True(EscurosNaPagina(r.Pdf, 0, 25, 50, 100, 12) > 100);   // the text survived the 1-bit image
    }

    [AvaloniaFact]
    public void Controle_lista_filtra_exclui_sincroniza_e_mostra_o_XML()
    {
        using var d = new Dados();
        // Numbers 10, 11 and 20 each get a history TIFF and a stored PDF.
        foreach (var n in new long[] { 10, 11, 20 }) { Tiffs(n); Pdf(AppPaths.PdfStore, Formatos.Mat8(n) + ".pdf"); }
        var w = Tela.Principal("controle");
        var pagina = Tela.Pagina<ControleView>(w);
        var lista = Tela.Achar<ListBox>(pagina).Single();
        // Reads the list's current source on each call; a null or differently typed source counts
        // as empty.
        IEnumerable<RegistroHistorico> Itens() => lista.ItemsSource as IEnumerable<RegistroHistorico> ?? [];
        Tela.Esperar(() => Itens().Count() == 3, "history listed");
        Tela.Caixa(pagina, "Ex.: 12345").Text = "11";
        Tela.Clicar(Tela.Botao(pagina, "Filtrar"));
        Assert.Equal(new long[] { 11 }, Itens().Select(r => r.Numero));

        var r11 = Itens().Single();
        // Excluir removes both the TIFF and the stored PDF of the record.
        Historico.Excluir(r11);
        Assert.False(File.Exists(r11.Tiff) || File.Exists(r11.Pdf));

        var nuvem = Path.Combine(d.Pasta, "nextcloud");
        Directory.CreateDirectory(nuvem);
        // Two stale files in the target, with .tiff and .tif extensions, must be gone after
        // syncing.
        File.WriteAllText(Path.Combine(nuvem, "00000099.tiff"), "antigo");
        File.WriteAllText(Path.Combine(nuvem, "00000098.tif"), "antigo");
        Assert.Equal(2, Historico.Sincronizar(nuvem));
        // After syncing the target holds exactly the two remaining records: the stale files are
        // removed and the deleted 11 is not copied.
        Assert.Equal(new[] { "00000010.tiff", "00000020.tiff" }, Directory.GetFiles(nuvem).Select(Path.GetFileName).Order());
        var origem = Path.Combine(AppPaths.Historico, "00000010.tiff");
        // The copy keeps the source's last-write time.
        Assert.Equal(File.GetLastWriteTime(origem), File.GetLastWriteTime(Path.Combine(nuvem, "00000010.tiff")));

        // The document is given as 11 plain digits and the date as ddMMyyyy.
        const string xml = "<?xml version=\"1.0\" encoding=\"utf-8\"?><BANCOLIGHT><INDIVIDUO><NOME>Ana Lima</NOME><CNPJCPF>12345678909</CNPJCPF>"
            + "<NMATRICULA>10</NMATRICULA><TIPODEATO>DOACAO</TIPODEATO><DTREGAVERB>15012026</DTREGAVERB><DTVENDA></DTVENDA></INDIVIDUO></BANCOLIGHT>";
        var guardado = IndicadorPessoal.ArmazenarXml(Encoding.UTF8.GetBytes(xml), "anexo.xml");
        // `ArmazenarXml` keeps the given file name under the current-XML folder.
        Assert.True(File.Exists(Path.Combine(AppPaths.IndicadorXmlAtual, "anexo.xml")));
        var ind = Assert.Single(IndicadorPessoal.LerXml(guardado));
        // Reading back formats the 11 digits as a CPF and the date as dd/MM/yyyy.
        Assert.Equal(("Ana Lima", "123.456.789-09", "10", "15/01/2026"), (ind.Nome, ind.Documento, ind.Matricula, ind.DataRegistro));
        var visor = new JanelaXml();
        visor.Show();
        Tela.Esperar(() => Tela.Textos(visor).Contains("1 indivíduo(s) no arquivo."), "XML viewer");
        // The viewer must open without raising any other dialog.
        Assert.DoesNotContain(Tela.Dialogos, x => x != visor);
    }

    [Fact]
    public async Task Certidao_extrai_paginas_pede_selo_e_gera_o_PDF()
    {
        using var d = new Dados();
        // A converted 3-page registration provides the page images the certificate session is
        // built from.
        Assert.True(Lote.ProcessarArquivo(ModoLote.Conversao, Pdf(d.Entrada, "00000042.pdf", 3)).Ok);
        var s = SessaoCertidao.Criar("00000042");
        Assert.Equal(3, s.Info.Imagens.Count);
        // Reads the dimensions of each page image file as a JPEG.
        Assert.All(s.Info.Imagens, n => Codec.DimensoesJpeg(File.ReadAllBytes(s.CaminhoImagem(n)), out _, out _, out _));

        // Points the sealing client at the local test service.
        ConfigurarSelador();
        var selo = Assert.Single(await Selador.SolicitarAsync(new PedidoSelo { Ato = "16.24.4", Matricula = "00000042", Escrevente = Maria.Nome }));
        // The seal number is MA followed by 10 digits.
        Assert.Matches(@"^MA\d{10}$", selo.NumeroSelo);
        // The seal text shows the registration as 42, without leading zeros.
        Assert.Contains("Partes: Certidão de Matrícula nº 42.", selo.TextoSelo);
        s.Selos.Add(selo);
        // The seal is written to disk, so `Listar` below must read it back.
        s.SalvarSelos();

        var pendente = Assert.Single(SessaoCertidao.Listar("00000042"));
        Assert.Equal(("pendente", s.Info.Codigo, selo.NumeroSelo), (pendente.Info.Status, pendente.Info.Codigo, pendente.Selos.Single().NumeroSelo));
        // Picks the third and first images, in that order.
        var escolhidas = new List<string> { pendente.Info.Imagens[2], pendente.Info.Imagens[0] };
        var caminho = GeradorCertidao.Gerar(pendente, escolhidas, false, Maria);

        int total;
        using (var pa = new PdfAberto(caminho)) total = pa.Paginas;
        var texto = TextoPdf(caminho);
        // Counts lines of the form "Página N de total", one per page that carries that footer.
        int paginasTexto = Regex.Matches(texto, $@"^Página \d+ de {total}$", RegexOptions.Multiline).Count;
        Assert.True(paginasTexto >= 1, texto);
        // Image pages plus footer pages make up the total, so only text pages carry the footer.
        Assert.Equal(escolhidas.Count + paginasTexto, total);
        // The first footer page follows the two image pages, so its number is 3.
        Assert.Contains($"\nPágina {escolhidas.Count + 1} de {total}\n", texto);
        Assert.Contains($"\nPágina {total} de {total}\n", texto);
        Assert.Contains("CERTIDÃO DE INTEIRO TEOR", texto);
        Assert.Contains($"\n{total:00},\n", texto);               // "folhas numeradas de nº 01 a NN,"
        Assert.Contains("Selo: " + selo.NumeroSelo, texto);
        // Generating sets the sheet count and moves the saved status from pendente to gerada.
        Assert.Equal((total, "gerada"), (pendente.Info.QtdFolhasTotal, SessaoCertidao.Listar("00000042").Single().Info.Status));

        // A QR code that decodes to plain text rather than an image must make `Gerar` throw.
        pendente.Selos.Add(new SeloInfo { NumeroSelo = "MA0000000002", QrCode = Convert.ToBase64String(Encoding.ASCII.GetBytes("nada")) });
        Assert.Contains("QR code do selo", Assert.Throws<InvalidOperationException>(() => GeradorCertidao.Gerar(pendente, escolhidas, false, Maria)).Message);
        var pasta = Environment.CurrentDirectory;
        // The current directory is process-wide, so it is restored in `finally` even if `Salvar`
        // throws.
        Environment.CurrentDirectory = d.Pasta;
        try { new PdfDoc().Salvar("sem-pasta.pdf"); }
        finally { Environment.CurrentDirectory = pasta; }
        // A bare file name is resolved against the current directory.
        Assert.True(File.Exists(Path.Combine(d.Pasta, "sem-pasta.pdf")));
    }

    [AvaloniaFact]
    public void Certidoes_emitidas_lista_conta_e_filtra()
    {
        using var d = new Dados();
        Assert.True(Lote.ProcessarArquivo(ModoLote.Conversao, Pdf(d.Entrada, "00000008.pdf", 2)).Ok);
        var emitida = SessaoCertidao.Criar("00000008");
        // Both sessions belong to the same registration; only the first is generated and the
        // second stays pending.
        var pendente = SessaoCertidao.Criar("00000008");
        GeradorCertidao.Gerar(emitida, emitida.Info.Imagens.ToList(), true, Maria);
        Assert.Equal(2, SessaoCertidao.ListarTodas().Count);

        var w = Tela.Principal("certidoes");
        var pagina = Tela.Pagina<CertidoesView>(w);
        var lista = Tela.Achar<ListBox>(pagina).Single();
        IEnumerable<SessaoCertidao> Itens() => lista.ItemsSource as IEnumerable<SessaoCertidao> ?? [];
        Tela.Esperar(() => Itens().Count() == 2, "sessions listed");
        Assert.Equal("1", Tela.Estatistica(pagina, "Emitidas no período"));
        Assert.Equal("1", Tela.Estatistica(pagina, "Pendentes"));
        // No seals were added to either session, so 0 seals are in use.
        Assert.Equal("0", Tela.Estatistica(pagina, "Selos utilizados"));
        Assert.Equal(emitida.Info.QtdFolhasTotal.ToString(), Tela.Estatistica(pagina, "Folhas certificadas"));

        // The status filter is the combo whose options include "Pendentes"; after selection only
        // the pending session remains.
        Tela.Achar<ComboBox>(pagina).First(c => c.ItemsSource is string[] o && o.Contains("Pendentes")).SelectedIndex = 2;
        Assert.Equal(pendente.Info.Codigo, Itens().Single().Info.Codigo);
        Assert.Empty(Tela.Dialogos);
    }

    [AvaloniaFact]
    public void Relatorios_mostra_faltantes_e_exporta_xlsx()
    {
        using var d = new Dados();
        // Numbers 1, 2 and 5 give 3 converted and 2 missing (3 and 4), so the rate is 3 of 5, 60%.
        Tiffs(1, 2, 5);
        var w = Tela.Principal("relatorios");
        var pagina = Tela.Pagina<RelatoriosView>(w);
        var lista = Tela.Achar<ListBox>(pagina).Single();
        Tela.Esperar(() => lista.ItemsSource != null, "report");
        var faltantes = ((IEnumerable<string>)lista.ItemsSource).ToList();
        Assert.Equal(new[] { "00000003", "00000004" }, faltantes);
        Assert.Equal(("3", "2", "60%"), (Tela.Estatistica(pagina, "Matrículas convertidas"), Tela.Estatistica(pagina, "Matrículas faltantes"), Tela.Estatistica(pagina, "Taxa de conversão")));

        // narrowed and widened again, the two cards fill the height below the statistics
        var grade = (Grid)pagina.Content!;
        // The window is narrowed and then widened, with the UI pumped after each size.
        foreach (var largura in new[] { 900.0, 1500 }) { w.Width = largura; Tela.Bombear(150); }
        // Every child after the first must end at the grid's bottom, within 1 pixel.
        Assert.All(grade.Children.Skip(1), c => Assert.Equal(grade.Bounds.Height, c.Bounds.Bottom, 1.0));

        var xlsx = Path.Combine(d.Pasta, "faltantes.xlsx");
        Xlsx.Salvar(xlsx, "Faltantes", new[] { "Matrícula Nº" }, faltantes.Select(f => (IList<string>)new[] { f }));
        using var z = ZipFile.OpenRead(xlsx);
        // Exactly these five parts, sorted ordinally, so an extra or missing part fails.
        Assert.Equal(new[] { "[Content_Types].xml", "_rels/.rels", "xl/_rels/workbook.xml.rels", "xl/workbook.xml", "xl/worksheets/sheet1.xml" },
            z.Entries.Select(e => e.FullName).Order(StringComparer.Ordinal));
        // Opens one part of the package and parses it.
        XDocument Parte(string n) { using var s = z.GetEntry(n)!.Open(); return XDocument.Load(s); }
        Assert.Equal("Faltantes", Parte("xl/workbook.xml").Descendants().Single(e => e.Name.LocalName == "sheet").Attribute("name")!.Value);
        var celulas = Parte("xl/worksheets/sheet1.xml").Descendants().Where(e => e.Name.LocalName == "t").Select(e => e.Value);
        // The values come back as text, so their leading zeros are kept.
        Assert.Equal(new[] { "Matrícula Nº", "00000003", "00000004" }, celulas);
    }

    [AvaloniaFact]
    public void Indicador_pessoal_cadastra_valida_documento_gera_envia_e_importa_XML()
    {
        using var d = new Dados();
        // One entry has an 11-digit CPF and one a 14-digit CNPJ, both given with punctuation.
        IndicadorPessoal.Salvar(new MatriculaPessoal
        {
            Matricula = "1234",
            Entries = { new() { Nome = "Ana Lima", Cpf = "123.456.789-09", TipoAto = "COMPRA E VENDA", DataAvr = "2026-01-15" },
                        new() { Nome = "Construtora Alfa", Cpf = "12.345.678/0001-95", TipoAto = "COMPRA E VENDA" } }
        });
        IndicadorPessoal.Salvar(new MatriculaPessoal { Matricula = "77", Entries = { new() { Nome = "Beto Dias", Cpf = "98765432100", TipoAto = "DOACAO" } } });
        // Saving keeps the digits only.
        Assert.Equal("12345678909", IndicadorPessoal.Listar().Single(m => m.Matricula == "1234").Entries[0].Cpf);

        // the owner window refuses a document that is not 11 or 14 digits
        var janela = new JanelaMatriculaPessoal(null);
        var fechada = janela.Mostrar();
        Tela.Caixa(janela, "Número da matrícula").Text = "555";
        Tela.Caixa(janela, "Nome completo").Text = "Carla Reis";
        var doc = Tela.Caixa(janela, "Somente números");
        // Nine digits is neither 11 nor 14, so a refusal dialog opens and nothing is saved.
        doc.Text = "123456789";
        Tela.Clicar(Tela.Botao(janela, "Salvar"));
        Tela.Esperar(() => Tela.Dialogos.Any(x => x.Title == "CPF/CNPJ inválido"), "document refused");
        Assert.False(IndicadorPessoal.Existe("555"));
        doc.Text = "123.456.789-09";
        Tela.Clicar(Tela.Botao(janela, "Salvar"));
        Tela.Esperar(() => fechada.IsCompleted, "window saved");
        // A valid save closes the window with true, and the formatted CPF is again stored as
        // digits.
        Assert.True(fechada.Result);
        Assert.Equal("12345678909", IndicadorPessoal.Listar().Single(m => m.Matricula == "555").Entries.Single().Cpf);

        var xml = IndicadorPessoal.GerarXml(DateTime.Today.AddDays(-1), DateTime.Today, out int individuos);
        // 2 + 1 + 1 entries across the three registrations give 4 individuals.
        Assert.Equal(4, individuos);
        using (var ms = new MemoryStream(xml))
        {
            var raiz = XDocument.Load(ms).Root!;
            Assert.Equal("BANCOLIGHT", raiz.Name.LocalName);
            Assert.Equal(new[] { "Construtora Alfa", "Ana Lima", "Beto Dias", "Carla Reis" }.Order(), raiz.Elements("INDIVIDUO").Select(e => e.Element("NOME")!.Value).Order());
            // The entry's ISO date comes out as ddMMyyyy.
            Assert.Equal("15012026", raiz.Elements("INDIVIDUO").Single(e => e.Element("NOME")!.Value == "Ana Lima").Element("DTREGAVERB")!.Value);
        }
        var arquivo = IndicadorPessoal.ArmazenarXml(xml, "indicador.xml");
        Cfg.Atual.Pastas.SyncIndicador = Path.Combine(d.Pasta, "ONRIPS");
        Assert.Equal(1, IndicadorPessoal.EnviarOnrips());
        // `EnviarOnrips` reports 1 file and copies it unchanged into the configured sync folder.
        Assert.Equal(xml, File.ReadAllBytes(Path.Combine(d.Pasta, "ONRIPS", "indicador.xml")));

        IndicadorPessoal.Excluir("77");
        Assert.Equal(new[] { "1234", "555" }, IndicadorPessoal.Listar().Select(m => m.Matricula).Order());
        // Importing restores the deleted registration: 1 individual in 1 registration.
        Assert.Equal(1, IndicadorPessoal.ImportarXml(arquivo, out int matriculas));
        Assert.Equal(1, matriculas);
        // A second import adds nothing, so entries already present are skipped.
        Assert.Equal(0, IndicadorPessoal.ImportarXml(arquivo, out _));
        Assert.Equal(new[] { 2, 1, 1 }, new[] { "1234", "77", "555" }.Select(m => IndicadorPessoal.Listar().Single(x => x.Matricula == m).Entries.Count));

        IndicadorPessoal.Salvar(new MatriculaPessoal { Matricula = "0088", Entries = { new() { Nome = "Beto Dias", Cpf = "98765432100", TipoAto = "DOACAO" } } });
        var zeros = Path.Combine(d.Pasta, "zeros.xml");
        // The file names registrations 0088 and 00001234.
        File.WriteAllText(zeros, "<BANCOLIGHT><INDIVIDUO><NOME>Carla Reis</NOME><CNPJCPF>12345678909</CNPJCPF><NMATRICULA>0088</NMATRICULA><TIPODEATO>DOACAO</TIPODEATO></INDIVIDUO>"
            + "<INDIVIDUO><NOME>Carlos Neto</NOME><CNPJCPF>39053344705</CNPJCPF><NMATRICULA>00001234</NMATRICULA><TIPODEATO>DOACAO</TIPODEATO></INDIVIDUO></BANCOLIGHT>");
        // Both new individuals are imported.
        Assert.Equal(2, IndicadorPessoal.ImportarXml(zeros, out _));
        // No 00001234 record appears, so the import attached that individual to 1234, while 0088
        // stays as saved.
        Assert.Equal(new[] { "0088", "1234", "555", "77" }, IndicadorPessoal.Listar().Select(m => m.Matricula).Order());
        // 0088 grows from 1 to 2 entries and 1234 from 2 to 3.
        Assert.Equal(new[] { 2, 3 }, new[] { "0088", "1234" }.Select(m => IndicadorPessoal.Listar().Single(x => x.Matricula == m).Entries.Count));
    }

    [Fact]
    public void Indicador_real_grava_mostra_codigos_como_texto_e_exporta()
    {
        using var d = new Dados();
        // The registration number is given with a thousands dot.
        var r = new RegistroReal { REGISTRO_TIPO = "1", NUMERO_REGISTRO = "1.234", TIPO_IMOVEL = "2", LOCALIZACAO = "0", CIDADE = "2111300", NOME_LOGRADOURO = "Rua A", NUMERO_LOGRADOURO = "10" };
        IndicadorReal.Salvar(r);
        IndicadorReal.Salvar(new RegistroReal { REGISTRO_TIPO = "4", NUMERO_REGISTRO = "9", TIPO_IMOVEL = "99", LOCALIZACAO = "1" });
        var lidos = IndicadorReal.Listar();
        // The dot is dropped, and 9 is listed before 1234.
        Assert.Equal(new[] { "9", "1234" }, lidos.Select(x => x.NUMERO_REGISTRO));
        var a = lidos[1];
        Assert.Equal(("Matrícula", "Apartamento", "Urbano", "São Luís", "Rua A, 10"), (a.TipoRegistroTexto, a.TipoImovelTexto, a.LocalizacaoTexto, a.CidadeTexto, a.Endereco));
        // An unknown property-type code is shown as the raw code.
        Assert.Equal(("Transcrição", "99", "Rural"), (lidos[0].TipoRegistroTexto, lidos[0].TipoImovelTexto, lidos[0].LocalizacaoTexto));

        var anterior = a.Arquivo;
        a.REGISTRO_TIPO = "2";
        // Saving with the previous file name renames the record, so no file under the old type is
        // left.
        IndicadorReal.Salvar(a, anterior);
        // The file name is type_number, so changing the type from 1 to 2 gives 2_1234.json.
        Assert.Equal(new[] { "2_1234.json", "4_9.json" }, Directory.GetFiles(AppPaths.IndicadorReal).Select(Path.GetFileName).Order());

        var json = Path.Combine(d.Pasta, "real.json");
        IndicadorReal.ExportarJson(json, IndicadorReal.Listar());
        Assert.Equal((byte)'[', File.ReadAllBytes(json)[0]);   // no byte order mark
        var arr = JsonDocument.Parse(File.ReadAllText(json)).RootElement;
        Assert.Equal(2, arr.GetArrayLength());
        // Codes are exported as stored, not as display text.
        Assert.Equal("2111300", arr[1].GetProperty("CIDADE").GetString());
        // Display-only properties are left out of the export.
        Assert.False(arr[1].TryGetProperty("CidadeTexto", out _));

        // `Excluir` takes the record's file name.
        IndicadorReal.Excluir("4_9.json");
        Assert.Equal("1234", IndicadorReal.Listar().Single().NUMERO_REGISTRO);
    }

    [Fact]
    public void Logs_importa_da_pasta_do_ONRIPS_e_lista_os_documentos_recusados()
    {
        using var d = new Dados();
        var origem = Path.Combine(d.Pasta, "ONRIPS", "logsServico");
        Cfg.Atual.Pastas.LogsOnrips = origem;
        Directory.CreateDirectory(origem);
        // Lines carry a level; only ERRO lines naming a document are expected back, and the last
        // line repeats an earlier CPF.
        File.WriteAllLines(Path.Combine(origem, "2026-07-22.txt"), new[]
        {
            "2026-07-22 14:30:01 ERRO CPF inválido: 123.456.789-09 (matrícula 1234)",
            "2026-07-22 14:30:02 INFO Enviado 98765432100 com sucesso",
            "2026-07-22 14:30:03 ERRO CNPJ recusado: 12.345.678/0001-95",
            "2026-07-22 14:30:04 ERRO CPF inválido: 123.456.789-09 (matrícula 99)",
        });
        File.WriteAllText(Path.Combine(origem, "servico-20-07-2026.txt"), "[20/07/2026 08:00] Documento rejeitado 11122233344\n");
        // A .csv file in the same folder must not be imported.
        File.WriteAllText(Path.Combine(origem, "notas.csv"), "ERRO 12345678909");

        // Only the two .txt files are imported.
        Assert.Equal(2, LogsIndicador.Importar());
        var arquivos = LogsIndicador.Arquivos();
        // Labels pair the date taken from each file name with the name; the two name formats both
        // parse, newest first.
        Assert.Equal(new[] { "22/07/2026  ·  2026-07-22.txt", "20/07/2026  ·  servico-20-07-2026.txt" }, arquivos.Select(LogsIndicador.Rotulo));
        var erros = LogsIndicador.Analisar(arquivos[0]);
        // The INFO line is ignored and the repeated CPF yields one entry, so two errors remain.
        Assert.Equal(new[] { ("CPF inválido", "CPF", "123.456.789-09", "22/07/2026 14:30:01"), ("CNPJ recusado", "CNPJ", "12.345.678/0001-95", "22/07/2026 14:30:03") },
            erros.Select(e => (e.Erro, e.Tipo, e.Documento, e.Data)));
        var outro = Assert.Single(LogsIndicador.Analisar(arquivos[1]));
        // Bare 11 digits are formatted as a CPF, and the bracketed timestamp is read.
        Assert.Equal(("Documento rejeitado", "111.222.333-44", "20/07/2026 08:00"), (outro.Erro, outro.Documento, outro.Data));
    }

    [AvaloniaFact]
    public void Configuracoes_carrega_e_salva_e_recusa_CNS_de_5_digitos()
    {
        using var d = new Dados();
        Cfg.Atual.Conversao.Dpi = 300;
        Cfg.Atual.Pastas.LogsOnrips = "/srv/onrips/logs";
        // Values saved beforehand that the page does not edit must survive its save.
        Cfg.Salvar();
        var w = Tela.Principal("config", "serventia");
        var pagina = Tela.Pagina<ConfigView>(w);
        Tela.Caixa(pagina, "Ex.: Cartório do 1º Ofício de …").Text = "Cartório de Teste";
        var cns = Tela.Caixa(pagina, "6 dígitos");
        cns.Text = "654321";
        // The CNM example updates as the CNS is typed.
        Tela.Esperar(() => Tela.Textos(pagina).Contains("Exemplo de CNM para a matrícula 1.234:  " + Cnm.Calcular("654321", 1234)), "CNM example");
        Tela.Clicar(Tela.Botao(pagina, "Salvar configurações"));
        // Saving writes to disk, so the test waits on the file itself.
        Tela.Esperar(() => Json.Ler<DocMarkConfig>(AppPaths.ConfigFile).Serventia.Cns == "654321", "saved");
        var salvo = Json.Ler<DocMarkConfig>(AppPaths.ConfigFile);
        Assert.Equal(("Cartório de Teste", 300, "/srv/onrips/logs"), (salvo.Serventia.Nome, salvo.Conversao.Dpi, salvo.Pastas.LogsOnrips));
        // The side card shows the new CNS after saving.
        Tela.Esperar(() => Tela.Textos(w).Contains("CNS 654321"), "side card");

        w.Navegar("config", "escreventes");
        Tela.Clicar(Tela.Botao(pagina, "Adicionar escrevente"));
        // `Last` picks the name box of the clerk just added.
        Tela.Achar<TextBox>(pagina).Last(t => t.Watermark as string == "Nome completo").Text = "Ana Lima";
        Tela.Clicar(Tela.Botao(pagina, "Salvar configurações"));
        var estacao = Tela.Achar<ComboBox>(pagina).Single(c => c.ItemsSource is IEnumerable<Escrevente>);
        Tela.Esperar(() => estacao.Items.OfType<Escrevente>().Any(e => e.Nome == "Ana Lima"), "clerk saved");
        var ana = estacao.Items.OfType<Escrevente>().Single(e => e.Nome == "Ana Lima");
        estacao.SelectedItem = ana;
        Tela.Clicar(Tela.Botao(pagina, "Salvar configurações"));
        // The station's clerk is stored in the local settings file.
        Tela.Esperar(() => Json.Ler<LocalSettings>(AppPaths.LocalFile).EscreventeId == ana.Id, "station clerk");
        Assert.Equal("Ana Lima", Cfg.EscreventeAtual?.Nome);
        // The clerk list itself is stored in the shared config.
        Assert.Equal(ana.Id, Json.Ler<DocMarkConfig>(AppPaths.ConfigFile).Escreventes.Single().Id);

        cns.Text = "12345";
        Tela.Clicar(Tela.Botao(pagina, "Salvar configurações"));
        Tela.Esperar(() => Tela.Dialogos.Any(x => x.Title == "CNS inválido"), "CNS refused");
        // A 5-digit CNS opens a refusal dialog and leaves the saved value unchanged.
        Assert.Equal("654321", Json.Ler<DocMarkConfig>(AppPaths.ConfigFile).Serventia.Cns);
        Assert.False(File.Exists(d.ErrosLog));
    }

    [AvaloniaFact]
    public void Aparencia_escura_aplica_na_hora_e_fica_neste_computador()
    {
        using var d = new Dados();
        var w = Tela.Principal();
        try
        {
            // Switching writes the choice to this computer's local settings and rebuilds the main
            // window.
            Tema.Trocar("escuro");
            Tela.Bombear(200);
            Assert.Equal(ThemeVariant.Dark, Application.Current!.ActualThemeVariant);
            Assert.True(Tema.Escuro);
            Assert.Equal("escuro", Json.Ler<LocalSettings>(AppPaths.LocalFile).Tema);
            var nova = MainWindow.Instancia!;
            Assert.NotSame(w, nova);
            // The old window is hidden and the new instance is the visible one.
            Assert.True(nova.IsVisible && !w.IsVisible);
            Assert.Equal(Color.Parse("#0F1525"), ((ISolidColorBrush)nova.Background!).Color);   // "Papel" of the dark palette
        }
        finally { Tema.Aplicar("auto"); }
    }

    [AvaloniaFact]
    public async Task Aba_Licenca_mostra_a_ausencia_e_volta_para_a_ativacao()
    {
        using var d = new Dados();
        // Revalidating with no licence reports SemLicenca, and deactivating leaves no current
        // licence.
        Assert.Equal(SituacaoLicenca.SemLicenca, (await Licenca.RevalidarAsync()).Situacao);
        await Licenca.DesativarAsync();
        Assert.Null(Licenca.Atual);

        var w = Tela.Principal("config", "licenca");
        var pagina = Tela.Pagina<ConfigView>(w);
        Assert.Contains("Nenhuma licença válida neste computador.", Tela.Textos(pagina));
        // Confirming from the licence tab hides the main window and opens the activation window.
        Tela.Clicar(Tela.Botao(pagina, "Confirmar agora"));
        Tela.Esperar(() => Tela.Dialogos.OfType<JanelaAtivacao>().Any(), "activation window");
        Assert.False(w.IsVisible);
        Assert.False(File.Exists(d.LicencaJson));
    }

    [AvaloniaFact]
    public async Task Atualizacao_ve_versao_nova_baixa_e_confere_o_SHA256()
    {
        using var d = new Dados();
        var portal = Path.Combine(Raiz, "portal");
        var linux = Path.Combine(portal, "linux");
        Directory.CreateDirectory(linux);
        var v = new Version(99, 0, 0);
        var nome = Atualizador.NomeInstalador(v);
        var publicado = Path.Combine(d.Pasta, "publicado", "ObreTro");
        Directory.CreateDirectory(publicado);
        // 160 KiB of random bytes stands in for the published binary so that the archive has real
        // size.
        File.WriteAllBytes(Path.Combine(publicado, "ObreTro"), RandomNumberGenerator.GetBytes(160 * 1024));
        using (var fs = File.Create(Path.Combine(linux, nome)))
        using (var gz = new GZipStream(fs, CompressionLevel.Fastest))
            TarFile.CreateFromDirectory(Path.GetDirectoryName(publicado)!, gz, false);
        var hash = Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(Path.Combine(linux, nome)))).ToLowerInvariant();
        File.WriteAllText(Path.Combine(linux, "versao.txt"), "99.0.0\n");
        // SHA256SUMS uses the "hash, two spaces, name" line format, with the hash in lower-case
        // hex.
        File.WriteAllText(Path.Combine(linux, "SHA256SUMS"), $"{hash}  {nome}\n");

        // Serves the portal folder over HTTP on loopback at the port the updater uses.
        var srv = Servidor(PortaPortal, "python3", "-m", "http.server", PortaPortal.ToString(), "--bind", "127.0.0.1", "--directory", portal);
        try
        {
            var remota = await Atualizador.VersaoRemotaAsync();
            Assert.Equal(v, remota);
            // 99.0.0 counts as newer than the running version.
            Assert.True(Atualizador.EhMaisNova(remota));
            var w = Tela.Principal();
            await w.VerificarAtualizacao(true);
            Assert.Contains("Nova versão disponível: EvvoTro DocMark 99.0.0", Tela.Textos(w));

            var baixado = await Atualizador.BaixarAsync(v, null, CancellationToken.None);
            // The installer is saved in the temp folder under its published name.
            Assert.Equal(Path.Combine(AppPaths.Temp, nome), baixado);
            Assert.Equal(hash, Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(baixado))).ToLowerInvariant());
            File.Delete(baixado);

            // Now the checksum line no longer matches the archive.
            File.WriteAllText(Path.Combine(linux, "SHA256SUMS"), $"{new string('0', 64)}  {nome}\n");
            var ex = await Assert.ThrowsAsync<InvalidOperationException>(() => Atualizador.BaixarAsync(v, null, CancellationToken.None));
            Assert.Contains("não confere com o SHA256SUMS", ex.Message);
            // A failed check leaves no file with that name prefix in the temp folder.
            Assert.Empty(Directory.GetFiles(AppPaths.Temp, nome + "*"));
        }
        finally { Parar(srv); }
    }

    [AvaloniaFact]
    public void Importa_uma_pasta_do_DocMark_2()
    {
        using var d = new Dados();
        var dm2 = Path.Combine(d.Pasta, "docmark2");
        // Joins the parts under the import folder and creates the parent directory, so every file
        // below can be written directly.
        string Em(params string[] p) { var c = Path.Combine(new[] { dm2 }.Concat(p).ToArray()); Directory.CreateDirectory(Path.GetDirectoryName(c)!); return c; }
        File.WriteAllText(Em("carimbo-digital", "cns.json"), "{\"cns\":\"123456\"}");
        TiffG4.Salvar(new[] { Branca() }, Em("pdf-para-tiff", "historico", "00000007.tiff"));
        TiffG4.Salvar(new[] { Branca() }, Em("pdf-para-tiff", "historico", "00000008.tiff"));
        // A directory sitting at the destination path makes copying TIFF 8 fail.
        Directory.CreateDirectory(Path.Combine(AppPaths.Historico, "00000008.tiff"));   // the copy of 8 fails
        File.WriteAllText(Em("indicador-pessoal", "matriculas", "7.json"), "{\"matricula\":\"7\",\"entries\":[{\"nome\":\"Ana\",\"cpf\":\"12345678909\",\"tipo_ato\":\"DOACAO\"}]}");
        File.WriteAllText(Em("indicador-pessoal", "logs", "2026-07-22.txt"), "2026-07-22 10:00:00 ERRO CPF inválido: 123.456.789-09");
        File.WriteAllText(Em("indicador-real", "indicador", "1_7.json"), "{\"REGISTRO_TIPO\":\"1\",\"NUMERO_REGISTRO\":\"7\"}");
        using (var z = ZipFile.Open(Em("carimbo-digital", "arquivos", "arquivos_1.zip"), ZipArchiveMode.Create)) z.CreateEntry("00000007.tiff");
        // Connection settings that include a password.
        File.WriteAllText(Em("pdf-para-tiff", "conexao_selador.json"), "{\"url_base\":\"https://selador.tjma.example\",\"porta\":9443,\"usuario\":\"esc1\",\"senha\":\"s3nha\"}");
        using (var png = new SKBitmap(10, 10)) { png.Erase(SKColors.Black); Imagem.SalvarPng(png, Em("chancela", "config", "chancela.png")); }

        var w = Tela.Principal("config", "sobre");
        var importacao = Task.Run(() => MigracaoDocMark2.Importar(dm2, null));   // off the UI thread, as the Sobre tab runs it
        Tela.Esperar(() => importacao.IsCompleted, "import");
        var log = importacao.Result;
        // The failure line is the fourth entry and only its prefix is checked; it is removed so
        // that the rest can be compared exactly.
        Assert.StartsWith("Não foi possível copiar 00000008.tiff: ", log[3]);
        log.RemoveAt(3);
        Tela.Esperar(() => Tela.Textos(w).Contains("CNS 123456"), "side card");
        // Parts with no source files are still reported, with a count of 0.
        Assert.Equal(new[]
        {
            "CNS importado: 123456", "Imagem da chancela importada.", "Conexão do selador importada.", "1 TIFFs do histórico importados.",
            "0 PDFs de matrícula importados.", "0 XMLs do indicador pessoal importados.", "1 matrículas do indicador pessoal importadas.",
            "1 logs do indicador importados.", "1 registros do indicador real importados.", "1 lotes (ZIP) importados.", "Importação concluída.",
        }, log);
        var salvo = Json.Ler<DocMarkConfig>(AppPaths.ConfigFile);
        // The port is stored as text.
        Assert.Equal(("123456", "https://selador.tjma.example", "9443", "esc1"), (salvo.Serventia.Cns, salvo.Selador.UrlBase, salvo.Selador.Porta, salvo.Selador.Usuario));
        // The password is read back through `Cfg.SenhaSelador`, not from the config record.
        Assert.Equal("s3nha", Cfg.SenhaSelador);
        // The imported seal image is saved as the signature resource.
        Assert.True(File.Exists(AppPaths.Recurso("assinatura.png")));
        // Only TIFF 7 made it into the history.
        Assert.Equal(7, Historico.Listar().Single().Numero);
        Assert.Equal("Ana", IndicadorPessoal.Listar().Single().Entries.Single().Nome);
        Assert.Single(LogsIndicador.Arquivos());
        Assert.Equal("7", IndicadorReal.Listar().Single().NUMERO_REGISTRO);
        Assert.Equal(1, Lote.Listar(ModoLote.Carimbo).Single().Quantidade);

        Assert.True(MigracaoDocMark2.PareceDocMark(dm2));
        // An ordinary input folder is not taken for an import source.
        Assert.False(MigracaoDocMark2.PareceDocMark(d.Entrada));
    }
}

/// <summary>A well-formed activation key: the last character is varied until the program's own check accepts it.</summary>
public static class Chaves
{
    /// <summary>
    /// The fixed key body to which one final character is appended.
    /// </summary>
    public const string Corpo = "DMK-10Z7K-M9TXW-4RBZD-P6NV";

    /// <summary>
    /// Tries each of the 32 candidate characters in turn and returns the first key that
    /// `NormalizarChave` accepts; `First` throws if none is accepted.
    /// </summary>
    public static string Valida()
        => "0123456789ABCDEFGHJKMNPQRSTVWXYZ".Select(c => Corpo + c).First(k => Licenca.NormalizarChave(k) != null);
}
