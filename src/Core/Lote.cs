using System.Globalization;
using System.IO.Compression;
using SkiaSharp;

namespace ObreTro.Core;

/// <summary>
/// Processamento em lote dos PDFs das matrículas: carimbo do CNM, sinal público (chancela) ou só a
/// conversão. Cada PDF vira o TIFF G4 do histórico (historico/&lt;mat8&gt;.tiff) e o PDF guardado
/// (pdf/&lt;mat8&gt;.pdf) que as certidões e o Controle leem; o lote fica num ZIP por modo.
/// </summary>
public static class Lote
{
    /// <summary>Pasta dos lotes do modo (os mesmos nomes das pastas do DocMark 2.0).</summary>
    public static string Pasta(ModoLote modo) => AppPaths.LotesDe(modo switch
    {
        ModoLote.Carimbo => "carimbo-digital",
        ModoLote.Chancela => "chancela",
        _ => "pdf-para-tiff"
    });

    /// <summary>Os ZIPs (arquivos_*.zip) do modo, do mais novo para o mais antigo.</summary>
    public static List<LoteInfo> Listar(ModoLote modo)
    {
        var lista = new List<LoteInfo>();
        var pasta = Pasta(modo);
        if (!Directory.Exists(pasta)) return lista;
        foreach (var f in Directory.EnumerateFiles(pasta, "arquivos_*.zip"))
        {
            int qtd = 0;
            try { using var z = ZipFile.OpenRead(f); qtd = z.Entries.Count(e => e.Name.Length > 0); } catch { }
            var fi = new FileInfo(f);
            lista.Add(new LoteInfo { Arquivo = f, Data = fi.LastWriteTime, Tamanho = fi.Length, Quantidade = qtd });
        }
        return lista.OrderByDescending(l => l.Data).ToList();
    }

    /// <summary>Quantidade de lotes por dia nos últimos <paramref name="dias"/> dias (rótulo dd/MM).</summary>
    public static List<(string rotulo, int valor)> PorDia(List<LoteInfo> lista, int dias)
    {
        var r = new List<(string, int)>();
        for (int i = dias - 1; i >= 0; i--)
        {
            var dia = DateTime.Today.AddDays(-i);
            r.Add((dia.ToString("dd/MM", CultureInfo.InvariantCulture), lista.Count(l => l.Data.Date == dia)));
        }
        return r;
    }

    /// <summary>O ZIP do lote processado, com os TIFFs gerados. Retorna o caminho.</summary>
    public static string CriarZip(ModoLote modo, List<ResultadoArquivo> resultados)
    {
        var pasta = Pasta(modo);
        Directory.CreateDirectory(pasta);
        var zip = Path.Combine(pasta, "arquivos_" + DateTime.Now.ToString("yyyyMMdd_HHmmss_fff", CultureInfo.InvariantCulture) + ".zip");
        using (var z = ZipFile.Open(zip, ZipArchiveMode.Create))
            foreach (var r in resultados.Where(r => File.Exists(r.Tiff)).DistinctBy(r => r.Tiff))
                z.CreateEntryFromFile(r.Tiff, Path.GetFileName(r.Tiff));
        return zip;
    }

    /// <summary>A configuração que falta para o modo funcionar, ou null.</summary>
    public static string? Validar(ModoLote modo)
    {
        if (modo == ModoLote.Carimbo && !Cfg.CnsValido)
            return "Cadastre o CNS da serventia (6 dígitos) para gerar o CNM.";
        if (modo == ModoLote.Chancela && !File.Exists(AppPaths.Recurso(Cfg.Atual.Chancela.Assinatura.Arquivo)))
            return "Anexe a assinatura do oficial (imagem PNG) em Configurações › Carimbo e chancela para aplicar o sinal público.";
        return null;
    }

    private static bool NaPagina(string paginas, int indice, int total)
        => paginas == "primeira" ? indice == 0 : paginas == "ultima" ? indice == total - 1 : true;

    /// <summary>As marcas do modo (texto do CNM ou imagens da chancela) para a página.</summary>
    private static List<Sobreposicao> Marcas(ModoLote modo, string cnm, int indice, int total, List<(ImagemPosicionada Pos, SKBitmap Img)> imagens)
    {
        var l = new List<Sobreposicao>();
        var c = Cfg.Atual;
        if (modo == ModoLote.Carimbo && NaPagina(c.Carimbo.Paginas, indice, total))
            l.Add(new Sobreposicao { Texto = c.Carimbo.Prefixo + cnm, Xmm = c.Carimbo.X, Ymm = c.Carimbo.Y, FontePt = c.Carimbo.FonteTamanho, Negrito = c.Carimbo.Negrito });
        if (modo == ModoLote.Chancela && NaPagina(c.Chancela.Paginas, indice, total))
            foreach (var (pos, img) in imagens)
                l.Add(new Sobreposicao { Imagem = img, Xmm = pos.X, Ymm = pos.Y, LarguraMm = pos.Largura });
        return l;
    }

