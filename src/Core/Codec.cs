using System.IO;

namespace ObreTro.Core;

/// <summary>Item do marcador composto sobre a página: texto simples ou imagem, posicionado em mm.</summary>
public sealed class Sobreposicao
{
    public string? Texto;          // texto simples (data/aviso)
    public SkiaSharp.SKBitmap? Imagem; // marca/assinatura
    public double LarguraMm;       // largura da imagem em mm (0 = texto simples)
    public double Xmm, Ymm;        // canto superior esquerdo, em mm
    public double FontePt = 10;
    public bool Negrito = true;
    public SkiaSharp.SKColor Cor = SkiaSharp.SKColors.Black;
}

/// <summary>Codificação/rasterização para exportação.</summary>
public static class Codec
{
    /// <summary>Decodifica a imagem e extrai RGB (e alfa, se houver transparência).</summary>
    public static void Rgb(byte[] dados, out byte[] rgb, out byte[]? alfa, out int w, out int h)
    {
        using var bmp = Imagem.Decodificar(dados);
        Imagem.Rgb(bmp, out rgb, out alfa, out w, out h);
    }

    /// <summary>
    /// Renderiza todas as páginas do PDF para JPEG (fundo branco) no DPI dado.
    /// </summary>
    public static List<byte[]> RenderizarPaginasJpeg(string pdf, string? tiffAlternativo,
                                                     int dpi, int qualidade)
    {
        var lista = new List<byte[]>();
        using var p = new PdfAberto(pdf);
        for (int i = 0; i < p.Paginas; i++)
        {
            using var bmp = p.Renderizar(i, dpi);
            lista.Add(Imagem.Jpeg(bmp, qualidade));
        }
        return lista;
    }

    /// <summary>Apenas a página <paramref name="indice"/> (renderiza uma por vez e libera a memória).</summary>
    public static byte[]? RenderizarPaginaJpeg(string pdf, string? tiffAlternativo,
                                               int indice, int dpi, int qualidade)
    {
        if (!File.Exists(pdf)) return null;
        using var p = new PdfAberto(pdf);
        if (indice >= p.Paginas) return null;
        using var bmp = p.Renderizar(indice, dpi);
        return Imagem.Jpeg(bmp, qualidade);
    }

    /// <summary>Dimensões e tons de cinza de um JPEG a partir do cabeçalho do quadro (sem decodificar).</summary>
    public static void DimensoesJpeg(byte[] d, out int w, out int h, out bool cinza)
    {
        if (d == null || d.Length < 4 || d[0] != 0xFF || d[1] != 0xD8)
            throw new InvalidOperationException("Arquivo JPEG inválido.");
        int i = 2;
        // Stopping at i + 9 keeps every SOF field read below, up to d[i + 9], inside the array.
        while (i + 9 < d.Length)
        {
            if (d[i] != 0xFF) { i++; continue; }
            byte m = d[i + 1];
            // 0xFF after 0xFF is padding before a marker, so step one byte and read again.
            if (m == 0xFF) { i++; continue; }
            // SOI, TEM and RST0–RST7 carry no length field, so only the two marker bytes are
            // skipped.
            if (m == 0xD8 || m == 0x01 || (m >= 0xD0 && m <= 0xD7)) { i += 2; continue; }
            // The big-endian length counts its own two bytes but not the marker, so the next
            // marker is at i + 2 + len; for example, i = 2 and len = 16 gives 20.
            int len = (d[i + 2] << 8) | d[i + 3];
            // 0xC4, 0xC8 and 0xCC are DHT, JPG and DAC, which share the range but are not frame
            // headers.
            bool sofn = m >= 0xC0 && m <= 0xCF && m != 0xC4 && m != 0xC8 && m != 0xCC; // SOFn (baseline/progressivo)
            if (sofn)
            {
                // precisão(1) altura(2) largura(2) ncomponentes(1)
                h = (d[i + 5] << 8) | d[i + 6];
                w = (d[i + 7] << 8) | d[i + 8];
                cinza = d[i + 9] == 1;
                // A zero height or width ends in the exception below instead of being returned.
                if (w > 0 && h > 0) return;
                break;
            }
            if (m == 0xDA) break; // dados comprimidos sem cabeçalho encontrado
            i += 2 + len;
        }
        throw new InvalidOperationException("Cabeçalho JPEG inválido.");
    }

    public static byte[] DeBase64(string base64)
    {
        // Drops a data URL prefix, so "data:image/png;base64,QUJD" becomes "QUJD".
        var t = base64.Contains(",") ? base64[(base64.IndexOf(',') + 1)..] : base64;
        return Convert.FromBase64String(t.Trim());
    }
}
