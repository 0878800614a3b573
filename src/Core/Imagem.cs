using SkiaSharp;

namespace ObreTro.Core;

/// <summary>
/// Operações de raster (SkiaSharp): página A4 em branco, pré-processamento de digitalização
/// (cinza → limiar/dither 1 bit) e composição do marcador por cima da página
/// antes da codificação. Tudo em memória por página.
/// </summary>
public static class Imagem
{
    /// <summary>Página A4 em branco no DPI escolhido.</summary>
    public static SKBitmap FolhaA4(double dpi)
    {
        // At 300 dpi the A4 width is 210 / 25.4 × 300 = 2480.3, rounded to 2480 px. The 297 mm
        // height gives 3508 px.
        var w = (int)Math.Round(210 / 25.4 * dpi);
        var h = (int)Math.Round(297 / 25.4 * dpi);
        var bmp = new SKBitmap(new SKImageInfo(w, h, SKColorType.Bgra8888, SKAlphaType.Opaque));
        bmp.Erase(SKColors.White);
        return bmp;
    }

    /// <summary>Carrega uma imagem (JPG/PNG/BMP) como BGRA 32 bits.</summary>
    public static SKBitmap? Carregar(string caminho)
    {
        if (string.IsNullOrEmpty(caminho) || !File.Exists(caminho)) return null;
        return Decodificar(File.ReadAllBytes(caminho));
    }

    public static SKBitmap Decodificar(byte[] dados)
    {
        var bmp = SKBitmap.Decode(dados)
                  ?? throw new InvalidOperationException("Imagem inválida ou em formato não suportado.");
        // Every pixel loop here reads 4 bytes as B, G, R, A, so any other color type is converted
        // first. The decoded original is disposed before the copy is checked, so a failed copy has
        // nothing left to release.
        if (bmp.ColorType != SKColorType.Bgra8888)
        {
            var c = bmp.Copy(SKColorType.Bgra8888);
            bmp.Dispose();
            bmp = c ?? throw new InvalidOperationException("Não foi possível converter a imagem.");
        }
        return bmp;
    }

    /// <summary>Cópia da imagem sobre fundo branco (para saídas sem alfa, como JPEG).</summary>
    public static SKBitmap SobreBranco(SKBitmap src)
    {
        // The destination is opaque and cleared to white before drawing, so transparent source
        // pixels end up white, not black, in outputs without alpha.
        var dst = new SKBitmap(new SKImageInfo(src.Width, src.Height, SKColorType.Bgra8888,
                                               SKAlphaType.Opaque));
        using var c = new SKCanvas(dst);
        c.Clear(SKColors.White);
        c.DrawBitmap(src, 0, 0);
        return dst;
    }

    private static SKTypeface Fonte(bool negrito)
    {
        var estilo = negrito ? SKFontStyle.Bold : SKFontStyle.Normal;
        // The result's family name is compared because the lookup may return a substitute face. A
        // mismatch moves on to the next candidate, and the last resort is the default face.
        foreach (var nome in new[] { "Arial", "Helvetica", "Liberation Sans", "DejaVu Sans" })
        {
            var t = SKTypeface.FromFamilyName(nome, estilo);
            if (t is not null && string.Equals(t.FamilyName, nome, StringComparison.OrdinalIgnoreCase))
                return t;
        }
        return SKTypeface.FromFamilyName(null, estilo) ?? SKTypeface.Default;
    }

    /// <summary>
    /// Compõe o marcador sobre a página (fundo branco, sem alfa), no DPI informado. Os itens usam
    /// coordenadas em mm.
    /// </summary>
    public static SKBitmap Compor(SKBitmap pagina, double dpi, IList<Sobreposicao> itens)
    {
        var dst = SobreBranco(pagina);
        if (itens is null || itens.Count == 0) return dst;

        var pxPorMm = dpi / 25.4;
        using var c = new SKCanvas(dst);
        foreach (var it in itens)
        {
            // Positions and widths are in millimetres. At 300 dpi one millimetre is 11.81 px, so
            // 10 mm lands at about 118 px.
            float x = (float)(it.Xmm * pxPorMm), y = (float)(it.Ymm * pxPorMm);
            if (it.Imagem is not null && it.LarguraMm > 0)
            {
                float w = (float)(it.LarguraMm * pxPorMm);
                // The height keeps the image's aspect ratio. Math.Max guards against a zero-width
                // image.
                float h = w * it.Imagem.Height / Math.Max(1, it.Imagem.Width);
                using var pt = new SKPaint { FilterQuality = SKFilterQuality.High, IsAntialias = true };
                c.DrawBitmap(it.Imagem, new SKRect(x, y, x + w, y + h), pt);
            }
            else if (!string.IsNullOrEmpty(it.Texto))
            {
                // Points are 1/72 inch, so 12 pt at 300 dpi becomes 50 px.
                using var pt = new SKPaint
                {
                    Color = it.Cor,
                    IsAntialias = true,
                    TextSize = (float)(it.FontePt / 72.0 * dpi),
                    Typeface = Fonte(it.Negrito),
                };
                // Ascent is negative in Skia, so subtracting it moves the baseline below the top
                // edge of the box.
                var m = pt.FontMetrics;
                c.DrawText(it.Texto, x, y - m.Ascent, pt);   // (x,y) é o canto superior esquerdo da caixa
            }
        }
        return dst;
    }