    /// <summary>As imagens ativas da chancela que existem (a assinatura e a lateral).</summary>
    private static List<(ImagemPosicionada, SKBitmap)> ImagensChancela(ModoLote modo)
    {
        var l = new List<(ImagemPosicionada, SKBitmap)>();
        if (modo != ModoLote.Chancela) return l;
        foreach (var ip in new[] { Cfg.Atual.Chancela.Assinatura, Cfg.Atual.Chancela.Lateral })
            if (ip.Ativa && Imagem.Carregar(AppPaths.Recurso(ip.Arquivo)) is { } bmp) l.Add((ip, bmp));
        return l;
    }

    /// <summary>Processa um PDF: marcas do modo, TIFF no histórico e PDF guardado.</summary>
    public static ResultadoArquivo ProcessarArquivo(ModoLote modo, string pdf)
    {
        var r = new ResultadoArquivo();
        var numero = Formatos.NumeroDoArquivo(pdf);
        if (numero is null) { r.Mensagem = "Sem número de matrícula no nome do arquivo."; return r; }
        r.Matricula = numero.Value;
        var erro = Validar(modo);
        if (erro != null) { r.Mensagem = erro; return r; }
        if (modo == ModoLote.Carimbo) r.Cnm = Cnm.Calcular(Cfg.Atual.Serventia.Cns, r.Matricula);

        var conv = Cfg.Atual.Conversao;
        int dpi = conv.Dpi > 0 ? conv.Dpi : 200;
        var mat8 = Formatos.Mat8(r.Matricula);
        var paginasPb = new List<PaginaPB>();
        var saida = new PdfDoc { Titulo = "Matrícula " + r.Matricula, Autor = string.IsNullOrWhiteSpace(Cfg.Atual.Serventia.Nome) ? "EvvoTro DocMark" : Cfg.Atual.Serventia.Nome };
        var imagens = ImagensChancela(modo);
        try
        {
            using var doc = new PdfAberto(pdf);
            if (doc.Paginas == 0) { r.Mensagem = "O PDF não tem páginas."; return r; }
            for (int i = 0; i < doc.Paginas; i++)
            {
                using var pagina = doc.Renderizar(i, dpi);
                using var final = Imagem.Compor(pagina, dpi, Marcas(modo, r.Cnm, i, doc.Paginas, imagens));
                var pb = Imagem.ParaPretoBranco(final, dpi, conv.Limiar, conv.Pontilhado);
                paginasPb.Add(pb);
                var folha = new PdfPagina(final.Width * 25.4 / dpi, final.Height * 25.4 / dpi);
                int obj = conv.ModoPdf == "pb"
                    ? saida.ImagemPretoBranco(pb.Bits, pb.Largura, pb.Altura)
                    : saida.ImagemJpeg(Imagem.Jpeg(final, conv.JpegQualidade), final.Width, final.Height, false);
                folha.Imagem(obj, 0, 0, folha.LarguraMm, folha.AlturaMm);
                saida.AdicionarPagina(folha);
            }
        }
        finally { foreach (var (_, img) in imagens) img.Dispose(); }

        r.Tiff = Path.Combine(AppPaths.Historico, mat8 + ".tiff");
        r.Pdf = Path.Combine(AppPaths.PdfStore, mat8 + ".pdf");
        TiffG4.Salvar(paginasPb, r.Tiff);
        saida.Salvar(r.Pdf);
        r.Paginas = paginasPb.Count;
        r.Ok = true;
        r.Mensagem = modo == ModoLote.Carimbo ? "Carimbado" : modo == ModoLote.Chancela ? "Chancelado" : "Convertido";
        return r;
    }

    /// <summary>A primeira página (ou uma folha A4 em branco) com as marcas do modo, como vai sair.</summary>
    public static SKBitmap Previa(ModoLote modo, string? pdf, int dpi, bool pretoBranco)
    {
        SKBitmap pagina;
        int total = 1;
        if (pdf is null) pagina = Imagem.FolhaA4(dpi);
        else { using var doc = new PdfAberto(pdf); total = doc.Paginas; pagina = doc.Renderizar(0, dpi); }
        long mat = (pdf is null ? null : Formatos.NumeroDoArquivo(pdf)) ?? 1234;
        var cnm = Cfg.CnsValido ? Cnm.Calcular(Cfg.Atual.Serventia.Cns, mat) : "000000.2." + mat.ToString("D7", CultureInfo.InvariantCulture) + "-00";
        var imagens = ImagensChancela(modo);
        try
        {
            var final = Imagem.Compor(pagina, dpi, Marcas(modo, cnm, 0, total, imagens));
            if (!pretoBranco) return final;
            using (final) return Imagem.DePretoBranco(Imagem.ParaPretoBranco(final, dpi, Cfg.Atual.Conversao.Limiar, Cfg.Atual.Conversao.Pontilhado));
        }
        finally
        {
            pagina.Dispose();
            foreach (var (_, img) in imagens) img.Dispose();
        }
    }
}