    private static byte[] Cinza(SKBitmap src)
    {
        int w = src.Width, h = src.Height;
        var g = new byte[w * h];
        var s = src.ColorType == SKColorType.Bgra8888 ? src : src.Copy(SKColorType.Bgra8888)!;
        var px = s.GetPixelSpan();
        // Rows are addressed through RowBytes because a row may be padded beyond Width × 4 bytes.
        int rb = s.RowBytes;
        for (int y = 0; y < h; y++)
        {
            int row = y * rb, o = y * w;
            for (int x = 0; x < w; x++)
            {
                // Luma uses the 299/587/114 per-mille weights on R, G, B in integer math. Pure red
                // (255, 0, 0) gives 76.
                int p = row + x * 4;
                // BGRA
                g[o + x] = (byte)((px[p + 2] * 299 + px[p + 1] * 587 + px[p] * 114) / 1000);
            }
        }
        if (!ReferenceEquals(s, src)) s.Dispose();
        return g;
    }

    /// <summary>Limiar de Otsu (separa fundo claro × texto escuro). Restrito a 90..215.</summary>
    public static int Otsu(byte[] g)
    {
        var hist = new long[256];
        foreach (var v in g) hist[v]++;
        long total = g.Length;
        double soma = 0;
        for (int i = 0; i < 256; i++) soma += i * (double)hist[i];

        double somaB = 0;
        long pesoB = 0;
        double melhorVar = 0;
        // 160 comes back as 161 when no split beats zero variance, for example on a page of a
        // single gray level.
        int melhor = 160;
        for (int t = 0; t < 256; t++)
        {
            pesoB += hist[t];
            if (pesoB == 0) continue;
            long pesoF = total - pesoB;
            if (pesoF == 0) break;
            somaB += t * (double)hist[t];
            double mB = somaB / pesoB;
            double mF = (soma - somaB) / pesoF;
            double entre = pesoB * (double)pesoF * (mB - mF) * (mB - mF);
            if (entre > melhorVar) { melhorVar = entre; melhor = t; }
        }
        // t is the last level counted as dark, and callers treat values >= threshold as white,
        // hence +1. The clamp keeps an odd histogram from pushing the threshold to an extreme.
        return Math.Max(90, Math.Min(215, melhor + 1));
    }

    /// <summary>
    /// Pré-processamento: cinza → 1 bit por limiar fixo ou, se não informado, pelo limiar de Otsu;
    /// opcionalmente com pontilhado por difusão do erro.
    /// </summary>
    /// <param name="src">bitmap de entrada (digitalização ou página rasterizada)</param>
    /// <param name="dpi">DPI registrado na página de resultado</param>
    /// <param name="limiar">0–255; fora dessa faixa = Otsu automático</param>
    /// <param name="pontilhado">true = dither de difusão do erro (Floyd–Steinberg)</param>
    public static PaginaPB ParaPretoBranco(SKBitmap src, double dpi, int limiar = -1, bool pontilhado = false)
    {
        int w = src.Width, h = src.Height;
        var g = Cinza(src);

        if (limiar < 0 || limiar > 255) limiar = Otsu(g);

        // Each pixel takes one bit, most significant bit first, and each row is padded to whole
        // bytes. A 2481 px row takes 311 bytes.
        int stride = (w + 7) / 8;
        var bits = new byte[stride * h];

        if (!pontilhado)
        {
            for (int y = 0; y < h; y++)
            {
                int o = y * w, linhaBits = y * stride;
                for (int x = 0; x < w; x++)
                {
                    // claro → branco (bit 1)
                    if (g[o + x] >= limiar) bits[linhaBits + (x >> 3)] |= (byte)(0x80 >> (x & 7));
                }
            }
            return new PaginaPB { Largura = w, Altura = h, Stride = stride, Bits = bits, Dpi = dpi };
        }

        // Floyd–Steinberg em escala de cinza
        var cur = new int[w + 2];
        // Error rows have one padding cell on each side, so edge pixels can spread error without
        // bounds checks; padding cells are never read back. Errors are kept in sixteenths: 7 to
        // the right, 3 below-left, 5 below and 1 below-right.
        var nxt = new int[w + 2];
        for (int y = 0; y < h; y++)
        {
            // After the swap, nxt still holds the row from two lines up, so it must be zeroed
            // before it takes new error.
            Array.Clear(nxt, 0, nxt.Length);
            int o = y * w, linhaBits = y * stride;
            for (int x = 0; x < w; x++)
            {
                int v = g[o + x] + cur[x + 1] / 16;          // erro acumulado (em 16 avos)
                int novo = v >= limiar ? 255 : 0;
                if (novo == 255) bits[linhaBits + (x >> 3)] |= (byte)(0x80 >> (x & 7));
                int e = v - novo;
                cur[x + 2] += e * 7;
                nxt[x] += e * 3;
                nxt[x + 1] += e * 5;
                nxt[x + 2] += e;
            }
            var t = cur; cur = nxt; nxt = t;
        }
        return new PaginaPB { Largura = w, Altura = h, Stride = stride, Bits = bits, Dpi = dpi };
    }

    /// <summary>PB 1 bit → bitmap BGRA (para a prévia).</summary>
    public static SKBitmap DePretoBranco(PaginaPB p)
    {
        var bmp = new SKBitmap(new SKImageInfo(p.Largura, p.Altura, SKColorType.Bgra8888, SKAlphaType.Opaque));
        // The buffer follows the bitmap's own RowBytes, so the single Marshal.Copy matches its row
        // layout.
        var px = new byte[bmp.RowBytes * p.Altura];
        for (int y = 0; y < p.Altura; y++)
        {
            int linhaBits = y * p.Stride, o = y * bmp.RowBytes;
            for (int x = 0; x < p.Largura; x++)
            {
                byte c = (p.Bits[linhaBits + (x >> 3)] >> (7 - (x & 7)) & 1) == 1 ? (byte)255 : (byte)0;
                int i = o + x * 4;
                px[i] = c; px[i + 1] = c; px[i + 2] = c; px[i + 3] = 255;
            }
        }
        System.Runtime.InteropServices.Marshal.Copy(px, 0, bmp.GetPixels(), px.Length);
        return bmp;
    }

    /// <summary>true se a página digitalizada está (quase) vazia ("página em branco").</summary>
    public static bool QuaseBranca(SKBitmap src)
    {
        var g = Cinza(src);
        long escuros = 0;
        // Only every 7th pixel is sampled, and a sample below 200 counts as dark. An A4 page at
        // 300 dpi gives 1,242,834 samples, so it is blank with fewer than 621 dark ones. The floor
        // of 20 covers small images.
        for (int i = 0; i < g.Length; i += 7)
            if (g[i] < 200) escuros++;
        return escuros < Math.Max(20, g.Length / 7 / 2000);
    }

    /// <summary>JPEG (qualidade limitada a 30–100; sobre fundo branco — a página pode ter
    /// transparência).</summary>
    public static byte[] Jpeg(SKBitmap src, int qualidade)
    {
        using var flat = SobreBranco(src);
        using var img = SKImage.FromBitmap(flat);
        using var dados = img.Encode(SKEncodedImageFormat.Jpeg, Math.Max(30, Math.Min(100, qualidade)));
        return dados.ToArray();
    }

    public static byte[] Png(SKBitmap src)
    {
        using var img = SKImage.FromBitmap(src);
        using var dados = img.Encode(SKEncodedImageFormat.Png, 100);
        return dados.ToArray();
    }

    public static void SalvarPng(SKBitmap src, string caminho)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(caminho)!);
        File.WriteAllBytes(caminho, Png(src));
    }

    /// <summary>Reduz para <paramref name="larguraMax"/> px.</summary>
    public static SKBitmap? Reduzida(SKBitmap src, int larguraMax)
    {
        if (src is null) return null;
        // When no reduction is needed, the same instance is returned rather than a copy, so the
        // caller must not dispose both.
        if (src.Width <= larguraMax) return src;
        // A 4000 × 3000 image reduced to 1000 px wide becomes 1000 × 750.
        var escala = larguraMax / (double)src.Width;
        var info = new SKImageInfo(larguraMax, Math.Max(1, (int)Math.Round(src.Height * escala)),
                                   SKColorType.Bgra8888, SKAlphaType.Premul);
        return src.Resize(info, SKFilterQuality.High);
    }

    /// <summary>Extrai RGB (e alfa, se houver transparência) em bytes RGB.</summary>
    public static void Rgb(SKBitmap src, out byte[] rgb, out byte[]? alfa, out int w, out int h)
    {
        w = src.Width; h = src.Height;
        // Reading as unpremultiplied keeps the RGB of semi-transparent pixels from being darkened
        // by their alpha. The buffer is pinned only for the native read.
        var info = new SKImageInfo(w, h, SKColorType.Bgra8888, SKAlphaType.Unpremul);
        var buf = new byte[w * h * 4];
        var gh = System.Runtime.InteropServices.GCHandle.Alloc(buf,
                 System.Runtime.InteropServices.GCHandleType.Pinned);
        try
        {
            using var pix = src.PeekPixels();
            if (pix is null || !pix.ReadPixels(info, gh.AddrOfPinnedObject(), w * 4))
                throw new InvalidOperationException("Não foi possível ler os pixels da imagem.");
        }
        finally { gh.Free(); }

        rgb = new byte[w * h * 3];
        var a = new byte[w * h];
        bool transparente = false;
        for (int i = 0, j = 0, k = 0; i < buf.Length; i += 4, j += 3, k++)
        {
            rgb[j] = buf[i + 2]; rgb[j + 1] = buf[i + 1]; rgb[j + 2] = buf[i];
            a[k] = buf[i + 3];
            if (buf[i + 3] != 255) transparente = true;
        }
        // alfa is null when every pixel is fully opaque, so callers can skip the mask.
        alfa = transparente ? a : null;
    }
}
